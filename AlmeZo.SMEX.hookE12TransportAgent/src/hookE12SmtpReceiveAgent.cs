/*
 * For each RCPT command on a connection marked as external, the message and its SMTP session are
 * wrapped and passed to the transport agent given to the constructor. Internal connections are
 * only logged. The handler runs once per RCPT command, so a message with several recipients can be
 * handed on more than once.
 */
using System;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;


using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    public class hookE12SmtpReceiveAgent : SmtpReceiveAgent
    {
        
        // Instance of TransportAgent
        hookIE12TransportAgent m_ITransportAgent=null;
        
        public hookE12SmtpReceiveAgent(hookIE12TransportAgent ITransportAgent)
        {
           m_ITransportAgent=ITransportAgent;
           if((object)m_ITransportAgent.GetType() != (object)m_ITransportAgent)
           {
               // Subscribing makes the host call the handler below for every RCPT command received
               // in a session.
               this.OnRcptCommand += new RcptCommandEventHandler(OnRcptCommandEventHandler);
           }

        }


        public void OnRcptCommandEventHandler(ReceiveCommandEventSource src, RcptCommandEventArgs args)
        {
            utilDebug.LogFuncCallIn("OnRcptCommandEventHandler", "OnRcptCommandEventHandler");

            // Only handling external connection mails here.
            if (args.SmtpSession.IsExternalConnection == true)
            {
                utilDebug.LogMsg("external connection", "hookE12SmtpReceiveAgent::OnRcptCommandEventHandler()");
                try
                {
                    hookE12MailActionSmtpReceiveAgent actionSmtpReceiveAgent = new hookE12MailActionSmtpReceiveAgent(src);
                    hookE12MailItem mailItem = new hookE12MailItem(args.MailItem, args.SmtpSession);
                    
                    // No async context is passed, so the agent's callback.Complete calls are
                    // skipped for mail that arrives this way.
                    m_ITransportAgent.IncomingMail(actionSmtpReceiveAgent, mailItem, null);
                }
                catch (Exception e)
                {
                    // Any failure is logged and swallowed, so the exception does not propagate
                    // back to the SMTP host.
                    utilDebug.LogException(e, "hookE12SmtpReceiveAgent::OnRoutedMessageHandler");
                }
            }
            else
            {
                utilDebug.LogMsg("not external pass", "hookE12SmtpReceiveAgent::OnRcptCommandEventHandler()");
            }
        }

    }
}
