// Plain stand-in of a source control system (an outside server): a folder of this machine is the repository, a path in
// it is a directory under RootPath; labels are copies kept under RootPath + ".labels", branches and tags are copies in
// the repository. Files go to the target through the provider's agent.
using System.ComponentModel;
using System.IO;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Providers.SourceControl
{
    [DisplayName("Folder")]
    public partial class FolderSourceControlProvider : SourceControlProviderBase
    {
        [Persistent]
        public string RootPath { get; set; }

        public override void GetLatest(string sourcePath, string targetPath) => this.CopyToAgent(this.Local(sourcePath), targetPath);

        protected string Local(string path) => Path.Combine(this.RootPath, (path ?? string.Empty).TrimStart('/', '\\'));

        /// <summary>Writes each file under the local directory to the same relative path under the agent's directory.</summary>
        protected void CopyToAgent(string directory, string targetPath)
        {
            var fileOps = this.Agent.GetServiceAsync<IFileOperationsExecuter>().GetAwaiter().GetResult();
            var files = Files(directory);
            foreach (var file in files)
            {
                var target = fileOps.CombinePath(targetPath, file.Substring(directory.Length + 1).Replace(Path.DirectorySeparatorChar, fileOps.DirectorySeparator));
                fileOps.CreateDirectoryAsync(target.Substring(0, target.LastIndexOf(fileOps.DirectorySeparator))).GetAwaiter().GetResult();
                using var stream = fileOps.OpenFileAsync(target, FileMode.Create, FileAccess.Write).GetAwaiter().GetResult();
                using var source = File.OpenRead(file);
                source.CopyTo(stream);
            }
            this.Log(MessageLevel.Debug, $"{files.Length} files written to {targetPath}.");
        }

        protected static string[] Files(string directory) => Directory.Exists(directory)
            ? Directory.GetFiles(directory.TrimEnd(Path.DirectorySeparatorChar), "*", SearchOption.AllDirectories)
            : throw new DirectoryNotFoundException("Not found in the repository: " + directory);
    }

    [DisplayName("Labeled folder")]
    public partial class LabeledFolderSourceControlProvider : FolderSourceControlProvider, ILabelingProvider, IBranchingProvider
    {
        public void ApplyLabel(string label, string sourcePath) => Copy(this.Local(sourcePath), this.Labeled(label, sourcePath));

        public void GetLabeled(string label, string sourcePath, string targetPath) => this.CopyToAgent(this.Labeled(label, sourcePath), targetPath);

        public void Branch(string sourcePath, string targetPath, string comment)
        {
            Copy(this.Local(sourcePath), this.Local(targetPath));
            this.Log(MessageLevel.Information, $"Copied {sourcePath} to {targetPath}: {comment}");
        }

        private string Labeled(string label, string path) => Path.Combine(this.RootPath.TrimEnd('/', '\\') + ".labels", label, (path ?? string.Empty).TrimStart('/', '\\'));

        /// <summary>A new copy of the directory; an existing target (a label or branch already made) fails.</summary>
        private static void Copy(string directory, string target)
        {
            if (Directory.Exists(target))
                throw new IOException("Already exists: " + target);
            foreach (var file in Files(directory))
            {
                var to = Path.Combine(target, file.Substring(directory.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
        }
    }
}
