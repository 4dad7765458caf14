/*
 * Provides the configuration form for the release notes action. CreateChildControls builds a file
 * path box, four option checkboxes and a custom CSS box. BindToForm and CreateFromForm copy values
 * between those controls and an action instance, joining the target directory and file name into a
 * single path field and splitting them apart again. A small client script keeps the description
 * option tied to the issue summary option.
 */
using System.IO;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    /// <summary>
    /// Used to configure the Generate Release Notes File action.
    /// </summary>
    public sealed class GenerateReleaseNotesActionEditor : ActionEditorBase
    {
        private FileBrowserTextBox txtFileName;
        private ValidatingTextBox txtCustomCss;
        private CheckBox chkIncludeReleaseNotes;
        private CheckBox chkIncludeIssueSummary;
        private CheckBox chkIncludeIssueDescriptions;
        private CheckBox chkClosedIssuesOnly;

        public override string ServerLabel => "On server:";

        protected override void CreateChildControls()
        {
            // One text box holds both directory and file name; CreateFromForm later splits it with
            // Path.GetFileName and Path.GetDirectoryName.
            this.txtFileName = new FileBrowserTextBox { Required = true, IncludeFiles = true };

            this.txtCustomCss = new ValidatingTextBox
            {
                TextMode = TextBoxMode.MultiLine,
                Rows = 3,
            };

            // New actions start with release notes, the issue summary and descriptions checked,
            // and closed-only unchecked.
            this.chkIncludeReleaseNotes = new CheckBox
            {
                Text = "Include Release Notes attached to this Release",
                Checked = true
            };
            this.chkIncludeIssueSummary = new CheckBox
            {
                Text = "Include issues from this Application's Issue Tracker",
                Checked = true
            };
            this.chkIncludeIssueDescriptions = new CheckBox
            {
                Text = "Also include each issue's full/description text",
                Checked = true
            };
            this.chkClosedIssuesOnly = new CheckBox
            {
                Text = "Only include closed issues"
            };

            // The script runs on document ready. Unchecking the summary box clears and disables
            // the description box and greys its label, and checking it re-enables the box. The
            // trailing .change() runs the handler once so the initial state is applied.
            this.Controls.Add(
                new SlimFormField("To file:", this.txtFileName),
                new SlimFormField("Additional options:",
                    new SimpleHtml.Div(this.chkClosedIssuesOnly),
                    new SimpleHtml.Div(this.chkIncludeReleaseNotes),
                    new SimpleHtml.Div(this.chkIncludeIssueSummary),
                    new SimpleHtml.Div(this.chkIncludeIssueDescriptions),
                    new RenderJQueryDocReadyDelegator(
                        w => w.Write(
                            "$('#" + this.chkIncludeIssueSummary.ClientID + "').change(function(){" +
                            "if ($(this).is(':checked')) { " +
                            "$('#" + this.chkIncludeIssueDescriptions.ClientID + "').prop('disabled', '').next('label').css('color', 'inherit'); " +
                            "}else { " +
                            "$('#" + this.chkIncludeIssueDescriptions.ClientID + "').prop('checked', false).prop('disabled', 'disabled').next('label').css('color', '#999'); " +
                            "}}).change();"
                         )
                    )
                ),
                new SlimFormField("Custom CSS:", this.txtCustomCss)
            );
        }

        /// <summary>
        /// EnsureChildControls must run first; otherwise the control fields are still null when
        /// assigned.
        /// </summary>
        public override void BindToForm(ActionBase extension)
        {
            this.EnsureChildControls();

            var action = (GenerateReleaseNotesAction)extension;

            // A null override directory becomes an empty string, so the box shows only the file
            // name.
            this.txtFileName.Text = Path.Combine(action.OverriddenTargetDirectory ?? string.Empty, action.FileName);
            this.txtCustomCss.Text = action.CustomCss;

            this.chkIncludeReleaseNotes.Checked = action.IncludeReleaseNotes;
            this.chkIncludeIssueSummary.Checked = action.IncludeIssueSummary;
            this.chkIncludeIssueDescriptions.Checked = action.IncludeIssueDescriptions;
            this.chkClosedIssuesOnly.Checked = action.ClosedIssuesOnly;
        }
        /// <summary>
        /// Splits the path box, so "C:\out\notes.html" yields FileName "notes.html" and
        /// OverriddenTargetDirectory "C:\out". A bare "notes.html" gives an empty directory.
        /// </summary>
        public override ActionBase CreateFromForm()
        {
            this.EnsureChildControls();

            return new GenerateReleaseNotesAction
            {
                FileName = Path.GetFileName(this.txtFileName.Text),
                CustomCss = this.txtCustomCss.Text,
                OverriddenTargetDirectory = Path.GetDirectoryName(this.txtFileName.Text),
                IncludeReleaseNotes = this.chkIncludeReleaseNotes.Checked,
                IncludeIssueSummary = this.chkIncludeIssueSummary.Checked,
                IncludeIssueDescriptions = this.chkIncludeIssueDescriptions.Checked,
                ClosedIssuesOnly = this.chkClosedIssuesOnly.Checked
            };
        }
    }
}
