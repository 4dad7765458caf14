/*
 * Exception built from a failed agent CommandResult that reports the remote type, message and
 * stack trace in place of its own.
 */
using System;
using Privobex.BuildMaster.Web;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    public class SoapAgentException : ProxiedException
    {
        private readonly CommandResult commandResult;

        public SoapAgentException(CommandResult commandResult)
        {
            this.commandResult = commandResult;
        }

        public override string OriginalExceptionType
        {
            get { return this.commandResult.ExceptionType; }
        }
        public override string Message
        {
            get { return this.commandResult.ExceptionMessage; }
        }
        public override string StackTrace
        {
            get { return this.commandResult.ExceptionStackTrace; }
        }

        public override string ToString()
        {
            // Example: the type "System.IO.IOException" and the message "Disk full" give
            // "System.IO.IOException: Disk full", then a newline and the remote stack trace.
            return string.Format("{0}: {1}{2}{3}", this.commandResult.ExceptionType, this.Message, Environment.NewLine, this.StackTrace);
        }
    }
}
