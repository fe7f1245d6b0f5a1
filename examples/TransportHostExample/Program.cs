// Plays Exchange's transport for the agent: loads the agent factory, creates an SMTP receive agent and
// raises RCPT for each MIME file, as from an external connection (or an internal one with --internal).
// Name=Value arguments are first written under the product's CurrentVersion key (numbers as DWORD),
// playing the scan service and the product's settings.
// Usage: TransportHostExample [--internal] [Name=Value]... mail.eml...
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using AlmeZo.SMEX.hookE12TransportAgent;
using AlmeZo.SMEX.Utilities;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using Microsoft.Win32;

static class Program
{
    /// <summary>
    /// Captures each line that utilDebug writes through Trace.WriteLine, so the log lines for a
    /// mail can be printed under it; Write without a line end is dropped.
    /// </summary>
    class LineListener : TraceListener
    {
        public readonly List<string> Lines = new List<string>();
        public override void Write(string message) { }
        public override void WriteLine(string message) { Lines.Add(message); }
    }

    static int Main(string[] args)
    {
        string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(baseDir, "registry"));
        if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(baseDir, "eventlog"));

        bool bInternal = false;
        List<string> mails = new List<string>();
        using (RegistryKey cvKey = Registry.LocalMachine.CreateSubKey(utilE12TransportScanConfig.smexRegCV))
        {
            // HomeDir is written before the arguments, so a HomeDir=... argument replaces it.
            cvKey.SetValue("HomeDir", baseDir);
            foreach (string arg in args)
            {
                // Each argument is judged by its form: "--internal" sets the flag, a word with no
                // '=' is a mail file, "Name=5" is stored as DWORD 5 and "Name=abc" as a string.
                int iEquals = arg.IndexOf('=');
                int iValue;
                if (arg == "--internal")
                    bInternal = true;
                else if (iEquals < 0)
                    mails.Add(arg);
                else if (int.TryParse(arg.Substring(iEquals + 1), out iValue))
                    cvKey.SetValue(arg.Substring(0, iEquals), iValue, RegistryValueKind.DWord);
                else
                    cvKey.SetValue(arg.Substring(0, iEquals), arg.Substring(iEquals + 1));
            }
        }
        // Naming the engine type loads its assembly. Where COM creation fails, hookE12ComProxy's
        // fallback searches the loaded assemblies for a class with the engine's CLSID, so this
        // load lets it find one.
        Console.WriteLine("Scan engine stand-in loaded: " + typeof(ScanEngineStandIn.ScanEngine).GUID.ToString("B"));

        LineListener log = new LineListener();
        Trace.Listeners.Add(log);
        hookE12SmtpReceiveAgentFactory factory = new hookE12SmtpReceiveAgentFactory();
        SmtpReceiveAgent agent = factory.CreateAgent(new SmtpServer());
        foreach (string mail in mails)
        {
            // Lines from the previous mail are cleared, so only this mail's log is printed.
            log.Lines.Clear();
            // Counting the engine's handed mails before the event shows whether this mail added
            // one.
            int iHanded = ScanEngineStandIn.ScanEngine.HandedMails.Count;
            ReceiveCommandEventSource source = new ReceiveCommandEventSource();
            agent.RaiseRcptCommand(source, new RcptCommandEventArgs(new SmtpSession(!bInternal), new MailItem(mail)));

            Console.WriteLine(mail + (bInternal ? " (internal connection):" : " (external connection):"));
            foreach (string line in log.Lines)
                Console.WriteLine("    " + line);
            // A refusal is checked first, so a mail that was both handed over and refused is
            // reported as refused.
            if (source.RejectedWith != null)
                Console.WriteLine("  => refused: " + source.RejectedWith);
            else if (ScanEngineStandIn.ScanEngine.HandedMails.Count > iHanded)
                Console.WriteLine("  => handed to the scan engine: " + ScanEngineStandIn.ScanEngine.HandedMails[iHanded]);
            else
                Console.WriteLine("  => passed");
        }
        // Close disposes the transport agent that the factory holds.
        factory.Close();
        Console.WriteLine("Dumps: " + baseDir + "MailDump; event log: " + Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE"));
        return 0;
    }
}
