using System;
using System.Diagnostics;

namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// Writes the component's events to the Application event log under one source.
    /// The severity bits of an event id (0xC... error, 0x8... warning) give the entry type;
    /// the event log keeps the id's low 16 bits.
    /// </summary>
    public class utilEventLog
    {
        private string m_strSource;

        public utilEventLog(string strSource)
        {
            m_strSource = strSource;
        }

        public void WriteEventLog(uint eventID, string strMessage)
        {
            try
            {
                EventLogEntryType entryType = EventLogEntryType.Information;
                if ((eventID & 0xC0000000u) == 0xC0000000u)
                {
                    entryType = EventLogEntryType.Error;
                }
                else if ((eventID & 0xC0000000u) == 0x80000000u)
                {
                    entryType = EventLogEntryType.Warning;
                }
                EventLog.WriteEntry(m_strSource, strMessage, entryType, (int)(eventID & 0xFFFFu));
            }
            catch (Exception e)
            {
                utilDebug.LogException(e, "utilEventLog::WriteEventLog");
            }
        }
    }
}
