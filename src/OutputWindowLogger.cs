using Microsoft.VisualStudio.Shell.Interop;
namespace BradaVia.P4Vs {
    /// <summary>
    /// Writes to a Visual Studio output pane, dropping any message whose TraceLevel is above the
    /// threshold given at construction (less severe than it).
    /// </summary>
    internal class OutputWindowLogger : ILogger {
        private readonly IVsOutputWindowPane outputPane;
        private readonly int errorLevel;
        private readonly bool activate;
        public OutputWindowLogger ( IVsOutputWindowPane outputPane, int errorLevel, bool activate ) {
            this.outputPane = outputPane;
            this.errorLevel = errorLevel;
            this.activate = activate;
        }
        #region ILogger Members
        public void WriteLine ( int level, string format, params object[] args ) {
            // Lower TraceLevel numbers are more severe; a level equal to errorLevel is still written.
            if (level <= errorLevel) {
                // Format is called even with no args, so braces in a literal message must be
                // doubled or string.Format throws.
                string message = string.Format ( format, args );
                outputPane.OutputString ( message + '\n' );
                // Bringing the pane to front on every line lets an error-only pane surface itself
                // whenever something is written.
                if (activate) {
                    outputPane.Activate ();
                }
            }
        }
        public void Write ( int level, string format, params object[] args ) {
            if (level <= errorLevel) {
                string message = string.Format ( format, args );
                outputPane.OutputString ( message );

                if (activate) {
                    outputPane.Activate ();
                }
            }
        }
        #endregion
    }
}
