// Plain stand-in of the host's log (Privobex.Diagnostics): not the real server. Messages at or above MinimumLevel go to standard error.
namespace Privobex.Diagnostics
{
    public static partial class Logger
    {
        public static MessageLevel MinimumLevel { get; set; } = MessageLevel.Warning;

        public static void Log(MessageLevel level, string message, string category, string details)
        {
            if (level >= MinimumLevel)
                Console.Error.WriteLine($"[{level}] {(category == null ? null : category + ": ")}{message}{(string.IsNullOrEmpty(details) ? null : Environment.NewLine + details)}");
        }

        public static void Debug(string message) => Log(MessageLevel.Debug, message, null, null);
        public static void Debug(string format, params object[] args) => Debug(string.Format(format, args));
        public static void Information(string message) => Log(MessageLevel.Information, message, null, null);
        public static void Information(string format, params object[] args) => Information(string.Format(format, args));
        public static void Warning(string message) => Log(MessageLevel.Warning, message, null, null);
        public static void Warning(string format, params object[] args) => Warning(string.Format(format, args));
        public static void Error(string message) => Log(MessageLevel.Error, message, null, null);
        public static void Error(string format, params object[] args) => Error(string.Format(format, args));
    }
}
