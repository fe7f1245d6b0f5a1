// Stand-in for the scan engine (COM server 35C3568D-ED30-4BFD-B890-6698BE317E3C), which belongs to the
// scanning product and is outside this code. It scans nothing: it records each mail it is handed, so the
// host example and the tests can show it. Loading this assembly plays registering the COM server.
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AlmeZo.SMEX.hookE12TransportAgent;

namespace ScanEngineStandIn
{
    [ComVisible(true)]
    [Guid("35C3568D-ED30-4BFD-B890-6698BE317E3C")]
    public class ScanEngine : hookE12IScanEngine
    {
        public static readonly List<string> HandedMails = new List<string>();

        /// <summary>Set by a test to play an engine that fails (E_FAIL).</summary>
        public static bool Fail = false;

        public void ScanMail(hookE12IMailItem mailItem, hookE12IMailAction mailAction, long lIncomingMode)
        {
            if (Fail)
            {
                throw new COMException("The scan engine failed.", unchecked((int)0x80004005));
            }
            lock (HandedMails)
            {
                HandedMails.Add(string.Format("mode={0}, sender={1}, recipients={2}, size={3}",
                    (hookE12IncomingMode)lIncomingMode, mailItem.GetSenderInfo(), mailItem.GetReceipients(), mailItem.GetMimeStreamLength()));
            }
        }
    }
}
