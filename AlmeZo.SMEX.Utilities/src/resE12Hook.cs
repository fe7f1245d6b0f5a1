/*
 * Constant texts for the event log: one source name, then four messages saying that mail passes
 * with no scan and four on how an Exchange Web Services server certificate was judged.
 */
namespace resE12Hook
{
    /// <summary>
    /// The event log source and the texts of the events that both parts write.
    /// </summary>
    public class strings
    {
        public const string IDS_SMEX_EVENT_LOG_SOURCE = "AlmeZo SMEX";
        /// <summary>
        /// Each of these four texts ends by saying the mail is passed without scanning, so it
        /// reports a mail going through unscanned rather than being held.
        /// </summary>
        public const string IDS_EVTID_CANNOT_CREATE_TRANSPORT_HOOK_MUTEX = "The transport scan hook could not be created; mail is passed without scanning.";
        public const string IDS_EVTID_TRANSPORT_HOOK_LOAD_FAIL = "The scan engine could not be reached by the transport hook; mail is passed without scanning.";
        public const string IDS_EVTID_SMEX_SERVICE_NOT_STARTED = "The scan service is not started; mail is passed without scanning.";
        public const string IDS_EVTID_TRANSPORT_HOOK_DISABLED = "Transport scanning is disabled; mail is passed without scanning.";
        /// <summary>
        /// Of the four certificate texts, only this one reports a certificate that is accepted; the
        /// other three report a refusal.
        /// </summary>
        public const string IDS_EVTID_SELF_SIGNED_CERTIFICATE = "The Exchange Web Services server presented a self-signed certificate; it is accepted when it is issued to the server name.";
        public const string IDS_EVTID_SSL_CERTIFICATE_MISMATCH = "The Exchange Web Services server certificate does not match the server name; it is refused.";
        public const string IDS_EVTID_NO_SSL_CERTIFICATE = "The Exchange Web Services server presented no certificate; the connection is refused.";
        public const string IDS_EVTID_UNKNOWN_SSL_CERTIFICATE_PROBLEM = "The Exchange Web Services server certificate has an unknown problem; it is refused.";
    }
}
