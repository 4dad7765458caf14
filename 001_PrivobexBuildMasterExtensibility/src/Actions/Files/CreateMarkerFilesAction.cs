/*
 * Writes a zero-byte marker file into each empty directory under the action's source directory so
 * that zip files keep those directories. Execute sends the "mark" command. ProcessRemoteCommand
 * accepts only that name and starts MarkDirectory at the source directory. MarkDirectory checks
 * one directory and, when RecurseSubdirectories is set, walks its subdirectories depth first. The
 * marker is named after MarkerFileName, or DefaultMarkerFileName when MarkerFileName is null or
 * empty.
 */
using System;
using System.IO;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions.Files
{
    /// <summary>
    /// Makes sure that empty directories are included in zip files.
    /// </summary>
    [ActionProperties(
        "Mark Empty Directories for Zip", 
        "Creates a 0-byte marker file in specified directories so that zip files will include them.")]
    [CustomEditor(typeof(CreateMarkerFilesActionEditor))]
    [Tag("files")]
    [DeprecatedInBuildMasterVersion("4.2.0")]
    public class CreateMarkerFilesAction : RemoteActionBase
    {
        [Persistent]
        public string MarkerFileName { get; set; }
        [Persistent]
        public bool RecurseSubdirectories { get; set; }

        private const string DefaultMarkerFileName = "marker";

        protected internal override string ProcessRemoteCommand(string name, string[] args)
        {
            // Any name other than "mark" is rejected; "mark" is the only name Execute sends.
            if (!"mark".Equals(name))
                throw new ArgumentException("The only valid execution command for the CreateMarkerFilesAction is \"mark\".", "name");

            // The walk always starts at the context's source directory, and nothing is returned to
            // the caller.
            DirectoryInfo root = new DirectoryInfo(this.Context.SourceDirectory);
            MarkDirectory(root);

            return null;
        }
        private void MarkDirectory(DirectoryInfo dir)
        {
            // The subdirectory list is taken once, before any marker is written, and reused for
            // the recursion below. A directory counts as empty only when it has no files and no
            // subdirectories. So a folder whose only child is an empty folder is not marked
            // itself, but its child is marked when recursion is on.
            var subdirs = dir.GetDirectories();
            if (dir.GetFiles().Length == 0 && subdirs.Length == 0)
            {
                this.LogDebug("Marking directory: " + dir.FullName);
                File.WriteAllBytes(Path.Combine(dir.FullName, string.IsNullOrEmpty(this.MarkerFileName) ? DefaultMarkerFileName : this.MarkerFileName), new byte[0]);
            }

            // Without recursion only the source directory itself can receive a marker.
            if (!this.RecurseSubdirectories)
                return;

            foreach (var subdir in subdirs)
            {
                this.MarkDirectory(subdir);
            }
        }

        protected override void Execute()
        {
            this.ExecuteRemoteCommand("mark");
        }

        /// <summary>
        /// Example: MarkerFileName "keep", no overridden directory and recursion on gives "Create
        /// marker file named 'keep' in '' and all subdirectories".
        /// </summary>
        public override string ToString()
        {
            return string.Format("Create marker file{0} in '{1}'{2}",
                string.IsNullOrEmpty(this.MarkerFileName) ? string.Empty : string.Format(" named '{0}'", this.MarkerFileName),
                this.OverriddenSourceDirectory ?? "",
                this.RecurseSubdirectories ? " and all subdirectories" : string.Empty);
        }
    }
}
