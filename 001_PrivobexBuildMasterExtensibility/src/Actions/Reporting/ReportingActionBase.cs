using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions.Reporting
{
    /// <summary>
    /// The format of the pages of a report.
    /// </summary>
    public enum ReportFormats
    {
        Html
    }

    /// <summary>
    /// Base of the actions that attach a report to the current execution under OutputName; the
    /// report is made where the source directory lives, through a remote command.
    /// </summary>
    public abstract class ReportingActionBase : RemoteActionBase
    {
        [Persistent]
        public string OutputName { get; set; }
        [Persistent]
        public string ExePath { get; set; }
        [Persistent]
        public string Arguments { get; set; }

        /// <summary>
        /// Attaches a single page.
        /// </summary>
        protected void SubmitReport(string report)
        {
            DB.BuildOutputs_AddOutput(this.Context.ExecutionId, this.OutputName, Encoding.UTF8.GetBytes(report), BuildReportOutputTypes.Html);
            this.LogInformation("Report \"{0}\" attached.", this.OutputName);
        }

        /// <summary>
        /// Attaches a zip of pages in the given format, as ZipAndEncodeDirectory packs them.
        /// </summary>
        protected void SubmitReport(byte[] zippedPages, ReportFormats format)
        {
            DB.BuildOutputs_AddOutput(this.Context.ExecutionId, this.OutputName, zippedPages, BuildReportOutputTypes.ZippedHtml);
            this.LogInformation("Report \"{0}\" attached.", this.OutputName);
        }

        /// <summary>
        /// Zips the files of the directory (the default page first, so that it opens the report)
        /// and returns the zip as Base64 text.
        /// </summary>
        protected static string ZipAndEncodeDirectory(string directory, string defaultPage)
        {
            var root = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var first = Path.GetFullPath(Path.Combine(root, defaultPage));
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
                {
                    foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f != first))
                        zip.CreateEntryFromFile(file, file.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'));
                }

                return Convert.ToBase64String(buffer.ToArray());
            }
        }

        /// <summary>
        /// Runs the program on the agent and waits for it; its output lines go to
        /// LogProcessOutputData and LogProcessErrorData. Returns its exit code.
        /// </summary>
        protected int ExecuteCommandLine(string exePath, string arguments, string workingDirectory)
        {
            this.LogDebug("Executing \"{0}\" {1} in {2}...", exePath, arguments, workingDirectory);
            using (var process = this.Context.Agent.GetService<IRemoteProcessExecuter<ITextDataProcess>>().CreateProcess(
                new AgentProcessStartInfo { FileName = exePath, Arguments = arguments, WorkingDirectory = workingDirectory }))
            {
                process.OutputDataReceived += (s, e) => this.LogProcessOutputData(e.Data);
                process.ErrorDataReceived += (s, e) => this.LogProcessErrorData(e.Data);
                process.Start();
                process.WaitForExit(null);
                return process.ExitCode;
            }
        }

        protected virtual void LogProcessOutputData(string data) => this.LogInformation(data);
        protected virtual void LogProcessErrorData(string data) => this.LogError(data);
    }
}
