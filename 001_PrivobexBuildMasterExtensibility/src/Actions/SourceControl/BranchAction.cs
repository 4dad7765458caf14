/*
 * Defines the "Tag" build action and its editor; the action copies a source control path to a tag
 * path through an IBranchingProvider. The editor maps three text boxes to the persisted
 * SourcePath, TargetPath and Comment. At run time the action casts its provider and, if the
 * provider cannot branch, logs an error and returns. Otherwise it calls Branch with the three
 * values, logging before and after.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.SourceControl
{
    [DisplayName("Tag")]
    [Description("Copies a path in Source Control to a tag.")]
    [CustomEditor(typeof(BranchActionEditor))]
    [RequiresInterface(typeof(IBranchingProvider))]
    [Tag("source-control")]
    public sealed class BranchAction : ProviderBasedAction<SourceControlProviderBase>
    {
        [Persistent]
        public string SourcePath { get; set; }
        [Persistent]
        public string TargetPath { get; set; }
        /// <summary>
        /// The commit comment, passed as Branch's third argument. The editor does not require it,
        /// so it may be empty.
        /// </summary>
        [Persistent]
        public string Comment { get; set; }

        /// <summary>
        /// The summary shows only the source and target paths, not the comment.
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Tag ", new Hilite(this.SourcePath)),
                new RichDescription("to ", new Hilite(this.TargetPath))
            );
        }

        protected override void ExecuteProviderBasedAction()
        {
            var branchingProvider = this.Provider as IBranchingProvider;
            // No exception is raised here: the error log is the only sign that nothing was tagged,
            // and the method returns normally.
            if (branchingProvider == null)
            {
                this.LogError(
                    $"The {this.Provider.GetType().GetCustomAttribute<DisplayNameAttribute>().DisplayName} provider does not support tagging. Consider using the \"Apply Label\" action instead. For more information, consult the documentation on Source Control Integration."
                );
                return;
            }

            this.LogInformation($"Tagging from source path \"{this.SourcePath}\" to target path \"{this.TargetPath}\" with comment \"{this.Comment}\"...");
            // Order matters: source path, then target path, then comment.
            branchingProvider.Branch(this.SourcePath, this.TargetPath, this.Comment);
            this.LogInformation("Source control tag created.");
        }
    }

    internal sealed class BranchActionEditor : ActionEditorBase
    {
        private ScmBrowserTextBox txtSourcePath;
        private ScmBrowserTextBox txtTargetPath;
        private ValidatingTextBox txtComment;

        public override void BindToForm(ActionBase extension)
        {
            var action = (BranchAction)extension;
            this.txtComment.Text = action.Comment;
            this.txtSourcePath.Text = action.SourcePath;
            this.txtTargetPath.Text = action.TargetPath;
        }
        public override ActionBase CreateFromForm()
        {
            return new BranchAction
            {
                Comment = this.txtComment.Text,
                SourcePath = this.txtSourcePath.Text,
                TargetPath = this.txtTargetPath.Text
            };
        }

        protected override void CreateChildControls()
        {
            // Both paths are required, but the comment is not. Neither browser sets
            // BindToControlId, unlike the path box in the Apply Label editor.
            this.txtSourcePath = new ScmBrowserTextBox { Required = true };
            this.txtTargetPath = new ScmBrowserTextBox { Required = true };
            this.txtComment = new ValidatingTextBox();

            this.Controls.Add(
                new SlimFormField("Source SCM path:", this.txtSourcePath),
                new SlimFormField("Tag path:", this.txtTargetPath),
                new SlimFormField("Commit comment:", this.txtComment)
            );
        }
    }
}
