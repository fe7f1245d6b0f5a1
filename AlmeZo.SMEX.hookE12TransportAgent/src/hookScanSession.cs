/*
 * Dumps a mail's MIME stream to a file for one scan session. One hookScanSession object keeps one
 * id, so its Before and After dumps pair up by name.
 */
using System;
using System.IO;

using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    public enum DumpPoint
    {
        Before,
        After
    }

    /// <summary>
    /// One mail's pass through the scan; its MIME is dumped to HomeDir\MailDump\&lt;session&gt;_&lt;point&gt;.eml.
    /// </summary>
    public class hookScanSession
    {
        /// <summary>
        /// The GUID keeps two sessions started in the same second apart.
        /// </summary>
        string m_strSessionId = DateTime.Now.ToString("yyyyMMddHHmmss") + "_" + Guid.NewGuid().ToString("N");

        public void DumpMailContent(Stream mimeStream, DumpPoint point)
        {
            string strFolder = Path.Combine(utilE12TransportScanConfig.Instance.HomeDir, "MailDump");
            Directory.CreateDirectory(strFolder);
            string strFile = Path.Combine(strFolder, m_strSessionId + "_" + point + ".eml");
            // The stream passed in is disposed here, so a caller must not use it afterwards.
            using (mimeStream)
            using (FileStream fs = new FileStream(strFile, FileMode.Create, FileAccess.Write))
            {
                mimeStream.CopyTo(fs);
            }
            utilDebug.LogMsg("Mail dumped to " + strFile, "hookScanSession::DumpMailContent()");
        }
    }
}
