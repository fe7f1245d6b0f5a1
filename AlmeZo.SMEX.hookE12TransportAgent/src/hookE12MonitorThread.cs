/*
 * Keeps three flags for the scan service's state in step with the registry. Startup reads them at
 * once, so they hold real values before it returns. It then starts one background thread that
 * rereads them every 30 seconds until Dispose stops it. The Is getters only return the cached
 * flags, so callers never wait on the registry.
 */
using System;
using System.Threading;

using AlmeZo.SMEX.Utilities;

namespace AlmeZo.SMEX.hookE12TransportAgent
{
    /// <summary>
    /// Watches, at Startup and then every 30 seconds, the state that the scan service keeps under the
    /// product's CurrentVersion key: ServiceStarted, ERSEnabled and SMTPScanEnabled (DWORD, 1 = on).
    /// </summary>
    public class hookE12MonitorThread : IDisposable
    {
        static readonly hookE12MonitorThread s_Instance = new hookE12MonitorThread();
        readonly TimeSpan m_Interval = new TimeSpan(0, 0, 30);
        readonly ManualResetEvent m_StopEvent = new ManualResetEvent(false);
        Thread m_Thread = null;
        /// <summary>
        /// These flags are volatile because the monitor thread writes them while other threads read
        /// them through the getters.
        /// </summary>
        volatile bool m_bSmexStarted = false;
        volatile bool m_bERSEnabled = false;
        volatile bool m_bSMTPEnabled = false;

        public static hookE12MonitorThread Instance
        {
            get { return s_Instance; }
        }

        public void Startup()
        {
            lock (this)
            {
                // A second Startup while the thread is running does nothing.
                if (m_Thread != null)
                {
                    return;
                }
                ReadState();
                // Resetting the event lets Startup run again after a Dispose, which leaves it set.
                m_StopEvent.Reset();
                m_Thread = new Thread(Monitor);
                m_Thread.IsBackground = true;
                m_Thread.Name = "hookE12MonitorThread";
                m_Thread.Start();
            }
        }

        public bool IsSmexStarted()
        {
            return m_bSmexStarted;
        }

        public bool IsERSEnabled()
        {
            return m_bERSEnabled;
        }

        public bool IsSMTPEnabled()
        {
            return m_bSMTPEnabled;
        }

        private void Monitor()
        {
            // WaitOne returns false when the 30-second wait times out, so the loop rereads the
            // state. Once Dispose sets the event, WaitOne returns true and the thread ends.
            while (!m_StopEvent.WaitOne(m_Interval))
            {
                ReadState();
            }
        }

        private void ReadState()
        {
            try
            {
                utilE12TransportScanConfig config = utilE12TransportScanConfig.Instance;
                m_bSmexStarted = config.GetInt("ServiceStarted", 0) != 0;
                m_bERSEnabled = config.GetInt("ERSEnabled", 0) != 0;
                m_bSMTPEnabled = config.GetInt("SMTPScanEnabled", 0) != 0;
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "hookE12MonitorThread::ReadState");
            }
        }

        public void Dispose()
        {
            lock (this)
            {
                if (m_Thread != null)
                {
                    m_StopEvent.Set();
                    m_Thread.Join();
                    m_Thread = null;
                }
            }
        }
    }
}
