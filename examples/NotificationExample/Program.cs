// Plays the COM caller of NotificationEWS on an installed server: a Mono registry folder points the product
// at a HomeDir holding PSScript, the stand-in Exchange's EWS URL is what its snap-in reports, and the
// stand-in EWS server shows what it received.
// Usage: NotificationExample <from> <to> <subject> <text body | report.html> [--cc list] [--bcc list]
//        [--attach file]... [--body text] [--xheader Name=Value] [--class ItemClass] [--tls12]
using System;
using System.IO;
using AlmeZo.SMEX.Utilities;
using EwsStandIn;
using Microsoft.Win32;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 4)
        {
            Console.WriteLine("Usage: NotificationExample <from> <to> <subject> <text body | report.html> [--cc list] [--bcc list] [--attach file]... [--body text] [--xheader Name=Value] [--class ItemClass] [--tls12]");
            return 2;
        }
        // Trimming and then adding '/' leaves exactly one trailing slash, whether or not
        // BaseDirectory already had one.
        string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/') + "/";
        // Both Mono settings are set only when absent, so a caller's own values win. They are set
        // before the first registry access below.
        if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(baseDir, "registry"));
        if (Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE") == null)
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(baseDir, "eventlog"));

        // Each run gets its own folder named by its start time, so items kept in an earlier run
        // are not printed again.
        string received = Path.Combine(baseDir, "ews-received", DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        using (EwsStandInServer server = new EwsStandInServer(received))
        {
            // CreateSubKey opens the key if it exists, so only HomeDir is written and other values
            // stay.
            using (RegistryKey cvKey = Registry.LocalMachine.CreateSubKey(utilE12TransportScanConfig.smexRegCV))
                cvKey.SetValue("HomeDir", baseDir);
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_EWS_URLS", server.Url);
            Console.WriteLine("Stand-in EWS server: " + server.Url);

            NotificationEWS notification = new NotificationEWS();
            // "--tls12" counts wherever it stands among the arguments.
            Console.WriteLine("InitEWS: " + notification.InitEWS(Array.IndexOf(args, "--tls12") >= 0));
            Console.WriteLine("PutFrom: " + notification.PutFrom(args[0]));
            Console.WriteLine("PutTo: " + notification.PutTo(args[1]));
            Console.WriteLine("PutSubject: " + notification.PutSubject(args[2]));
            // An argument ending in .html or .htm, in any case, becomes an MHTML body built from
            // that file, with its path turned to backslashes. Anything else is sent as the text of
            // the body.
            if (args[3].EndsWith(".html", StringComparison.OrdinalIgnoreCase) || args[3].EndsWith(".htm", StringComparison.OrdinalIgnoreCase))
                Console.WriteLine("CreateMHTMLBody: " + notification.CreateMHTMLBody(Path.GetFullPath(args[3]).Replace('/', '\\')));
            else
                Console.WriteLine("PutBody: " + notification.PutBody(args[3]));
            // Options are read as name and value pairs from the fifth argument on: ++i takes the
            // value, and an unknown name steps i back so only that word is skipped. For example,
            // "--tls12 --cc a@b" first reads --tls12 with "--cc" as its value and drops it, then
            // reads --cc with a@b. A last word with no value after it is never read.
            for (int i = 4; i + 1 < args.Length; i++)
            {
                string value = args[++i];
                switch (args[i - 1])
                {
                    case "--cc": Console.WriteLine("PutCc: " + notification.PutCc(value)); break;
                    case "--bcc": Console.WriteLine("PutBcc: " + notification.PutBcc(value)); break;
                    case "--body": Console.WriteLine("PutBody: " + notification.PutBody(value)); break;
                    case "--class": Console.WriteLine("SetMsgClass: " + notification.SetMsgClass(value)); break;
                    case "--xheader":
                        // Splitting at the first '=' only keeps any later '=' in the value; with
                        // no '=' the value is empty.
                        string[] header = value.Split(new char[] { '=' }, 2);
                        Console.WriteLine("SetXHeader: " + notification.SetXHeader(header[0], header.Length > 1 ? header[1] : ""));
                        break;
                    case "--attach":
                        // A .eml file is attached as a message and any other file as plain bytes.
                        string contentType = value.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) ? "message/rfc822" : "application/octet-stream";
                        Console.WriteLine("AddAttachment: " + notification.AddAttachment(Path.GetFullPath(value), Path.GetFileName(value), contentType));
                        break;
                    default: i--; break;
                }
            }
            Console.WriteLine("Send: " + notification.Send());

            foreach (string file in Directory.Exists(received) ? Directory.GetFiles(received) : new string[0])
            {
                Console.WriteLine("The stand-in EWS server received " + file + ":");
                Console.WriteLine(File.ReadAllText(file));
            }
        }
        // Returns 0 whatever the calls printed; only a too-short argument list gives 2.
        return 0;
    }
}
