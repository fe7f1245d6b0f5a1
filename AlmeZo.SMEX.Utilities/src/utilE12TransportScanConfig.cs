/*
 * Reads the transport scan settings from the product's CurrentVersion key under HKLM through one
 * shared instance. The key is opened afresh on each property read, so a changed value counts from
 * the next read with no restart. Numbers go through GetInt and text through Convert.ToString. A
 * missing key, a missing value or a registry error each give the property's default.
 */
using System;
using Microsoft.Win32;

namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// Transport scan settings, read at each use from the values under the product's CurrentVersion key;
    /// an absent value takes its default (no size limit, nothing skipped or trusted).
    /// </summary>
    public class utilE12TransportScanConfig
    {
        public const string smexRegCV = @"SOFTWARE\AlmeZo\ScanMail for Exchange\CurrentVersion";

        public enum OverSizeAction
        {
            Pass = 0,
            Delete = 1
        }

        public enum VirusScanStampModeEnum
        {
            TransportTrustVendor = 0,
            TransportTrustVendorAndVersion = 1
        }

        /// <summary>
        /// The stamp header reads "vendor;version;...".
        /// </summary>
        public class utilXHeaderHelper
        {
            /// <summary>
            /// Returns an array so callers can pass it straight to string.Split; for "vendor;1;x"
            /// that gives "vendor", "1" and "x".
            /// </summary>
            public string[] GetStampSeparator()
            {
                return new string[] { ";" };
            }
        }

        private static utilE12TransportScanConfig s_Instance = new utilE12TransportScanConfig();

        public static utilE12TransportScanConfig Instance
        {
            get { return s_Instance; }
        }

        public utilXHeaderHelper XHeaderHelper = new utilXHeaderHelper();

        public string HomeDir { get { return Convert.ToString(GetValue("HomeDir", "")); } }
        public bool IsSkipJournalReport { get { return GetInt("SkipJournalReport", 0) != 0; } }
        public int DefaultOverSizeMailAction { get { return GetInt("OverSizeMailAction", (int)OverSizeAction.Pass); } }
        public bool DumpMailBetweenTransportScan { get { return GetInt("DumpMailBetweenTransportScan", 0) != 0; } }
        public long MaxMIMEStreamSize { get { return Convert.ToInt64(GetValue("MaxMIMEStreamSize", long.MaxValue)); } }
        public bool TrustTransportScan { get { return GetInt("TrustTransportScan", 0) != 0; } }
        public string VirusScanStampVendor { get { return Convert.ToString(GetValue("VirusScanStampVendor", "")); } }
        public int VirusScanStampMode { get { return GetInt("VirusScanStampMode", (int)VirusScanStampModeEnum.TransportTrustVendor); } }
        public int VirusScanStampVersion { get { return GetInt("VirusScanStampVersion", 0); } }

        /// <summary>
        /// Convert.ToInt32 takes a DWORD value as its number and parses a string value such as "5".
        /// A string that is no number throws FormatException to the caller, because only GetValue
        /// catches.
        /// </summary>
        public int GetInt(string strName, int iDefault)
        {
            return Convert.ToInt32(GetValue(strName, iDefault));
        }

        private object GetValue(string strName, object oDefault)
        {
            try
            {
                using (RegistryKey cvKey = Registry.LocalMachine.OpenSubKey(smexRegCV))
                {
                    if (cvKey != null)
                    {
                        // RegistryKey.GetValue itself returns the default when the value is absent
                        // from a key that exists.
                        return cvKey.GetValue(strName, oDefault);
                    }
                }
            }
            catch (Exception e)
            {
                // Any registry failure, such as denied access, is logged and falls through to the
                // default.
                utilDebug.LogException(e, "utilE12TransportScanConfig::GetValue");
            }
            return oDefault;
        }
    }
}
