/*
 * Writes debug lines through System.Diagnostics.Trace, one per call. Each line carries the local
 * time, a kind (MSG, FAIL, EXCEPTION, IN or OUT), a source label and the text. Every public method
 * goes through one private writer that swallows its own failures.
 */
using System;
using System.Diagnostics;

namespace AlmeZo.SMEX.Utilities
{
    /// <summary>
    /// Debug log of the component: one line a call through System.Diagnostics.Trace; it never throws.
    /// </summary>
    public static class utilDebug
    {
        public static void LogMsg(string strMsg, string strSource)
        {
            Write("MSG", strMsg, strSource);
        }

        public static void LogOpFail(string strMsg, string strSource)
        {
            Write("FAIL", strMsg, strSource);
        }

        public static void LogException(Exception e, string strSource)
        {
            // A null exception still writes a line, with an empty message; otherwise only the type
            // name and message go out, not the stack trace.
            Write("EXCEPTION", e == null ? "" : e.GetType().Name + ": " + e.Message, strSource);
        }

        public static void LogFuncCallIn(string strFunc, string strSource)
        {
            Write("IN", strFunc, strSource);
        }

        public static void LogFuncCallOut(string strFunc, string strSource)
        {
            Write("OUT", strFunc, strSource);
        }

        private static void Write(string strKind, string strMsg, string strSource)
        {
            try
            {
                // The line reaches every registered Trace listener, so a host that adds its own
                // listener can collect these lines.
                Trace.WriteLine(string.Format("{0:u} [{1}] {2}: {3}", DateTime.Now, strKind, strSource, strMsg));
            }
            catch (Exception)
            {
                // logging must never break the caller
            }
        }
    }
}
