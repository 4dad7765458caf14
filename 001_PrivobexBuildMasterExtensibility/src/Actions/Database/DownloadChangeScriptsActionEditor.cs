/*
 * Edits the options of a change-script download action: whether scripts for all releases are
 * included, whether each downloaded script is logged, and the text encoding. Unlike the database
 * editors, it does not derive from the connection base and shows a target directory field instead.
 * Values move between the action and three child controls that are created on demand.
 */
using System.Text;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    internal sealed class DownloadChangeScriptsActionEditor : ActionEditorBase
    {
        private DropDownList encodingList;
        private CheckBox chkAllReleases;
        private CheckBox chkLogVerbose;

        /// <summary>
        /// The fixed encodings offered after the system default. Each is listed by its display name
        /// and stored by its WebName.
        /// </summary>
        private static readonly Encoding[] ValidEncodings = new[] { Encoding.UTF8, Encoding.Unicode, Encoding.BigEndianUnicode };

        public override string ServerLabel => "To server:";
        public override string TargetDirectoryLabel => "To directory:";
        public override bool DisplayTargetDirectory => true;

        public override void BindToForm(ActionBase action)
        {
            // Child controls are only created in CreateChildControls, so they are forced into
            // existence here before their values are written.
            this.EnsureChildControls();

            var downloadAction = (DownloadChangeScriptsAction)action;
            this.chkLogVerbose.Checked = downloadAction.LogVerbose;
            this.chkAllReleases.Checked = downloadAction.AllReleases;
            // An unset encoding is shown as UTF-8, which matches the preselection made when the
            // list is built.
            if (string.IsNullOrEmpty(downloadAction.TextEncoding))
            {
                this.encodingList.SelectedValue = Encoding.UTF8.WebName;
            }
            else
            {
                this.encodingList.SelectedValue = downloadAction.TextEncoding;
            }
        }

        public override ActionBase CreateFromForm()
        {
            // Ensures the controls exist before their values are read, for the same reason as in
            // BindToForm.
            this.EnsureChildControls();

            return new DownloadChangeScriptsAction
            {
                AllReleases = this.chkAllReleases.Checked,
                TextEncoding = this.encodingList.SelectedValue,
                LogVerbose = this.chkLogVerbose.Checked
            };
        }

        protected override void CreateChildControls()
        {
            this.encodingList = new DropDownList();
            this.chkAllReleases = new CheckBox { Text = "Include change scripts for all releases" };
            this.chkLogVerbose = new CheckBox { Text = "Log every change script downloaded" };

            this.encodingList.Items.Add(new ListItem(Encoding.Default.EncodingName, Encoding.Default.WebName));
            foreach (var item in ValidEncodings)
                this.encodingList.Items.Add(new ListItem(item.EncodingName, item.WebName));
            // New actions start with UTF-8 selected, not the system default at the top of the
            // list.
            this.encodingList.SelectedValue = Encoding.UTF8.WebName;

            this.Controls.Add(
                new SlimFormField(
                    "Additional options:",
                    new Div(this.chkAllReleases),
                    new Div(this.chkLogVerbose),
                    new Div(new Div("Text Encoding:"), new Div(this.encodingList))
                )
            );
        }
    }
}
