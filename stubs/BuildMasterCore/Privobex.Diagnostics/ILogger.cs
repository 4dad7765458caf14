// Plain stand-in of the host's diagnostics library (Privobex.Diagnostics): a logger is a sink handed to helpers (an
// operation is one), and Logger.Null drops what it is given.
namespace Privobex.Diagnostics
{
    public partial interface ILogger : ILogSink
    {
    }

    public static partial class Logger
    {
        public static ILogger Null { get; } = new NullLogger();

        private sealed class NullLogger : ILogger
        {
            public void Log(IMessage message)
            {
            }
        }
    }
}

namespace Privobex.Extensibility.Operations
{
    /// <summary>An operation is the logger of the helpers it calls.</summary>
    public abstract partial class ExecuteOperation : Privobex.Diagnostics.ILogger
    {
    }
}
