using System;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Mime;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    public enum hookE12IncomingMode
    {
        IncomingFromExternalSMTPServer = 1,
        IncomingFromHub = 2
    }

    /// <summary>
    /// A mail as the transport agent and the scan engine see it.
    /// </summary>
    [ComVisible(true)]
    [Guid("6A0C2F1E-5B7D-4E38-9C41-2D8F3B6E7A10")]
    public interface hookE12IMailItem
    {
        long GetMimeStreamLength();
        Stream GetMIMEStream();
        bool GetSCL(ref int iSCL);
        string GetReceipients();
        string GetSenderInfo();
        bool IsSystemMessage();
        bool GetMessageHeaderList(ref HeaderList headerList);
        void SetTrustMailFlag(bool bTrust);
    }

    /// <summary>
    /// What may be done with a mail.
    /// </summary>
    [ComVisible(true)]
    [Guid("3E9B7D52-8A14-4C6F-B2E0-91F4C5D8A623")]
    public interface hookE12IMailAction
    {
        void Delete();
    }

    /// <summary>
    /// The scan engine's COM interface: it is handed each mail with its incoming mode.
    /// </summary>
    [ComVisible(true)]
    [Guid("B4D81C3A-0F6E-4A27-8D95-7E2C1B0A5F34")]
    public interface hookE12IScanEngine
    {
        void ScanMail(hookE12IMailItem mailItem, hookE12IMailAction mailAction, long lIncomingMode);
    }
}
