// Plain stand-in of the host's agent library (Privobex.Agents): the file operations legacy actions call in their older,
// synchronous form, and the legacy layout of an execution's directories.
using System.IO;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.IO;

namespace Privobex.Agents
{
    public static partial class FileOperationsExecuter
    {
        public static void CreateDirectory(IFileOperationsExecuter fileOps, string path) => fileOps.CreateDirectoryAsync(path).GetAwaiter().GetResult();
        public static void ClearDirectory(IFileOperationsExecuter fileOps, string path) => fileOps.ClearDirectoryAsync(path).GetAwaiter().GetResult();
        public static void CreateZipFile(IFileOperationsExecuter fileOps, string sourceDirectory, string zipFileName) => fileOps.CreateZipFileAsync(sourceDirectory, zipFileName).GetAwaiter().GetResult();
        public static void DeleteFile(IFileOperationsExecuter fileOps, string path) => fileOps.DeleteFilesAsync(new[] { path }).GetAwaiter().GetResult();
        public static void DeleteFiles(IFileOperationsExecuter fileOps, string[] paths) => fileOps.DeleteFilesAsync(paths).GetAwaiter().GetResult();
        public static void DeleteDirectories(IFileOperationsExecuter fileOps, string[] paths) => fileOps.DeleteDirectoriesAsync(paths).GetAwaiter().GetResult();
        public static void ExtractZipFile(IFileOperationsExecuter writeOps, string sourceArchivePath, string destinationDirectory, FileCreationOptions options) =>
            writeOps.ExtractZipFileAsync(sourceArchivePath, destinationDirectory, options).GetAwaiter().GetResult();

        /// <summary>The execution's directory in the legacy layout: _E{execution id} under the base working directory.</summary>
        public static string GetLegacyExecutionBaseDirectory(this IFileOperationsExecuter fileOps, IAgentBasedActionExecutionContext context) =>
            fileOps.CombinePath(context.BaseWorkingDirectory, "_E" + context.ExecutionId);

        /// <summary>The path as the legacy actions took it: relative to the source directory unless it is rooted.</summary>
        public static string GetLegacyWorkingDirectory(this IFileOperationsExecuter fileOps, IAgentBasedActionExecutionContext context, string path) =>
            Path.IsPathRooted(path) ? path : fileOps.CombinePath(context.SourceDirectory, path);
    }
}
