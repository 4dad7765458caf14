/*
 * Packages an exception with its message and stack trace, captured at construction, so
 * TcpAgentHost can serialize it as an Exception response; a null exception throws in the
 * constructor.
 */
using System;
using System.Web.Services.Protocols;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    [Serializable]
    internal sealed class TcpAgentExceptionEnvelope
    {
        public TcpAgentExceptionEnvelope(Exception exception)
        {
            this.Exception = exception;
            this.Message = exception.Message;
            this.StackTrace = exception.StackTrace;
        }
        public Exception Exception { get; private set; }
        public string Message { get; private set; }
        public string StackTrace { get; private set; }
    }
}
