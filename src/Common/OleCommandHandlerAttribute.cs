/*
 * Marks a method, possibly several times over, as the handler for one shell command, recording the
 * command as a CommandID and whether the method executes the command or answers a query about it.
 * The int and VSStd97CmdID constructors put the ID in the standard 97 command set. The string
 * constructors parse a GUID and cast the uint ID to int. Constructors that take no kind default to
 * Exec.
 */
using System;
using System.ComponentModel.Design;
using Microsoft.VisualStudio;

namespace BradaVia.P4Vs.Common
{
    /// <summary>
    ///    Use to attach OleCommandHandler instances on shell commands
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    class OleCommandHandlerAttribute : Attribute
    {
        private readonly CommandID commandId;
        private readonly HandlerKind kind;

        public OleCommandHandlerAttribute(int standardCmdId, HandlerKind kind)
        {
            this.commandId = new CommandID(VSConstants.GUID_VSStandardCommandSet97, standardCmdId);
            this.kind = kind;
        }

        public OleCommandHandlerAttribute(VSConstants.VSStd97CmdID standardCmdId, HandlerKind kind)
            : this((int)standardCmdId, kind) { }

        public OleCommandHandlerAttribute(int standardCmdId)
            : this(standardCmdId, HandlerKind.Exec) { }

        public OleCommandHandlerAttribute(VSConstants.VSStd97CmdID standardCmdId)
            : this((int)standardCmdId, HandlerKind.Exec) { }

        public OleCommandHandlerAttribute(string guidstring, uint cmd, HandlerKind kind)
        {
            // A malformed guidstring makes new Guid throw, so the error shows up when the
            // attribute is instantiated.
            this.commandId = new CommandID(new Guid(guidstring), (int)cmd);
            this.kind = kind;
        }

        public OleCommandHandlerAttribute(string guidstring, uint cmd)
            : this(guidstring, cmd, HandlerKind.Exec) { }

        public CommandID CommandID
        {
            get { return commandId; }
        }

        public HandlerKind Kind
        {
            get { return kind; }
        }
    }

    enum HandlerKind
    {
        Exec,
        Query
    }
}
