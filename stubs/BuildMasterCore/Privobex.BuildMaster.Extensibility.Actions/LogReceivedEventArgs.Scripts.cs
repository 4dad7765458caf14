// Plain stand-in of the host's SDK: the form in which script types give a log line (text first).
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Extensibility.Actions
{
    public sealed partial class LogReceivedEventArgs
    {
        public LogReceivedEventArgs(string message, MessageLevel level) : this(level, message)
        {
        }
    }
}
