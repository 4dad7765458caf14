/*
 * Carries a failed command's exception back to the client in binary-serializable form, with its
 * message and stack trace also copied into separate properties. The constructor reads from the
 * exception, so a null argument throws NullReferenceException.
 */
using System;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    [Serializable]
    internal sealed class TcpAgentExceptionEnvelope
    {
        public Exception Exception
        {
            get; private set;
        }
        public string Message
        {
            get; private set;
        }
        public string StackTrace
        {
            get; private set;
        }
        public TcpAgentExceptionEnvelope(Exception exception)
        {
            this.Exception = exception;
            this.Message = exception.Message;
            this.StackTrace = exception.StackTrace;
        }
    }
}
