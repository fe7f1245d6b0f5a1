using System;
using System.IO;
using System.Linq;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// hookE12IMailItem over Exchange's mail item.
    /// </summary>
    public class hookE12MailItem : hookE12IMailItem
    {
        private const string g_sSCLXHeader = "X-MS-Exchange-Organization-SCL";

        MailItem m_MailItem = null;
        SmtpSession m_SmtpSession = null;
        bool m_bTrustMail = false;

        public hookE12MailItem(MailItem mailItem, SmtpSession smtpSession)
        {
            m_MailItem = mailItem;
            m_SmtpSession = smtpSession;
        }

        /// <summary>
        /// Set by the prefilter when the mail carries a trusted scan stamp; read when the scan result comes back.
        /// </summary>
        public bool IsTrustMail
        {
            get { return m_bTrustMail; }
        }

        public long GetMimeStreamLength()
        {
            return m_MailItem.MimeStreamLength;
        }

        public Stream GetMIMEStream()
        {
            return m_MailItem.GetMimeReadStream();
        }

        public bool GetSCL(ref int iSCL)
        {
            Header[] sclHdrs = m_MailItem.Message.RootPart.Headers.FindAll(g_sSCLXHeader);
            return sclHdrs.Length > 0 && int.TryParse(sclHdrs[0].Value, out iSCL);
        }

        public string GetReceipients()
        {
            return string.Join(";", m_MailItem.Recipients.Select(r => r.Address.ToString()));
        }

        /// <summary>
        /// "sender,number of recipients"; the null sender is "&lt;&gt;".
        /// </summary>
        public string GetSenderInfo()
        {
            string strSender = m_MailItem.FromAddress.Equals(RoutingAddress.NullReversePath) ? "<>" : m_MailItem.FromAddress.ToString();
            return strSender + "," + m_MailItem.Recipients.Count;
        }

        public bool IsSystemMessage()
        {
            return m_MailItem.Message.IsSystemMessage;
        }

        public bool GetMessageHeaderList(ref HeaderList headerList)
        {
            headerList = m_MailItem.Message.RootPart.Headers;
            return headerList != null;
        }

        public void SetTrustMailFlag(bool bTrust)
        {
            m_bTrustMail = bTrust;
        }
    }

    /// <summary>
    /// Actions on a mail at the RCPT command: deleting it refuses the command, so the mail is not taken.
    /// </summary>
    public class hookE12MailActionSmtpReceiveAgent : hookE12IMailAction
    {
        ReceiveCommandEventSource m_Source = null;

        public hookE12MailActionSmtpReceiveAgent(ReceiveCommandEventSource source)
        {
            m_Source = source;
        }

        public void Delete()
        {
            utilDebug.LogMsg("Refusing the RCPT command", "hookE12MailActionSmtpReceiveAgent::Delete()");
            m_Source.RejectCommand(new SmtpResponse("550", "5.7.1", "Message refused by the scan policy"));
        }
    }
}
