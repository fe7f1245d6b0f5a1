/*
 * Drives NotificationEWS against EwsStandInServer, a local server that leaves each request it
 * receives as a file in m_received, so most tests send once and check the posted Message element
 * with XPath. xUnit builds the class anew for every test, so each test gets fresh settings, a
 * cleared URL cache, its own server and its own EXCHANGE_STANDIN_EWS_URLS list. The certificate
 * tests make certificates with openssl and call the validation callback that NotificationEWS
 * leaves in ServicePointManager.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using AlmeZo.SMEX.Utilities;
using EwsStandIn;
using Xunit;

namespace AlmeZoSMEX.Tests
{
    public class NotificationEWSTests : IDisposable
    {
        readonly EwsStandInServer m_server;
        /// <summary>
        /// The send tests count the files here to know how many requests arrived.
        /// </summary>
        readonly string m_received = TestEnvironment.TempDir();

        public NotificationEWSTests()
        {
            TestEnvironment.Settings();
            ResetEWSCache();
            m_server = new EwsStandInServer(m_received);
            // Default URL list for InitEWS to discover; some tests overwrite it, separating URLs
            // with semicolons.
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_EWS_URLS", m_server.Url);
        }

        public void Dispose()
        {
            m_server.Dispose();
        }

        // NotificationEWS keeps the URLs it found for the whole process; each test starts without them.
        static void ResetEWSCache()
        {
            Type type = typeof(NotificationEWS);
            BindingFlags flags = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
            // These fields are not public, hence reflection; a renamed field makes GetField return
            // null, and then every test's constructor throws.
            type.GetField("m_psEWS", flags).SetValue(null, null);
            type.GetField("m_bInvoked", flags).SetValue(null, false);
            type.GetField("m_strEWSPosition", flags).SetValue(null, "");
            NotificationEWS.ticksLast = 0;
            // Each entry becomes a new instance built from an empty string and false, so the
            // element type needs a constructor taking those two arguments, or CreateInstance
            // throws.
            Array cache = (Array)type.GetField("arrayEWSURLInfo", flags).GetValue(null);
            for (int i = 0; i < cache.Length; i++)
                cache.SetValue(Activator.CreateInstance(cache.GetType().GetElementType(), "", false), i);
        }

        NotificationEWS Compose(string strFrom = "Scan Server <administrator@do.not.reply>")
        {
            NotificationEWS notification = new NotificationEWS();
            Assert.True(notification.PutFrom(strFrom));
            Assert.True(notification.PutTo("user@example.com"));
            return notification;
        }

        XmlElement SendByRegistryUrl(NotificationEWS notification)
        {
            // Send is expected to try EWSInternalUrl first; Single then fails unless exactly one
            // request arrived.
            TestEnvironment.Settings("EWSInternalUrl", m_server.Url);
            Assert.True(notification.Send());
            XmlDocument document = new XmlDocument();
            document.Load(Directory.GetFiles(m_received).Single());
            // Document order puts the outer message at index 0, ahead of any Message nested in an
            // item attachment.
            return (XmlElement)document.GetElementsByTagName("Message", "http://schemas.microsoft.com/exchange/services/2006/types")[0];
        }

        static string[] Texts(XmlElement message, string path)
        {
            XmlNamespaceManager ns = new XmlNamespaceManager(message.OwnerDocument.NameTable);
            ns.AddNamespace("t", "http://schemas.microsoft.com/exchange/services/2006/types");
            // Runs over the whole document, so // paths also reach the SOAP header, where
            // ConnectingSID sits, and messages inside item attachments.
            return message.OwnerDocument.SelectNodes(path, ns).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void InitEWS_And_GetEWSPosition_TakeTheLocalUrlFromTheCmdlet()
        {
            // The server's URL comes second, and the test expects that one to be reported, not the
            // first.
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_EWS_URLS", "http://mail.example.com/EWS/Exchange.asmx;" + m_server.Url);
            NotificationEWS notification = new NotificationEWS();
            Assert.True(notification.InitEWS(true));

            bool bHiddenKeySet = false;
            string strPosition = "";
            Assert.True(notification.GetEWSPosition(false, ref bHiddenKeySet, ref strPosition));
            Assert.Equal(m_server.Url, strPosition);
            // The flag is false for a URL found through the cmdlet and true for one from the
            // registry, as the next test expects.
            Assert.False(bHiddenKeySet);
        }

        [Fact]
        public void InitEWS_FailsWithoutHomeDir()
        {
            using (Microsoft.Win32.RegistryKey cvKey = TestEnvironment.CurrentVersion())
                cvKey.DeleteValue("HomeDir");
            Assert.False(new NotificationEWS().InitEWS(false));
        }

        [Fact]
        public void GetEWSPosition_TakesTheRegistryUrlFirst()
        {
            TestEnvironment.Settings("EWSInternalUrl", "http://ews.example.com/EWS/Exchange.asmx");
            bool bHiddenKeySet = false;
            string strPosition = "";
            Assert.True(new NotificationEWS().GetEWSPosition(false, ref bHiddenKeySet, ref strPosition));
            Assert.Equal("http://ews.example.com/EWS/Exchange.asmx", strPosition);
            Assert.True(bHiddenKeySet);
        }

        [Fact]
        public void GetEWSPosition_FallsBackToTheLastGoodUrlWhileItAnswers()
        {
            NotificationEWS notification = Compose();
            notification.PutBody("body");
            SendByRegistryUrl(notification);
            // EWSInternalUrl is dropped again, so the position can come only from the earlier
            // successful send.
            TestEnvironment.Settings();
            bool bHiddenKeySet = false;
            string strPosition = "";
            Assert.True(notification.GetEWSPosition(false, ref bHiddenKeySet, ref strPosition));
            Assert.Equal(m_server.Url, strPosition);
            // Once the server stops answering, the remembered URL is expected to be refused rather
            // than reported.
            m_server.Dispose();
            strPosition = "";
            Assert.False(notification.GetEWSPosition(false, ref bHiddenKeySet, ref strPosition));
        }

        [Fact]
        public void Send_TriesAnotherUrlAfterOneFails()
        {
            Environment.SetEnvironmentVariable("EXCHANGE_STANDIN_EWS_URLS",
                "http://127.0.0.1:" + EwsStandInServer.FreePort() + "/EWS/Exchange.asmx;" + m_server.Url);
            NotificationEWS notification = Compose();
            Assert.True(notification.InitEWS(false));
            Assert.True(notification.PutBody("body"));
            Assert.True(notification.Send());
            Assert.Single(Directory.GetFiles(m_received));
        }

        [Fact]
        public void Send_ReturnsFalseWithoutAnyUrl()
        {
            NotificationEWS notification = Compose();
            Assert.True(notification.PutBody("body"));
            // The constructor's cache reset keeps an earlier test's URL out, so with no
            // EWSInternalUrl and no InitEWS there is nowhere to post.
            Assert.False(notification.Send());
            Assert.Empty(Directory.GetFiles(m_received));
        }

        [Fact]
        public void Send_ImpersonatesTheSender()
        {
            NotificationEWS notification = Compose();
            notification.PutBody("body");
            XmlElement message = SendByRegistryUrl(notification);
            // The default sender's do.not.reply domain is expected to give impersonation by
            // principal name, the part before @, which is also used as From. An ordinary domain
            // gives an SMTP address instead, as the next test shows.
            Assert.Equal(new[] { "administrator" }, Texts(message, "//t:ConnectingSID/t:PrincipalName"));
            Assert.Equal(new[] { "administrator" }, Texts(message, "//t:From//t:EmailAddress"));
        }

        [Fact]
        public void PutFrom_TakesTheFirstAddressOfTheList()
        {
            NotificationEWS notification = Compose("Scan Server <scan@example.com>, other@example.com");
            Assert.False(notification.PutFrom(null));
            notification.PutBody("body");
            XmlElement message = SendByRegistryUrl(notification);
            Assert.Equal(new[] { "scan@example.com" }, Texts(message, "//t:ConnectingSID/t:SmtpAddress"));
        }

        [Fact]
        public void Recipients_PutReplacesAndAddAppends()
        {
            NotificationEWS notification = Compose();
            // Put replaces and Add appends, and a failed call changes nothing. To ends as a, b, c,
            // d; Cc's x gives way to e, then f is added; Bcc's g gives way to h and i. Both ; and
            // , separate addresses.
            Assert.True(notification.PutTo("a@example.com; b@example.com"));
            Assert.True(notification.AddTo("c@example.com,d@example.com"));
            Assert.False(notification.PutTo(""));
            Assert.True(notification.PutCc("x@example.com"));
            Assert.True(notification.PutCc("e@example.com"));
            Assert.True(notification.AddCc("f@example.com"));
            Assert.True(notification.AddBcc("g@example.com"));
            Assert.True(notification.PutBcc("h@example.com;i@example.com"));
            Assert.False(notification.AddBcc(null));
            notification.PutBody("body");
            XmlElement message = SendByRegistryUrl(notification);
            Assert.Equal(new[] { "a@example.com", "b@example.com", "c@example.com", "d@example.com" }, Texts(message, "//t:ToRecipients//t:EmailAddress"));
            Assert.Equal(new[] { "e@example.com", "f@example.com" }, Texts(message, "//t:CcRecipients//t:EmailAddress"));
            Assert.Equal(new[] { "h@example.com", "i@example.com" }, Texts(message, "//t:BccRecipients//t:EmailAddress"));
        }

        [Fact]
        public void SubjectAndBody_NonCharactersRemovedAndOneBodyOnly()
        {
            NotificationEWS notification = Compose();
            Assert.True(notification.PutSubject("Alert"));
            // The noncharacters U+FFFE and U+FFFF are expected to be dropped; once a body is set,
            // another PutBody or CreateMHTMLBody is expected to fail.
            Assert.True(notification.PutBody("vir\uFFFEus\uFFFF found"));
            Assert.False(notification.PutBody("second"));
            Assert.False(notification.CreateMHTMLBody("unused.html"));
            XmlElement message = SendByRegistryUrl(notification);
            Assert.Equal(new[] { "Alert" }, Texts(message, "//t:Subject"));
            Assert.Equal(new[] { "virus found" }, Texts(message, "//t:Body[@BodyType='Text']"));
        }

        [Fact]
        public void AddAttachment_AttachesFilesAndMailItems()
        {
            string dir = TestEnvironment.TempDir();
            File.WriteAllText(Path.Combine(dir, "log.txt"), "log");
            File.WriteAllText(Path.Combine(dir, "mail.eml"), "Subject: infected\r\n\r\nbody\r\n");
            NotificationEWS notification = Compose();
            notification.PutBody("body");
            // text/plain is expected to give a FileAttachment under the second argument's name,
            // and message/rfc822 an ItemAttachment carrying the file's bytes as MimeContent.
            Assert.True(notification.AddAttachment(Path.Combine(dir, "log.txt"), "scan.log", "text/plain"));
            Assert.True(notification.AddAttachment(Path.Combine(dir, "mail.eml"), "original", "message/rfc822"));
            Assert.False(notification.AddAttachment(null, "x", "text/plain"));
            XmlElement message = SendByRegistryUrl(notification);
            // Only Name and Content appear, because the stub writes ContentId and ContentLocation
            // only when they are set.
            Assert.Equal(new[] { "scan.log", "bG9n" }, Texts(message, "//t:FileAttachment/*"));
            Assert.Equal(new[] { "original" }, Texts(message, "//t:ItemAttachment/t:Name"));
            Assert.Equal(new[] { Convert.ToBase64String(File.ReadAllBytes(Path.Combine(dir, "mail.eml"))) }, Texts(message, "//t:ItemAttachment//t:MimeContent"));
        }

        [Fact]
        public void CreateMHTMLBody_InlinesLocalImages()
        {
            string dir = TestEnvironment.TempDir();
            File.WriteAllText(Path.Combine(dir, "report.html"), "<p>found</p><img src=\"chart.png\"><img src=\"logo\">");
            File.WriteAllText(Path.Combine(dir, "chart.png"), "png");
            File.WriteAllText(Path.Combine(dir, "logo"), "gif");
            NotificationEWS notification = Compose();
            // The path is given with backslashes, Windows style, and the file is still expected to
            // be found.
            Assert.True(notification.CreateMHTMLBody(Path.Combine(dir, "report.html").Replace('/', '\\')));
            Assert.False(notification.PutBody("second"));
            XmlElement message = SendByRegistryUrl(notification);
            // Images are expected to become cid:imageN, numbered in order with any extension kept:
            // chart.png gives image0.png, and logo gives image1.
            string strHtml = "<p>found</p><img src=\"cid:image0.png\"><img src=\"cid:image1\">";
            Assert.Equal(new[] { strHtml }, Texts(message, "//t:Body[@BodyType='HTML']"));
            // Each image yields four texts in the stub's write order: name, ContentId,
            // ContentLocation, content, with both ids set to the cid name.
            Assert.Equal(new[] { "chart.png", "image0.png", "image0.png", "cG5n", "logo", "image1", "image1", "Z2lm" }, Texts(message, "//t:FileAttachment/*"));
            // HomeDir is concatenated directly, so it must end with a separator.
            Assert.Equal(strHtml, File.ReadAllText(TestEnvironment.HomeDir + "MHtmlBody_CS_modified.txt"));
        }

        [Fact]
        public void SetMsgClassAndXHeader_GoWithTheMessage()
        {
            NotificationEWS notification = Compose();
            notification.PutBody("body");
            Assert.True(notification.SetMsgClass("IPM.Note.Alert"));
            Assert.True(notification.SetXHeader("X-Scan-Result", "infected"));
            // An empty value is expected to fail and add nothing, so X-Scan-Result is the only
            // extended property.
            Assert.False(notification.SetXHeader("X-Empty", ""));
            XmlElement message = SendByRegistryUrl(notification);
            Assert.Equal(new[] { "IPM.Note.Alert" }, Texts(message, "//t:ItemClass"));
            Assert.Equal(new[] { "X-Scan-Result" }, Texts(message, "//t:ExtendedFieldURI/@PropertyName"));
            Assert.Equal(new[] { "infected" }, Texts(message, "//t:ExtendedProperty/t:Value"));
        }

        [Fact]
        public void CertificateCheck_AcceptsSelfSignedAndLogsOnce()
        {
            string dir = TestEnvironment.TempDir();
            Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=ews.example.com -keyout key.pem -out cert.pem");
            int port = EwsStandInServer.FreePort();
            using (Process peer = Process.Start(new ProcessStartInfo("openssl", "s_server -rev -quiet -accept " + port + " -cert cert.pem -key key.pem")
                { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Gives s_server time to start listening before the sends.
                System.Threading.Thread.Sleep(1000);
                TestEnvironment.Settings("EWSInternalUrl", "https://127.0.0.1:" + port + "/EWS/Exchange.asmx");
                int iBefore = TestEnvironment.Events(0x3008);
                NotificationEWS notification = Compose();
                notification.PutBody("body");
                // Whether the sends succeed is not checked; the two of them are expected to add
                // exactly one event with id 0x3008.
                notification.Send();
                notification.Send();
                peer.Kill();
                Assert.Equal(iBefore + 1, TestEnvironment.Events(0x3008));
            }
        }

        [Fact]
        public void CertificateCheck_RefusesAnUntrustedIssuerAWrongNameAndNoCertificate()
        {
            string dir = TestEnvironment.TempDir();
            Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout self.key -out self.pem");
            Openssl(dir, "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -CA self.pem -CAkey self.key -keyout leaf.key -out leaf.pem");
            X509Certificate2 self = new X509Certificate2(Path.Combine(dir, "self.pem"));
            X509Certificate2 leaf = new X509Certificate2(Path.Combine(dir, "leaf.pem"));
            // Built only for the certificate callback it is expected to set.
            new NotificationEWS();
            RemoteCertificateValidationCallback check = ServicePointManager.ServerCertificateValidationCallback;
            // Expected results: a self-signed certificate with chain errors only passes; an
            // untrusted issuer, any name mismatch (even on the self-signed certificate) and a
            // missing certificate all fail. The sender is null, so the callback must not use it.
            Assert.True(check(null, self, Chain(self), SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(check(null, leaf, Chain(leaf), SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(check(null, self, Chain(self), SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(check(null, leaf, Chain(leaf), SslPolicyErrors.RemoteCertificateNameMismatch));
            Assert.False(check(null, null, null, SslPolicyErrors.RemoteCertificateNotAvailable));
        }

        static void Openssl(string dir, string strArguments)
        {
            // Waits for openssl to exit, so its output files exist before the caller reads them.
            Process.Start(new ProcessStartInfo("openssl", strArguments) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardError = true }).WaitForExit();
        }

        static X509Chain Chain(X509Certificate2 certificate)
        {
            X509Chain chain = new X509Chain();
            // Skips revocation lookup; Build's result is ignored because the callback takes the
            // chain and the error flags as separate arguments.
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.Build(certificate);
            return chain;
        }
    }
}
