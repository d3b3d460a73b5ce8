/*
 * Wires menu commands to methods of an object by reflection. Methods marked with
 * OleCommandHandlerAttribute are grouped by command ID into an execute method and a status-query
 * method. Each group becomes one OleMenuCommand added to the given menu command service. Callers
 * pass the object whose instance methods carry the attributes, once that service is available.
 */
#region
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Reflection;
using Microsoft.VisualStudio.Shell;
using BradaVia.P4Vs;
#endregion
namespace BradaVia.P4Vs.Common {
    internal class OleCommandHandlerGenerator {
        /// <summary>
        /// Holds, for one command ID, the method that runs the command and the method that updates
        /// its status; either one may stay null.
        /// </summary>
        private class Handler {
            public CommandID CommandID;
            public MethodInfo Exec;
            public MethodInfo Query;
        }

        /// <summary>
        /// Throws ArgumentNullException for a null service or target. Each marked method must have
        /// the EventHandler shape (object, EventArgs), or Delegate.CreateDelegate throws, and any
        /// commands added before that point stay registered.
        /// </summary>
        public static void GenerateCommands ( IMenuCommandService mserv, object target ) {
            if (mserv == null) { throw new ArgumentNullException ( "mserv" ); }
            if (target == null) { throw new ArgumentNullException ( "target" ); }
            var t = target.GetType ();
            var handlers = new Dictionary<CommandID, Handler> ();
            // Public and non-public instance methods are both scanned, so private callbacks
            // qualify; static methods are not considered.
            foreach (var method in t.GetMethods ( BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance )) {
                object[] attrs = method.GetCustomAttributes ( typeof ( OleCommandHandlerAttribute ), true );
                foreach (OleCommandHandlerAttribute attr in attrs) {
                    if (attrs.Length > 0) {
                        Handler handler;
                        // Attributes naming the same command ID merge into one entry, because
                        // CommandID compares by GUID and number. A second method of the same kind
                        // for one ID replaces the first.
                        if (handlers.ContainsKey ( attr.CommandID )) {
                            handler = handlers[ attr.CommandID ];
                        } else {
                            handler = new Handler ();
                            handlers.Add ( attr.CommandID, handler );
                        }

                        // Any kind other than Exec is treated as the status query.
                        if (attr.Kind == HandlerKind.Exec) {
                            handler.Exec = method;
                        } else {
                            handler.Query = method;
                        }
                    }
                }
            }

            // A command with only a query method gets a null invoke handler, and one with only an
            // exec method gets no status updates.
            foreach (var pair in handlers) {
                EventHandler handlerExec = null;
                EventHandler handlerQuery = null;
                if (pair.Value.Exec != null) {
                    // Binding to target makes the callback run as an instance method of that
                    // object.
                    handlerExec = ( EventHandler ) Delegate.CreateDelegate ( typeof ( EventHandler ), target, pair.Value.Exec );
                }
                if (pair.Value.Query != null) {
                    handlerQuery = ( EventHandler ) Delegate.CreateDelegate ( typeof ( EventHandler ), target, pair.Value.Query );
                }

                var command = new OleMenuCommand ( handlerExec, null, handlerQuery, pair.Key );
                mserv.AddCommand ( command );
            }
        }
    }
}
