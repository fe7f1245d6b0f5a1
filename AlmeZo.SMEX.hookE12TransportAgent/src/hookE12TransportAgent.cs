/*
 * Each incoming message first goes through PrefilterMail, which checks service state, health-probe
 * mail, journal reports, size limits and trust stamps. When a check matches, PrefilterMail
 * completes the async callback itself. Otherwise IncomingMail forwards the message over COM to the
 * scan engine, tagged as arriving either from an external SMTP server or from the hub. Recurring
 * failures are written to the event log through a scheduler that rate-limits them. The constructor
 * creates the scheduler and the COM proxy and starts the shared monitor thread; Dispose releases
 * the proxy and that monitor thread.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
	// Log schedule object.
	class hookEventLogWriteScheduler
	{
		 utilEventLog m_EventLog = new utilEventLog(resE12Hook.strings.IDS_SMEX_EVENT_LOG_SOURCE);
		 /// <summary>
		 /// One cooldown is shared by all event IDs: a write at 10:00 suppresses every ID until
		 /// 11:00.
		 /// </summary>
		 TimeSpan m_Cooldown = new TimeSpan(1, 0, 0);
		 /// <summary>
		 /// The field starts at DateTime.MinValue, so the first WriteEventLog always goes through.
		 /// </summary>
		 DateTime m_LastTimeLogWritten;

		internal void WriteEventLog(uint eventID, string sMessage)
		{
			DateTime now = DateTime.Now;
			if (now - m_LastTimeLogWritten >= m_Cooldown)
			{
				m_EventLog.WriteEventLog(eventID, sMessage);
				m_LastTimeLogWritten = now;
			}
		}

		/// <summary>
		/// Skips the cooldown and leaves the timestamp untouched, so later rate-limited writes are
		/// not delayed by it.
		/// </summary>
		internal void WriteEventLogImmediate(uint eventID, string sMessage)
		{
			m_EventLog.WriteEventLog(eventID, sMessage);
		}
	};


    /// <summary>
    /// IncomingMail does nothing here and never completes the callback.
    /// </summary>
    public class hookE12NullTransportAgent : hookIE12TransportAgent
    {
        #region IDisposable Members

        public void Dispose()
        {
        }

        #endregion

        #region hookIE12TransportAgent Members

        public void IncomingMail(hookE12IMailAction mailAction, hookE12IMailItem mailItem, AgentAsyncContext callback)
        {
        }

        #endregion
    }

	public class hookE12TransportAgent : hookIE12TransportAgent
	{
		// class data
	   private const string g_sJournalXHeader = "X-MS-Exchange-Organization-Journal-Report";
		
		// instance data
		static Guid hookE12TransportHookCOMClsid = new Guid("35C3568D-ED30-4BFD-B890-6698BE317E3C");
		hookE12ComProxy m_ComProxy = null;
		bool m_bIsDisposed = false;
		hookEventLogWriteScheduler m_LogScheduler = null;
        /// <summary>
        /// Process-wide cache for the registry check in IsE15SystemMail.
        /// </summary>
        static bool s_bE15Checked = false;
        static bool s_bIsE15 = false;

		/// <summary>
		/// constructor
		/// </summary>
		/// 
		public hookE12TransportAgent()
		{
			// The scheduler is created first so the catch block can write the failure event. Any
			// failure is logged immediately, skipping the cooldown, and then rethrown, so no
			// half-built agent is returned.
			try
			{
				utilDebug.LogMsg("Creating hookEventLogWriteScheduler", "hookE12TransportAgent::hookE12TransportAgent()");
				m_LogScheduler = new hookEventLogWriteScheduler();
				utilDebug.LogMsg("Creating hookE12ComProxy", "hookE12TransportAgent::hookE12TransportAgent()");
				m_ComProxy = new hookE12ComProxy(hookE12TransportHookCOMClsid);
				utilDebug.LogMsg("Starting hookE12MonitorThread", "hookE12TransportAgent::hookE12TransportAgent()");
				// The monitor thread is a shared singleton: every constructed agent calls Startup
				// on it, and any agent's Dispose disposes it.
				hookE12MonitorThread.Instance.Startup();
				utilDebug.LogMsg("hookE12MonitorThread started", "hookE12TransportAgent::hookE12TransportAgent()");
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "hookE12TransportAgent::hookE12TransportAgent");
				m_LogScheduler.WriteEventLogImmediate(0xCFFF3004u, resE12Hook.strings.IDS_EVTID_CANNOT_CREATE_TRANSPORT_HOOK_MUTEX);
				throw e;
			}
		}

		/// <summary>
		/// This function is called before handling mail itself, decide
		/// whether to handle a mail itself prior invoke SMEX engine
		/// This function will call callback->Complete to let the MSX to
		/// handle this mail
		/// </summary>
		/// <param name="mailAction">IMailAction object, can be used to perform action such as reject, delete mail</param>
		/// <param name="mailItem">contains mail content and envelop</param>
		/// <param name="callback">asynchronous callback object</param>
		private bool PrefilterMail(hookE12IMailAction mailAction, hookE12IMailItem mailItem, AgentAsyncContext callback)
		{
			// Returns true when the mail must skip scanning. In every such case the callback, if
			// present, is completed here, so the caller must not complete it again.
			bool bFilter = false;
			bool bIsSMTPReceiveAgent = false;

			if (mailAction is hookE12MailActionSmtpReceiveAgent)
			{
				bIsSMTPReceiveAgent = true;
			}
			else
			{
				bIsSMTPReceiveAgent = false;
			}

			try
			{
				// Checks run in order and the first match decides. Later checks,
				// IsTrustScannedMessage included, run only when all earlier ones are false.
				if (!ShouldSendMailToSMEX(bIsSMTPReceiveAgent))
				{
					bFilter = true;
				}
				else if (m_ComProxy == null)
				{
					bFilter = true;
					utilDebug.LogOpFail("hookE12TransportAgent::IncomingMail", "ComProxy object is null!");
					m_LogScheduler.WriteEventLog(0xCFFF3001u, resE12Hook.strings.IDS_EVTID_TRANSPORT_HOOK_LOAD_FAIL);
				}
				else if (IsMailSystemMessage(mailItem))
				{
					bFilter = true;
					utilDebug.LogMsg("hookE12TransportAgent::IncomingMail", "Passing system mail");
				}
                else if (IsE15SystemMail(mailItem))
                {
                    bFilter = true;
                    utilDebug.LogMsg("IsE15SystemMail", "Passing system mail");
                }
				else if (utilE12TransportScanConfig.Instance.IsSkipJournalReport == true &&
					IsJournalReport(mailItem) == true)
				{
					bFilter = true;
					utilDebug.LogMsg("hookE12TransportAgent::PrefilterMail()", "[TT-213164 ] This mail is a journal report.");
				}
				else if (IsMailExceedsLimit(mailItem))
				{
					// Oversize mail is never scanned. Pass lets it through, Delete drops it
					// through mailAction before the callback completes, and any other configured
					// value is logged and then behaves like Pass.
					bFilter = true;
					int iAction = utilE12TransportScanConfig.Instance.DefaultOverSizeMailAction;
					if ((int)(utilE12TransportScanConfig.OverSizeAction.Pass) == iAction)
					{
						utilDebug.LogMsg(
							"hookE12TransportAgent::IncomingMail",
							string.Format(" Mail size {0} exceeded,pass mail", mailItem.GetMimeStreamLength())
							);
					}
					else if ((int)(utilE12TransportScanConfig.OverSizeAction.Delete) == iAction)
					{
						utilDebug.LogMsg(
							"hookE12TransportAgent::IncomingMail",
							string.Format("Mail size {0} exceeded,delete mail", mailItem.GetMimeStreamLength())
							);
						mailAction.Delete();
					}
					else
					{
						utilDebug.LogOpFail(
							"hookE12TransportAgent::IncomingMail",
							string.Format("Invalid oversize action {0}", iAction)
							);
					}
				}
				else if (IsTrustScannedMessage(mailItem))
				{
					// This branch leaves bFilter false, so trusted mail still goes on to the
					// engine. The lasting effect of the check is the trust flag it stores on the
					// item.
					utilDebug.LogMsg(
						"hookE12TransportAgent::IncomingMail",
						"Passing this mail which is already scanned by SMEX and trust transport scan setting is on");
				}

				if (bFilter == true)
				{
					if (callback != null)
					{
						callback.Complete();
					}
				}
			}
			catch (Exception e)
			{
				// Any error during prefiltering lets the mail through unscanned rather than
				// leaving the callback pending.
				bFilter = true;
				utilDebug.LogException(e, "hookE12TransportAgent::Prefilteramail");
				if (callback != null)
				{
					callback.Complete();
				}
			}
			return bFilter;
		}

		#region hookIE12TransportAgent Members
		/// <summary>
		/// This function is an interface provide to host to handle mail single mail,
		/// after job is done, hook should call callback->Complete() to let transport
		/// to handle this mail
		/// </summary>
		/// <param name="mailAction"></param>
		/// <param name="mailItem"></param>
		/// <param name="callback"></param>
		public void IncomingMail(hookE12IMailAction mailAction, hookE12IMailItem mailItem, AgentAsyncContext callback)
		{
			// A true result means the callback has already been completed, so nothing more is done
			// with this mail.
			if (PrefilterMail(mailAction, mailItem, callback))
			{
				return;
			}

			try
			{
				// With dumping on, the MIME content is written before the scan and the session is
				// passed to InvokeEx; otherwise session stays null.
				bool bDumpMail = utilE12TransportScanConfig.Instance.DumpMailBetweenTransportScan;
				hookScanSession session = null;
				if (bDumpMail)
				{
					session = new hookScanSession();
					session.DumpMailContent(
						mailItem.GetMIMEStream(),
						DumpPoint.Before);
				}

				// The action type decides the mode: the SMTP receive action means the mail came
				// from an external server, and any other action means it came from the hub.
				if (mailAction is hookE12MailActionSmtpReceiveAgent)
				{
					m_ComProxy.InvokeEx(callback, mailItem, mailAction, session, (long)hookE12IncomingMode.IncomingFromExternalSMTPServer);
				}
				else
				{
                    m_ComProxy.InvokeEx(callback, mailItem, mailAction, session, (long)hookE12IncomingMode.IncomingFromHub);
				}
			}
			catch (COMException e)
			{
				// A COM failure also writes the load-failure event, subject to the hourly
				// cooldown. On success this method never calls Complete; the callback is handed to
				// InvokeEx.
				utilDebug.LogException(e, "hookE12TransportAgent::IncomingMail");
				m_LogScheduler.WriteEventLog(0xCFFF3001u, resE12Hook.strings.IDS_EVTID_TRANSPORT_HOOK_LOAD_FAIL);
				if (callback != null)
				{
					callback.Complete();
				}
			}
			catch (Exception e)
			{
				// Other failures complete the callback without an event log entry, so the
				// transport is not left waiting.
				utilDebug.LogException(e, "hookE12TransportAgent::IncomingMail");
				if (callback != null)
				{
					callback.Complete();
				}
			}
		}
		#endregion

		
		#region Check functions

		/// <summary>
		/// Should this message sent to SMEX engine
		/// </summary>
		/// <param name="bSMTPReceiveAgent"></param>
		/// <returns></returns>
		private bool ShouldSendMailToSMEX(bool bSMTPReceiveAgent)
		{
			// Mail from the receive agent needs ERS enabled. Hub mail is scanned if either SMTP or
			// ERS scanning is on, so both must be off for it to pass. Only the not-started case
			// and the hub-disabled case write a rate-limited event.
			bool bRetVal = true;
			if (!hookE12MonitorThread.Instance.IsSmexStarted())
			{
				utilDebug.LogOpFail("SMEX not started, pass mail", "hookE12TransportAgent::IncomingMail");
				m_LogScheduler.WriteEventLog(0xCFFF3003u, resE12Hook.strings.IDS_EVTID_SMEX_SERVICE_NOT_STARTED);
				bRetVal = false;
			}
			else if (bSMTPReceiveAgent)
			{
				if (!hookE12MonitorThread.Instance.IsERSEnabled())
				{
					utilDebug.LogOpFail("ERS disabled,pass mail", "hookE12TransportAgent::IncomingMail");
					bRetVal = false;
				}
			}
			else
			{
				if ((!hookE12MonitorThread.Instance.IsSMTPEnabled()) && (!hookE12MonitorThread.Instance.IsERSEnabled()))
				{
					utilDebug.LogOpFail("Transport scan disabled,pass mail", "hookE12TransportAgent::IncomingMail");
					m_LogScheduler.WriteEventLog(0x8FFF3006u, resE12Hook.strings.IDS_EVTID_TRANSPORT_HOOK_DISABLED);
					bRetVal = false;
				}
			}
			return bRetVal;
		}

		/// <summary>
		/// Should this mail bypassed for scaning
		/// </summary>
		/// <param name="mailItem"></param>
		/// <returns>true if system message</returns>
		private bool IsMailSystemMessage(hookE12IMailItem mailItem)
		{
			// Always returns false, so this check never filters mail in PrefilterMail.
			return false;
		}

        private bool IsE15SystemMail(hookE12IMailItem item)
        {
            // A readable SCL other than -1 means the mail was already processed by a transport, so
            // it is not treated as health-probe mail. An unreadable SCL, or -1, continues to the
            // checks below.
            int iSCL = 0;
            if (item.GetSCL(ref iSCL) == true)
            {
                // processed by a transport
                if (iSCL != -1)
                {
                    return false;
                }
            }

            // check if e15 server
            if(!s_bE15Checked)
            {
                // The flag is set before the lookup, so the registry is read once per process even
                // when the key is absent. A present v15 Setup key marks the server as E15.
                s_bE15Checked = true;

                 Microsoft.Win32.RegistryKey keyE15 = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\ExchangeServer\\v15\\Setup");
                 if (keyE15 != null)
                 {
                     s_bIsE15 = true;
                     keyE15.Close();
                 }
            }
            if (s_bIsE15 == false)
            {
                return false;
            }

            // check if only one destination
            if (item.GetReceipients().Split(';').Length != 1)
            {
                return false;
            }

            string senderAddr = "";
            string rcptAddr = "";
            senderAddr = item.GetSenderInfo();
            utilDebug.LogMsg("fromAddr:" + senderAddr, "hookE12TransportAgent::IsE15SystemMail");
            rcptAddr = item.GetReceipients();
            utilDebug.LogMsg("toAddr:" + rcptAddr, "hookE12TransportAgent::IsE15SystemMail");
            if (senderAddr.Length == 0 || rcptAddr.Length == 0)
            {
                return false;
            }

            // Three case-sensitive substring patterns bypass scanning, and all need a
            // HealthMailbox recipient: a HealthMailbox sender whose address contains the
            // recipient's, an inboundproxy@ sender, or a sender containing "<>,1".
            if (senderAddr.Contains("HealthMailbox") && senderAddr.Contains(rcptAddr) && rcptAddr.Contains("HealthMailbox"))
            {
                utilDebug.LogMsg("bypass HealthMailbox", "hookE12TransportAgent::IsE15SystemMail");
                return true;
            }
            else if (senderAddr.Contains("inboundproxy@") && rcptAddr.Contains("HealthMailbox"))
            {
                utilDebug.LogMsg("bypass inboundproxy", "hookE12TransportAgent::IsE15SystemMail");
                return true;
            }
            else if (senderAddr.Contains("<>,1") && rcptAddr.Contains("HealthMailbox"))
            {
                utilDebug.LogMsg("bypass HealthMailbox 2", "hookE12TransportAgent::IsE15SystemMail");
                return true;
            }

            return false;
        }


		/// <summary>
		/// Is mail a jounral
		/// </summary>
		/// <param name="mailItem"></param>
		/// <returns>true if it is a journal mail</returns>
		private bool IsJournalReport(hookE12IMailItem mailItem)
		{
			bool bRetVal = false;

			// A message that is not a system message is never a journal report. Any header-read
			// failure is logged and the answer is false.
			if (mailItem.IsSystemMessage() == false)
			{
				return false;
			}

			try
			{
				HeaderList headerList = null;
				if (mailItem.GetMessageHeaderList(ref headerList))
				{
					// check journal header
					if (headerList.FindAll(hookE12TransportAgent.g_sJournalXHeader).Length > 0)
					{
						bRetVal = true;
					}
				}
			}
			catch (Exception e)
			{
				utilDebug.LogException(e, "hookE12TransportAgent::IsJournalReport()");
			}

			return bRetVal;
		}

		/// <summary>
		/// Return true if the mail exceeds limits
		/// </summary>
		/// <param name="mailItem"></param>
		/// <returns></returns>
		private bool IsMailExceedsLimit(hookE12IMailItem mailItem)
		{
			// The comparison is strictly greater, so a mail exactly at MaxMIMEStreamSize is still
			// scanned.
			if (mailItem.GetMimeStreamLength() >
				utilE12TransportScanConfig.Instance.MaxMIMEStreamSize)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// This function check whether current message is trust who has been scanned
		/// </summary>
		/// <param name="mailItem"></param>
		/// <returns></returns>
		private bool IsTrustScannedMessage(hookE12IMailItem mailItem)
		{
			bool bRetVal = false;

			if (utilE12TransportScanConfig.Instance.TrustTransportScan)
			{
				utilDebug.LogMsg("Trust Scan is on", "hookE12TransportAgent::IsTrustScannedMessage");
				try
				{
					// With vendor V, the stamp "V;6" matches strExpect, while "V;;" is excluded
					// because its next field is empty. The first matching AVStamp-Mailbox header
					// wins.
					string strExpect = string.Format("{0};", utilE12TransportScanConfig.Instance.VirusScanStampVendor);
					string strUnexpect = string.Format("{0};;", utilE12TransportScanConfig.Instance.VirusScanStampVendor);

					utilDebug.LogMsg("strExpect:" + strExpect, "hookE12TransportAgent::IsTrustScannedMessage");
					utilDebug.LogMsg("strUnexpect:" + strUnexpect, "hookE12TransportAgent::IsTrustScannedMessage");

					HeaderList headerList = null;
					string stampValue = null;
					// get header list

					if (mailItem.GetMessageHeaderList(ref headerList))
					{
						Header[] stampHdrs = headerList.FindAll("X-MS-Exchange-Organization-AVStamp-Mailbox");

						// find target header
						for (int i = 0; i < stampHdrs.Length; i++)
						{
							// encounter specified scanner
							utilDebug.LogMsg("Processing header: " + stampHdrs[i].Value, "hookE12TransportAgent::IsTrustScannedMessage");
							if (stampHdrs[i].Value.StartsWith(strExpect) && !(stampHdrs[i].Value.StartsWith(strUnexpect)))
							{
								stampValue = stampHdrs[i].Value;
								bRetVal = true;
								utilDebug.LogMsg("Trust scan stamp gotten: " + stampValue, "hookE12TransportAgent::IsTrustScannedMessage");
								break;
							}
						}
					}

					// check whether we need to compare version
					if (
						((int)(utilE12TransportScanConfig.VirusScanStampModeEnum.
									TransportTrustVendorAndVersion) ==
						utilE12TransportScanConfig.Instance.VirusScanStampMode) & bRetVal)
					{
						utilDebug.LogMsg("Checking version (Variant vendor Variant version mode)", "hookE12TransportAgent::IsTrustScannedMessage");

						try
						{
							// In vendor-and-version mode a vendor match alone is not enough. The
							// second part of the stamp, split by the configured separator, must
							// parse as an integer of at least VirusScanStampVersion. With a
							// trusted version of 5, "6" is trusted and "4" is not.
							bRetVal = false;

							string[] versions = stampValue.Split(
								utilE12TransportScanConfig.Instance.XHeaderHelper.GetStampSeparator(), StringSplitOptions.None);

							// Fewer than two parts is only logged. Reading versions[1] then
							// throws, and the catch leaves the result false, as it also does for a
							// non-numeric version.
							if (versions.Length < 2)
							{
								utilDebug.LogOpFail("Invalid stamp format", "hookE12IMailItem::IsTrustScannedMessage()");
							}

							int iCurrentVersion = Convert.ToInt32(versions[1]);

							utilDebug.LogMsg("Incoming version: " + versions[1], "hookE12TransportAgent::IsTrustScannedMessage");
							utilDebug.LogMsg("Trusted version: " +
											utilE12TransportScanConfig.Instance.VirusScanStampVersion,
											"hookE12TransportAgent::IsTrustScannedMessage"
											);
							if (iCurrentVersion >=
								utilE12TransportScanConfig.Instance.VirusScanStampVersion)
							{
								bRetVal = true;
								utilDebug.LogMsg("This is a trusted message", "hookE12TransportAgent::IsTrustScannedMessage");
							}
							else
							{
								utilDebug.LogMsg("This is not a trusted message", "hookE12TransportAgent::IsTrustScannedMessage");
							}
						}
						catch (Exception e)
						{
							utilDebug.LogException(e,
								"hookE12IMailItem::IsTrustScannedMessage(), fail to split stamp.");
						}
					}
				}
				catch (Exception e)
				{
					utilDebug.LogException(e, "hookE12IMailItem::IsTrustScannedMessage(), fail to verify.");
				}
			}

			// remember trust mail result, which will be used when the
			// scan result comes back
			mailItem.SetTrustMailFlag(bRetVal);

			// The flag is stored on every item that reaches this check. It is false when trust
			// scanning is off or when no stamp qualifies.
			return bRetVal;
		}
		#endregion

		#region IDispose
		/// <summary>
		/// Destructor
		/// </summary>
		~hookE12TransportAgent()
		{
			// Runs only if Dispose was never called, since Dispose suppresses finalization.
			utilDebug.LogOpFail("Finalizer of hookE12TransportAgent called because Dispose not called", "~hookE12TransportAgent()");
			Dispose();
		}

		#region IDisposable Members

		public void Dispose()
		{
			// The flag makes repeated calls do nothing. Disposing the monitor singleton here
			// affects every agent that shares it.
			if (m_bIsDisposed == false)
			{
				// unregister from finalize to GC queue
				GC.SuppressFinalize(this);

				if (m_ComProxy != null)
					m_ComProxy.Dispose();
				m_ComProxy = null;

				hookE12MonitorThread.Instance.Dispose();

				m_bIsDisposed = true;
			}
		}
		#endregion
		#endregion
	}
}
