using System;
using Microsoft.Exchange.Data.Transport.Smtp;

using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// The agent factory that Exchange's transport loads: one transport agent for all SMTP sessions, or the
    /// pass-through null agent when it cannot be created.
    /// </summary>
    public class hookE12SmtpReceiveAgentFactory : SmtpReceiveAgentFactory
    {
        hookIE12TransportAgent m_TransportAgent = null;

        public hookE12SmtpReceiveAgentFactory()
        {
            try
            {
                m_TransportAgent = new hookE12TransportAgent();
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "hookE12SmtpReceiveAgentFactory::hookE12SmtpReceiveAgentFactory");
                m_TransportAgent = new hookE12NullTransportAgent();
            }
        }

        public override SmtpReceiveAgent CreateAgent(SmtpServer server)
        {
            return new hookE12SmtpReceiveAgent(m_TransportAgent);
        }

        public override void Close()
        {
            m_TransportAgent.Dispose();
        }
    }
}
