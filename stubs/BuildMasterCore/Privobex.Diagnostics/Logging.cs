// Plain stand-in of the host's diagnostics library (Privobex.Diagnostics): not the real server.
namespace Privobex.Diagnostics
{
    public enum MessageLevel { Debug = 0, Information = 10, Warning = 20, Error = 30 }

    /// <summary>One log message.</summary>
    public partial interface IMessage
    {
        MessageLevel Level { get; }
        string Message { get; }
    }

    /// <summary>Where a component's log messages go.</summary>
    public partial interface ILogSink
    {
        void Log(IMessage message);
    }

    public sealed partial class SimpleLogMessage : IMessage
    {
        public SimpleLogMessage(MessageLevel level, string message)
        {
            this.Level = level;
            this.Message = message;
        }

        public MessageLevel Level { get; }
        public string Message { get; }
    }

    /// <summary>The log helpers of a sink.</summary>
    public static partial class LogSink
    {
        public static void Log(this ILogSink sink, MessageLevel level, string message) => sink.Log(new SimpleLogMessage(level, message));
        public static void LogDebug(this ILogSink sink, string message) => sink.Log(MessageLevel.Debug, message);
        public static void LogInformation(this ILogSink sink, string message) => sink.Log(MessageLevel.Information, message);
        public static void LogWarning(this ILogSink sink, string message) => sink.Log(MessageLevel.Warning, message);
        public static void LogError(this ILogSink sink, string message) => sink.Log(MessageLevel.Error, message);
    }
}
