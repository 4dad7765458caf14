/*
 * Packages a directory's files into an HTML report attached to the current build. Execute
 * validates that a default page was configured, then calls ExecuteRemoteCommand with "report" and
 * submits the Base64 result, decoded, as the report. ProcessRemoteCommand checks that the default
 * page exists in the context's source directory and returns that directory zipped and
 * Base64-encoded, or null if the page is missing.
 */
using System;
using System.ComponentModel;
using System.IO;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Actions.Reporting
{
    /// <summary>
    /// Publishes a report from a specified or inherited source directory.
    /// </summary>
    [DisplayName("Attach Report from Directory")]
    [Description("Packages all of the files in a directory into a report associated with the current build.")]
    [CustomEditor(typeof(ReportFromDirectoryActionEditor))]
    [Tag("reports")]
    public sealed class ReportFromDirectoryAction : ReportingActionBase
    {
        /// <summary>
        /// Gets or sets the default page.
        /// </summary>
        /// <value>The default page.</value>
        [Persistent]
        public string DefaultPage { get; set; }

        /// <summary>
        /// Returns a friendly description of this Action.
        /// </summary>
        /// <returns>A structured description for use in the build system.</returns>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Attach ",
                    new Hilite(this.OutputName),
                    " Report"
                ),
                new RichDescription(
                    "from ",
                    new DirectoryHilite(this.OverriddenSourceDirectory)
                )
            );
        }

        protected override void Execute()
        {
            this.LogInformation("Attaching \"{0}\" report to current build...", this.OutputName);

            if (string.IsNullOrEmpty(this.DefaultPage))
            {
                this.LogError("A default page must be specified for this action to generate a report.");
                return;
            }

            // A null or empty result submits nothing. Any other value must be valid Base64, or
            // Convert.FromBase64String throws FormatException.
            string b64data = this.ExecuteRemoteCommand("report");
            if (!string.IsNullOrEmpty(b64data))
            {
                this.SubmitReport(Convert.FromBase64String(b64data), ReportFormats.Html);
            }
        }

        /// <summary>
        /// Ignores name and args: every call zips the context's source directory the same way.
        /// </summary>
        protected internal override string ProcessRemoteCommand(string name, string[] args)
        {
            this.LogDebug("Attaching report from files in directory: {0}", this.Context.SourceDirectory);

            // The page is resolved against the source directory; for example, C:\out with
            // index.html checks C:\out\index.html. An absolute DefaultPage makes Path.Combine
            // return it unchanged.
            if (!File.Exists(Path.Combine(this.Context.SourceDirectory, this.DefaultPage)))
            {
                this.LogError(string.Format("Specified default page \"{0}\" does not exist.", this.DefaultPage));
                return null;
            }

            string b64data = ZipAndEncodeDirectory(this.Context.SourceDirectory, this.DefaultPage);
            if (string.IsNullOrEmpty(b64data))
            {
                // An empty result is only a warning; it is still returned, and Execute then skips
                // submission.
                this.LogWarning("The report action did not generate any data. Verify that the source directory contains the expected files to be attached to the report.");
            }

            return b64data;
        }
    }
}
