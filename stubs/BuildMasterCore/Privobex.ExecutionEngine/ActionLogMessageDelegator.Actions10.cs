// Plain stand-in of the host's execution engine: a logger handed to helpers of an action, writing to the action's log.
using Privobex.Diagnostics;

namespace Privobex.ExecutionEngine
{
    public sealed partial class ActionLogMessageDelegator
    {
        private readonly Action<MessageLevel, string> log;
        public ActionLogMessageDelegator(Action<MessageLevel, string> log) => this.log = log;

        public void LogDebug(string format, params object[] args) => this.log(MessageLevel.Debug, Format(format, args));
        public void LogInformation(string format, params object[] args) => this.log(MessageLevel.Information, Format(format, args));
        public void LogWarning(string format, params object[] args) => this.log(MessageLevel.Warning, Format(format, args));
        public void LogError(string format, params object[] args) => this.log(MessageLevel.Error, Format(format, args));

        private static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(format, args);
    }
}
