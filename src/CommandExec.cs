using System.Diagnostics;

namespace BradaVia.P4Vs
{
    public interface ICmdExec
    {
        int Exec(string cmd, string args, string cwd, out string result, out string errors);
        int Exec(string cmd, string args, string cwd);
        void Start(string cmd, string args, string cwd);
    }

    class CommandExec : ICmdExec
    {
        private readonly ILogger log;

        public CommandExec( ILogger log  )
        {
            this.log = log;
        }

        public int Exec(string cmd, string args, string cwd, out string result, out string errors)
        {
            log.WriteLine((int)TraceLevel.Info, "Executing: {0} {1}" , cmd , args);

            var procstart = new System.Diagnostics.ProcessStartInfo( cmd, args);
            procstart.CreateNoWindow = true;
            procstart.RedirectStandardOutput = true;
            procstart.RedirectStandardError = true;
            procstart.UseShellExecute = false;
            procstart.WorkingDirectory = cwd;

            Process proc;
            try
            {
                proc = System.Diagnostics.Process.Start(procstart);
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                // The command could not be started (not installed, or no such folder): a failure
                // like any other, not an exception out of the package's load or a save.
                result = "";
                errors = e.Message;
                return -1;
            }

            using (proc)
            {
                // Stderr is read in the background while stdout is read, both before the wait, so a
                // child that fills either pipe buffer is never blocked.
                var errorsRead = proc.StandardError.ReadToEndAsync();
                result = proc.StandardOutput.ReadToEnd();
                errors = errorsRead.Result;
                proc.WaitForExit();
                return proc.ExitCode;
            }
        }

        /// <summary>
        /// Logs stdout as verbose and any stderr as an error, returning only the exit code.
        /// </summary>
        public int Exec(string cmd, string args, string cwd)
        {
            string result;
            string errors;
            var retval = Exec( cmd , args , cwd , out result , out errors );
            log.WriteLine((int)TraceLevel.Verbose , result);
            if ( errors.Length > 0 ) log.WriteLine((int) TraceLevel.Error , errors);
            return retval;
        }

        /// <summary>
        /// Fire-and-forget for GUI tools: no wait, and no output redirected, as none is read.
        /// </summary>
        public void Start(string cmd, string args, string cwd)
        {
            log.WriteLine((int)TraceLevel.Info , "Executing: {0} {1}" , cmd , args);

            var procstart = new System.Diagnostics.ProcessStartInfo( cmd, args);
            procstart.CreateNoWindow = true;
            procstart.RedirectStandardOutput = false;
            procstart.RedirectStandardError = false;
            procstart.UseShellExecute = false;
            procstart.WorkingDirectory = cwd;

            Process.Start(procstart).Dispose();
        }
    }
}
