// Stand-in for Windows PowerShell's hosting API (System.Management.Automation), which does not run under
// Mono: only the members the project calls. A command is handed on to pwsh (PowerShell 7, on PATH), each
// line it prints becoming a PSObject; an added snap-in is loaded from its stand-in module, <name>.psm1,
// beside this assembly.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Management.Automation.Runspaces;
using System.Threading.Tasks;

namespace System.Management.Automation
{
    /// <summary>
    /// BeginInvoke runs Invoke on a task, and Invoke builds one pwsh script that stops at the first
    /// error, imports each module AddPSSnapIn recorded and then calls the command; EndInvoke waits
    /// for the task and rethrows whatever Invoke threw.
    /// </summary>
    public class PSObject
    {
        private readonly object m_baseObject;

        public PSObject(object obj)
        {
            m_baseObject = obj;
        }

        public override string ToString()
        {
            return Convert.ToString(m_baseObject);
        }
    }

    public class PSDataCollection<T> : Collection<T>
    {
    }

    public class PSSnapInException : Exception
    {
        public PSSnapInException(string message) : base(message)
        {
        }
    }

    public sealed class PowerShell
    {
        private string m_command;

        private PowerShell()
        {
            Runspace = new Runspace();
        }

        public Runspace Runspace { get; private set; }

        public static PowerShell Create()
        {
            return new PowerShell();
        }

        public PowerShell AddCommand(string cmdlet)
        {
            // Only the last command added is run, whereas the real AddCommand appends each command
            // to the pipeline.
            m_command = cmdlet;
            return this;
        }

        public IAsyncResult BeginInvoke()
        {
            return Task.Run(() => Invoke());
        }

        public PSDataCollection<PSObject> EndInvoke(IAsyncResult asyncResult)
        {
            return ((Task<PSDataCollection<PSObject>>)asyncResult).GetAwaiter().GetResult();
        }

        private PSDataCollection<PSObject> Invoke()
        {
            string script = "$ErrorActionPreference = 'Stop'; ";
            foreach (string module in Runspace.RunspaceConfiguration.Modules)
            {
                script += "Import-Module '" + module + "'; ";
            }
            script += "& '" + m_command.Replace('\\', '/') + "'";

            ProcessStartInfo startInfo = new ProcessStartInfo("pwsh", "-NoProfile -NonInteractive -Command \"" + script + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            PSDataCollection<PSObject> results = new PSDataCollection<PSObject>();
            using (Process process = Process.Start(startInfo))
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    results.Add(new PSObject(line));
                }
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("The command failed with exit code " + process.ExitCode + ": " + m_command);
                }
            }
            return results;
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public class Runspace
    {
        internal Runspace()
        {
            RunspaceConfiguration = new RunspaceConfiguration();
        }

        public RunspaceConfiguration RunspaceConfiguration { get; private set; }
    }

    public class RunspaceConfiguration
    {
        internal readonly List<string> Modules = new List<string>();

        public void AddPSSnapIn(string name, out PSSnapInException warning)
        {
            warning = null;
            string module = Path.Combine(Path.GetDirectoryName(new Uri(typeof(RunspaceConfiguration).Assembly.CodeBase).LocalPath), name + ".psm1");
            if (File.Exists(module))
            {
                Modules.Add(module);
            }
            else
            {
                warning = new PSSnapInException("No Windows PowerShell snap-in is registered under the name " + name + ".");
            }
        }
    }
}
