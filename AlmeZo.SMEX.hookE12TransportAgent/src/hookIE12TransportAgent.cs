/*
 * The contract the receive agent calls into: a disposable agent that takes one message with its
 * action object and an optional async context.
 */
using System;
using Microsoft.Exchange.Data.Mime;
using Microsoft.Exchange.Data.Transport;
using Microsoft.Exchange.Data.Transport.Smtp;

using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    public interface hookIE12TransportAgent:IDisposable
    {
        void IncomingMail(hookE12IMailAction mailAction, hookE12IMailItem mailItem, AgentAsyncContext callback);
    }
}
