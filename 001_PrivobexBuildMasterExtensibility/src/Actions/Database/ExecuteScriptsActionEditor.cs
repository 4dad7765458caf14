/*
 * Web form editor for ExecuteScriptsAction. CreateChildControls builds a search-pattern box and a
 * warning checkbox. BindToForm copies a saved action's values into them after the base class binds
 * its own fields, and CreateFromForm2 builds a new action from the current control values.
 */
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    internal sealed class ExecuteScriptsActionEditor : DatabaseBaseActionEditorBase
    {
        private ValidatingTextBox txtSearchPattern;
        private CheckBox chkWarnIfNoScripts;

        public override string ServerLabel => "On server:";
        public override string SourceDirectoryLabel => "From directory:";
        public override bool DisplaySourceDirectory => true;

        public override void BindToForm(ActionBase action)
        {
            base.BindToForm(action);

            var executeScriptAction = (ExecuteScriptsAction)action;
            // A null SearchPattern shows as an empty box rather than as the "*.sql" default set in
            // CreateChildControls.
            this.txtSearchPattern.Text = executeScriptAction.SearchPattern ?? string.Empty;
            this.chkWarnIfNoScripts.Checked = executeScriptAction.WarnIfNoScripts;
        }

        protected override DatabaseBaseAction CreateFromForm2()
        {
            return new ExecuteScriptsAction
            {
                SearchPattern = this.txtSearchPattern.Text,
                WarnIfNoScripts = this.chkWarnIfNoScripts.Checked
            };
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // These defaults, "*.sql" and a checked warning box, are what the form shows until
            // BindToForm overwrites them with a saved action's values.
            this.txtSearchPattern = new ValidatingTextBox()
            {
                Text = "*.sql"
            };
            this.chkWarnIfNoScripts = new CheckBox()
            {
                Text = "Warn if no scripts are found to execute",
                Checked = true
            };

            this.Controls.Add(
                new SlimFormField("Search pattern:", this.txtSearchPattern),
                new SlimFormField("Additional options:", this.chkWarnIfNoScripts)
            );
        }
    }
}
