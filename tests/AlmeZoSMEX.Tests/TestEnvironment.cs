using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using AlmeZo.SMEX.Utilities;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlmeZoSMEX.Tests
{
    /// <summary>
    /// Gives the test process its own Mono registry and event log folders and a HomeDir that holds PSScript.
    /// </summary>
    static class TestEnvironment
    {
        // Shared by every AppDomain of the test process, as the environment is.
        public static readonly string Root = Environment.GetEnvironmentVariable("ALMEZO_TESTS_ROOT")
            ?? Path.Combine(Path.GetTempPath(), "almezo-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string HomeDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";

        static TestEnvironment()
        {
            Environment.SetEnvironmentVariable("ALMEZO_TESTS_ROOT", Root);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Root, "eventlog"));
            // An Exchange 2013 server: the transport agent checks this once a process.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\Setup").Close();
        }

        public static RegistryKey CurrentVersion()
        {
            return Registry.LocalMachine.CreateSubKey(utilE12TransportScanConfig.smexRegCV);
        }

        /// <summary>Leaves only HomeDir and the given values under the CurrentVersion key.</summary>
        public static void Settings(params object[] nameValues)
        {
            using (RegistryKey cvKey = CurrentVersion())
            {
                foreach (string name in cvKey.GetValueNames())
                    cvKey.DeleteValue(name);
                cvKey.SetValue("HomeDir", HomeDir);
                for (int i = 0; i + 1 < nameValues.Length; i += 2)
                    cvKey.SetValue((string)nameValues[i], nameValues[i + 1]);
            }
        }

        public static int Events(int eventId)
        {
            if (!EventLog.Exists("Application"))
                return 0;
            return new EventLog("Application").Entries.Cast<EventLogEntry>()
                .Count(e => e.Source == resE12Hook.strings.IDS_SMEX_EVENT_LOG_SOURCE && (e.InstanceId & 0xFFFF) == eventId);
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
