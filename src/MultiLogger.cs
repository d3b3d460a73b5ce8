/*
 * Fans each log call out to every added logger, in the order they were added. The level, format
 * and arguments pass through unchanged, so each logger applies its own threshold.
 */
#region
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
#endregion
namespace BradaVia.P4Vs {
    [SuppressMessage ("Microsoft.Performance", "CA1812")]
    internal class MultiLogger : ILogger {
        /// <summary>
        /// With no loggers added, Write and WriteLine do nothing.
        /// </summary>
        private readonly List<ILogger> loggers = new List<ILogger> ();
        #region ILogger Members
        public void Add ( ILogger logger ) {
            loggers.Add (logger);
        }
        public void WriteLine ( int level, string format, params object[] args ) {
            foreach (var logger in loggers) {
                logger.WriteLine ( level, format, args );
            }
        }
        public void Write ( int level, string format, params object[] args ) {
            foreach (var logger in loggers) {
                logger.Write ( level, format, args );
            }
        }
        #endregion
    }
}
