/*
 * Drives the SMTP receive agent end to end: each test writes settings under the CurrentVersion key
 * through TestEnvironment, writes MIME text to a file and raises the RCPT event on a factory-made
 * agent through Receive. Each mail's outcome becomes one string: the engine's record of the
 * hand-off, "refused" with the SMTP status code, or "passed" when the mail is neither rejected nor
 * handed on. ScanEngine's static HandedMails and Fail are shared by all tests, so the constructor
 * resets them and Dispose clears Fail. Event-log counts are taken before and after an action, so
 * entries left by earlier tests don't matter.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using AlmeZo.SMEX.hookE12TransportAgent;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;
using ScanEngineStandIn;
using Xunit;

namespace AlmeZoSMEX.Tests
{
    public class TransportAgentTests : IDisposable
    {
        const string Plain = "From: alice@outside.example\r\nTo: bob@corp.example\r\nSubject: hi\r\n\r\nhello\r\n";

        public TransportAgentTests()
        {
            // Restores the three switches that turn scanning on, so a test starts from the
            // scanning state unless it overrides them.
            Scanning();
            ScanEngine.HandedMails.Clear();
            ScanEngine.Fail = false;
        }

        public void Dispose()
        {
            ScanEngine.Fail = false;
        }

        static void Scanning(params object[] nameValues)
        {
            // Pairs from nameValues come after the three defaults and are written in order, so a
            // repeated name wins: Scanning("ERSEnabled", 0) writes 1 and then 0.
            TestEnvironment.Settings(new object[] { "ServiceStarted", 1, "ERSEnabled", 1, "SMTPScanEnabled", 1 }.Concat(nameValues).ToArray());
        }

        static MailItem Mail(string strMime)
        {
            // Each mail gets a fresh folder under Root, so files never collide between calls.
            string file = Path.Combine(TestEnvironment.TempDir(), "mail.eml");
            File.WriteAllText(file, strMime);
            return new MailItem(file);
        }

        // Plays Exchange: loads the factory, creates an agent, raises RCPT for each mail, closes the factory.
        static string[] Receive(bool bExternal, params string[] mimes)
        {
            hookE12SmtpReceiveAgentFactory factory = new hookE12SmtpReceiveAgentFactory();
            try
            {
                return mimes.Select(strMime =>
                {
                    // The count before the event marks where this mail's entry would land if it
                    // reaches the engine.
                    int iHanded = ScanEngine.HandedMails.Count;
                    ReceiveCommandEventSource source = new ReceiveCommandEventSource();
                    // Each mail gets its own agent and event source but shares the one factory;
                    // bExternal sets whether the session is external.
                    factory.CreateAgent(new SmtpServer()).RaiseRcptCommand(source, new RcptCommandEventArgs(new SmtpSession(bExternal), Mail(strMime)));
                    if (source.RejectedWith != null)
                        return "refused " + source.RejectedWith.Value.StatusCode;
                    return ScanEngine.HandedMails.Count > iHanded ? ScanEngine.HandedMails[iHanded] : "passed";
                }).ToArray();
            }
            finally
            {
                // Closing in finally runs even when the agent or an assertion throws, so the next
                // Receive always builds a new factory.
                factory.Close();
            }
        }

        static string Receive(string strMime)
        {
            return Receive(true, strMime)[0];
        }

        [Fact]
        public void ExternalMail_IsHandedToTheEngineWithItsMode()
        {
            // Every character of Plain is ASCII, so its length equals the size of the file
            // WriteAllText writes.
            Assert.Equal("mode=IncomingFromExternalSMTPServer, sender=alice@outside.example,1, recipients=bob@corp.example, size=" + Plain.Length, Receive(Plain));
        }

        [Fact]
        public void InternalMail_IsPassed()
        {
            Assert.Equal(new[] { "passed" }, Receive(false, Plain));
        }

        [Fact]
        public void Factory_CloseStopsTheMonitorAndANewFactoryReadsTheStateAgain()
        {
            Assert.StartsWith("mode=", Receive(Plain));
            // The second Receive uses a new factory, which must read ERSEnabled 0 and pass the
            // mail.
            Scanning("ERSEnabled", 0);
            Assert.Equal("passed", Receive(Plain));
        }

        [Fact]
        public void Factory_FallsBackToTheNullAgentWithoutAnEngine()
        {
            // The new domain shares the registry and event log folders through the environment
            // variables TestEnvironment set.
            AppDomain domain = AppDomain.CreateDomain("no-engine", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Exactly one new 0x3004 entry must appear across the callback in the other
                // domain.
                int iBefore = TestEnvironment.Events(0x3004);
                domain.DoCallBack(NullAgentPassesMail);
                Assert.Equal(iBefore + 1, TestEnvironment.Events(0x3004));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        static void NullAgentPassesMail()
        {
            Assert.Equal(new[] { "passed" }, Receive(true, Plain));
            // Forces finalizers to run inside the domain before it is unloaded.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // What the finalizer does with the agent whose constructor threw: Dispose it without a proxy.
            ((hookE12TransportAgent)FormatterServices.GetUninitializedObject(typeof(hookE12TransportAgent))).Dispose();
        }

        [Fact]
        public void Prefilter_PassesWhenTheServiceIsStoppedOrERSIsOff()
        {
            // Only ERSEnabled is set, so ServiceStarted and SMTPScanEnabled are absent; two mails
            // through one factory raise 0x3003 by one, not two.
            TestEnvironment.Settings("ERSEnabled", 1);
            int iBefore = TestEnvironment.Events(0x3003);
            Assert.Equal(new[] { "passed", "passed" }, Receive(true, Plain, Plain));
            Assert.Equal(iBefore + 1, TestEnvironment.Events(0x3003));
            // ERSEnabled is now absent while the other two are set, and the mail passes again.
            TestEnvironment.Settings("ServiceStarted", 1, "SMTPScanEnabled", 1);
            Assert.Equal("passed", Receive(Plain));
        }

        [Fact]
        public void Prefilter_BypassesHealthMailboxMailOnExchange2013()
        {
            Assert.Equal("passed", Receive("Return-Path: <>\r\nFrom: x@corp.example\r\nTo: HealthMailbox0a1b@corp.example\r\n\r\nprobe\r\n"));
            Assert.Equal("passed", Receive("From: HealthMailbox0a1b@corp.example\r\nTo: HealthMailbox0a1b@corp.example\r\n\r\nprobe\r\n"));
            // Adding the organization SCL header, or a second recipient on the next line, makes
            // the probe mail scanned again.
            Assert.StartsWith("mode=", Receive("X-MS-Exchange-Organization-SCL: 0\r\nReturn-Path: <>\r\nTo: HealthMailbox0a1b@corp.example\r\n\r\nprobe\r\n"));
            Assert.StartsWith("mode=", Receive("Return-Path: <>\r\nTo: HealthMailbox0a1b@corp.example, bob@corp.example\r\n\r\nprobe\r\n"));
        }

        [Fact]
        public void Prefilter_SkipsJournalReportsWhenSet()
        {
            const string Journal = "From: journal@corp.example\r\nTo: archive@corp.example\r\nX-MS-Exchange-Organization-Journal-Report: 1\r\n\r\nreport\r\n";
            Assert.StartsWith("mode=", Receive(Journal));
            // The journal mail passes once SkipJournalReport is 1, while plain mail is still
            // scanned.
            Scanning("SkipJournalReport", 1);
            Assert.Equal("passed", Receive(Journal));
            Assert.StartsWith("mode=", Receive(Plain));
        }

        [Fact]
        public void Prefilter_PassesOrRefusesOversizeMail()
        {
            // Plain is longer than 20, so it passes with no OverSizeMailAction, is refused 550
            // with action 1, and is scanned once the limit equals its length.
            Scanning("MaxMIMEStreamSize", 20);
            Assert.Equal("passed", Receive(Plain));
            Scanning("MaxMIMEStreamSize", 20, "OverSizeMailAction", 1);
            Assert.Equal("refused 550", Receive(Plain));
            Scanning("MaxMIMEStreamSize", Plain.Length, "OverSizeMailAction", 1);
            Assert.StartsWith("mode=", Receive(Plain));
        }

        /// <summary>
        /// With mode 0 only the configured vendor with version 5 is trusted; with mode 1 version 6
        /// is trusted and 4 is not.
        /// </summary>
        [Theory]
        [InlineData("AlmeZo;5;1", 0, true)]
        [InlineData("AlmeZo;;1", 0, false)]
        [InlineData("Other;5;1", 0, false)]
        [InlineData("AlmeZo;6;1", 1, true)]
        [InlineData("AlmeZo;4;1", 1, false)]
        public void Prefilter_RemembersATrustedScanStamp(string strStamp, int iMode, bool bTrusted)
        {
            Scanning("TrustTransportScan", 1, "VirusScanStampVendor", "AlmeZo", "VirusScanStampMode", iMode, "VirusScanStampVersion", 5);
            hookE12MailItem mailItem = new hookE12MailItem(Mail("X-MS-Exchange-Organization-AVStamp-Mailbox: " + strStamp + "\r\n" + Plain), new SmtpSession(true));
            // IncomingMail is called directly, without a factory; trusted or not, the mail is
            // still handed to the engine exactly once.
            using (hookE12TransportAgent agent = new hookE12TransportAgent())
                agent.IncomingMail(new hookE12MailActionSmtpReceiveAgent(new ReceiveCommandEventSource()), mailItem, null);
            Assert.Equal(bTrusted, mailItem.IsTrustMail);
            Assert.Single(ScanEngine.HandedMails);
        }

        [Fact]
        public void ScanHandOff_DumpsTheMimeBeforeAndAfter()
        {
            Scanning("DumpMailBetweenTransportScan", 1);
            // MailDump under HomeDir outlives each test, so files found before the call are left
            // out.
            string folder = Path.Combine(TestEnvironment.HomeDir, "MailDump");
            string[] before = Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
            Assert.StartsWith("mode=", Receive(Plain));
            // Sorting by name puts the _After file before the _Before one; both must hold exactly
            // Plain.
            string[] dumps = Directory.GetFiles(folder).Except(before).OrderBy(f => f).ToArray();
            Assert.Equal(2, dumps.Length);
            Assert.EndsWith("_After.eml", dumps[0]);
            Assert.EndsWith("_Before.eml", dumps[1]);
            Assert.All(dumps, f => Assert.Equal(Plain, File.ReadAllText(f)));
        }

        [Fact]
        public void ScanHandOff_EngineFailurePassesTheMailAndWritesTheEvent()
        {
            // Dispose clears Fail even if an assertion below throws.
            ScanEngine.Fail = true;
            int iBefore = TestEnvironment.Events(0x3001);
            Assert.Equal("passed", Receive(Plain));
            Assert.Equal(iBefore + 1, TestEnvironment.Events(0x3001));
        }
    }
}
