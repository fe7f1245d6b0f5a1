using System;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Data.Transport;

using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// Holds the scan engine's COM object and hands it each mail.
    /// </summary>
    public class hookE12ComProxy : IDisposable
    {
        hookE12IScanEngine m_Engine = null;

        public hookE12ComProxy(Guid clsid)
        {
            try
            {
                // Mono has no COM off Windows, and creating a COM class there aborts the process.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    throw new PlatformNotSupportedException("COM is not available on this platform.");
                }
                m_Engine = (hookE12IScanEngine)Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, true));
            }
            catch (Exception e)
            {
                // Where there is no COM (Mono), the engine is the loaded class that carries the CLSID.
                utilDebug.LogException(e, "hookE12ComProxy::hookE12ComProxy");
                Type engineType = AppDomain.CurrentDomain.GetAssemblies()
                    .SelectMany(a => { try { return a.GetTypes(); } catch (Exception) { return new Type[0]; } })
                    .FirstOrDefault(t => t.IsClass && !t.IsAbstract && t.GUID == clsid);
                if (engineType == null)
                {
                    throw new COMException("The scan engine " + clsid.ToString("B") + " is not registered.", e);
                }
                m_Engine = (hookE12IScanEngine)Activator.CreateInstance(engineType);
            }
        }

        public void InvokeEx(AgentAsyncContext callback, hookE12IMailItem mailItem, hookE12IMailAction mailAction, hookScanSession session, long lIncomingMode)
        {
            m_Engine.ScanMail(mailItem, mailAction, lIncomingMode);
            if (session != null)
            {
                session.DumpMailContent(mailItem.GetMIMEStream(), DumpPoint.After);
            }
            if (callback != null)
            {
                callback.Complete();
            }
        }

        public void Dispose()
        {
            if (m_Engine != null && Marshal.IsComObject(m_Engine))
            {
                Marshal.ReleaseComObject(m_Engine);
            }
            m_Engine = null;
        }
    }
}
