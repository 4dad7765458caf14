using Privobex.Agents;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions.Files
{
    /// <summary>
    /// Writes a text file into the source directory (the Simple Website recipe's version.info
    /// marker, so a deployed build can be identified).
    /// </summary>
    [ActionProperties(
        "Create File",
        "Creates a text file in the source directory.")]
    [Tag("files")]
    public sealed class CreateFileAction : AgentBasedActionBase
    {
        [Persistent]
        public string Path { get; set; }
        [Persistent]
        public string Text { get; set; }

        protected override void Execute()
        {
            var fileOps = this.Context.Agent.GetService<IFileOperationsExecuter>();
            var fullPath = fileOps.CombinePath(this.Context.SourceDirectory, this.Path);
            this.LogInformation("Creating " + fullPath + "...");
            FileOperationsExecuter.WriteAllText(fileOps, fullPath, this.Text);
        }

        public override string ToString() => "Create file " + this.Path;
    }
}
