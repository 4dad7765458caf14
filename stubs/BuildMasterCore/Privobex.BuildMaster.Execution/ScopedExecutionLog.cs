// Plain stand-in of the host's execution log: a scope of an execution's log, written as lines to a text writer,
// each child scope under its name and indented.
using System.IO;

namespace Privobex.BuildMaster.Execution
{
    public partial class ScopedExecutionLog : IDisposable
    {
        private readonly TextWriter writer;
        private readonly string indent;

        public ScopedExecutionLog(TextWriter writer, string indent = "")
        {
            this.writer = writer;
            this.indent = indent;
        }

        public ScopedExecutionLog CreateChildScope(string name)
        {
            this.writer.WriteLine(this.indent + name + ":");
            return new ScopedExecutionLog(this.writer, this.indent + "  ");
        }

        public void LogDebug(string message) => this.Write("DEBUG", message);
        public void LogInformation(string message) => this.Write("INFO", message);
        public void LogWarning(string message) => this.Write("WARN", message);
        public void LogError(string message) => this.Write("ERROR", message);
        public void Dispose() { }

        private void Write(string level, string message) => this.writer.WriteLine($"{this.indent}{level}: {message}");
    }
}
