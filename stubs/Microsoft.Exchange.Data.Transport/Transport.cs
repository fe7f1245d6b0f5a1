// Stand-in for Exchange Server's transport API (Microsoft.Exchange.Data.Transport, .Smtp, .Email and
// Microsoft.Exchange.Data.Mime), written for this project from its callers: only the members it calls,
// under the shapes it uses. A mail item is built from a MIME file, parsed by MimeKit. Exchange itself (the
// host that loads agent factories and raises SMTP events) is not rebuilt: the host example and the tests
// play it through RaiseRcptCommand.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport.Email;

namespace Microsoft.Exchange.Data.Mime
{
    public class Header
    {
        internal Header(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public string Value { get; private set; }
    }

    public class HeaderList
    {
        private readonly List<Header> m_headers;

        internal HeaderList(IEnumerable<Header> headers)
        {
            m_headers = headers.ToList();
        }

        public Header[] FindAll(string name)
        {
            return m_headers.Where(h => string.Equals(h.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
    }

    public class MimePart
    {
        internal MimePart(HeaderList headers)
        {
            Headers = headers;
        }

        public HeaderList Headers { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.Transport.Email
{
    public class EmailMessage
    {
        internal EmailMessage(MimePart rootPart, bool isSystemMessage)
        {
            RootPart = rootPart;
            IsSystemMessage = isSystemMessage;
        }

        public MimePart RootPart { get; private set; }

        /// <summary>A report: a delivery or read report (multipart/report) or a journal report.</summary>
        public bool IsSystemMessage { get; private set; }
    }
}

namespace Microsoft.Exchange.Data.Transport
{
    public struct RoutingAddress
    {
        public static readonly RoutingAddress NullReversePath = new RoutingAddress("<>");

        private readonly string m_address;

        public RoutingAddress(string address)
        {
            m_address = address;
        }

        public override string ToString()
        {
            return m_address;
        }
    }

    public class EnvelopeRecipient
    {
        internal EnvelopeRecipient(string address)
        {
            Address = new RoutingAddress(address);
        }

        public RoutingAddress Address { get; private set; }
    }

    public class EnvelopeRecipientCollection : ReadOnlyCollection<EnvelopeRecipient>
    {
        internal EnvelopeRecipientCollection(IList<EnvelopeRecipient> recipients) : base(recipients)
        {
        }
    }

    /// <summary>
    /// A mail as transport holds it, built from a MIME file: the envelope sender is the Return-Path
    /// ("&lt;&gt;" for the null sender), else the From address; the envelope recipients are the To and Cc addresses.
    /// </summary>
    public class MailItem
    {
        private readonly byte[] m_mime;

        public MailItem(string mimeFile)
        {
            m_mime = File.ReadAllBytes(mimeFile);
            MimeKit.MimeMessage message = MimeKit.MimeMessage.Load(new MemoryStream(m_mime));
            HeaderList headers = new HeaderList(message.Headers.Select(h => new Header(h.Field, h.Value.Trim())));
            bool isReport = message.Body is MimeKit.MultipartReport
                || headers.FindAll("X-MS-Exchange-Organization-Journal-Report").Length > 0;
            Message = new EmailMessage(new MimePart(headers), isReport);

            string returnPath = message.Headers[MimeKit.HeaderId.ReturnPath];
            if (returnPath != null)
            {
                returnPath = returnPath.Trim().Trim('<', '>');
                FromAddress = returnPath.Length == 0 ? RoutingAddress.NullReversePath : new RoutingAddress(returnPath);
            }
            else
            {
                FromAddress = new RoutingAddress(message.From.Mailboxes.Select(m => m.Address).FirstOrDefault());
            }
            Recipients = new EnvelopeRecipientCollection(message.To.Mailboxes.Concat(message.Cc.Mailboxes)
                .Select(m => new EnvelopeRecipient(m.Address)).ToList());
        }

        public EmailMessage Message { get; private set; }
        public RoutingAddress FromAddress { get; private set; }
        public EnvelopeRecipientCollection Recipients { get; private set; }

        public long MimeStreamLength
        {
            get { return m_mime.LongLength; }
        }

        public Stream GetMimeReadStream()
        {
            return new MemoryStream(m_mime, false);
        }
    }

    public abstract class AgentAsyncContext
    {
        public abstract void Complete();
    }

    public abstract class AgentFactory
    {
        public virtual void Close()
        {
        }
    }
}

namespace Microsoft.Exchange.Data.Transport.Smtp
{
    public struct SmtpResponse
    {
        public SmtpResponse(string statusCode, string enhancedStatusCode, params string[] statusText)
        {
            StatusCode = statusCode;
            EnhancedStatusCode = enhancedStatusCode;
            StatusText = statusText;
        }

        public string StatusCode { get; private set; }
        public string EnhancedStatusCode { get; private set; }
        public string[] StatusText { get; private set; }

        public override string ToString()
        {
            return StatusCode + " " + EnhancedStatusCode + " " + string.Join(" ", StatusText ?? new string[0]);
        }
    }

    public class SmtpServer
    {
    }

    public class SmtpSession
    {
        public SmtpSession(bool isExternalConnection)
        {
            IsExternalConnection = isExternalConnection;
        }

        public bool IsExternalConnection { get; private set; }
    }

    /// <summary>The SMTP command being received; a refused command keeps the response given to the client.</summary>
    public class ReceiveCommandEventSource
    {
        public SmtpResponse? RejectedWith { get; private set; }

        public void RejectCommand(SmtpResponse response)
        {
            RejectedWith = response;
        }
    }

    public class RcptCommandEventArgs
    {
        public RcptCommandEventArgs(SmtpSession smtpSession, MailItem mailItem)
        {
            SmtpSession = smtpSession;
            MailItem = mailItem;
        }

        public SmtpSession SmtpSession { get; private set; }
        public MailItem MailItem { get; private set; }
    }

    public delegate void RcptCommandEventHandler(ReceiveCommandEventSource source, RcptCommandEventArgs e);

    public abstract class SmtpReceiveAgent
    {
        protected event RcptCommandEventHandler OnRcptCommand;

        /// <summary>Played by the host: raises the RCPT event as Exchange's SMTP receive does.</summary>
        public void RaiseRcptCommand(ReceiveCommandEventSource source, RcptCommandEventArgs e)
        {
            if (OnRcptCommand != null)
            {
                OnRcptCommand(source, e);
            }
        }
    }

    public abstract class SmtpReceiveAgentFactory : AgentFactory
    {
        public abstract SmtpReceiveAgent CreateAgent(SmtpServer server);
    }
}
