/*
 * Provides the web form for CreateNewReleaseAction. CreateChildControls builds the controls,
 * BindToForm copies a saved action into them, and CreateFromForm reads them back into a new
 * action. Those two methods use the fields that CreateChildControls assigns, so it must run first.
 * A dropdown selects one of three target modes, specific ID, name or all dependents, and a
 * client-side script shows only the matching input. Before saving, the editor checks that the user
 * may create releases for the chosen application.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using IO = System.IO;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    internal sealed class CreateNewReleaseActionEditor : ActionEditorBase
    {
        /// <summary>
        /// Lists only the applications the current user may view.
        /// </summary>
        private Privobex.Web.Controls.SelectList ddlApplicationId;
        private ValidatingTextBox txtApplicationName;
        private TextBox txtVariables;
        private CheckBox chkFailIfCannotCreate;
        /// <summary>
        /// The item values "Id", "Name" and "All" are what BindToForm, CreateFromForm and the
        /// client script compare against.
        /// </summary>
        private DropDownList ddlApplicationSelection;
        private TextBox txtReleaseNumber;
        private ValidatingTextBox txtReleaseName;
        private ValidatingTextBox txtWorkflow;

        public CreateNewReleaseActionEditor()
        {
            this.ValidateBeforeSave += CreateNewBuildActionEditor_ValidateBeforeSave;
        }

        private void CreateNewBuildActionEditor_ValidateBeforeSave(object sender, ValidationEventArgs<ActionBase> e)
        {
            // In name or all-dependents mode the action has no ID, so the permission check falls
            // back to the editor's own ApplicationId.
            var id = ((CreateNewReleaseAction)e.Extension).ApplicationId ?? this.ApplicationId;

            // A denied Builds_CreateRelease check marks validation as an error with a message.
            if (!WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.Builds_CreateRelease, null, id, null, null))
            {
                e.ValidLevel = ValidationLevel.Error;
                e.Message = "You are not authorized to create releases for the selected application.";
            }
        }

        protected override void CreateChildControls()
        {
            this.ddlApplicationSelection = new DropDownList()
            {
                ID = "ddlApplicationSelection",
                ClientIDMode = System.Web.UI.ClientIDMode.Static,
                Items =
                {
                    new ListItem("Select a specific application...", "Id"),
                    new ListItem("Enter a variable that will resolve to an application name...", "Name"),
                    new ListItem("All dependent applications", "All")
                }
            };

            var appsVisibleToUser = new HashSet<int>();
            // In design mode the set stays empty, so the dropdown lists no applications.
            if (!this.DesignMode)
                appsVisibleToUser = DB.Applications_GetApplications(null, null).Select(a => a.Application_Id).Where(a => WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.Builds_View, null, a, null, null)).ToHashSet();

            // Item values are application IDs as strings, which CreateFromForm parses back.
            this.ddlApplicationId = new Privobex.Web.Controls.SelectList(
                DB.Applications_GetApplications(null, null).Where(a => appsVisibleToUser.Contains(a.Application_Id)).Select(a => new SelectListItem(a.Application_Name, a.Application_Id.ToString()))
            );

            // Static client IDs let the script below find the containers by fixed selectors.
            var divApp = new Privobex.Web.Controls.SimpleHtml.Div(this.ddlApplicationId) { ID = "id-container", ClientIDMode = System.Web.UI.ClientIDMode.Static };

            this.txtApplicationName = new ValidatingTextBox { };
            var divName = new Privobex.Web.Controls.SimpleHtml.Div(this.txtApplicationName) { ID = "name-container", ClientIDMode = System.Web.UI.ClientIDMode.Static };

            this.txtReleaseNumber = new TextBox();
            this.txtReleaseName = new ValidatingTextBox { DefaultText = "Use release number" };
            this.txtWorkflow = new ValidatingTextBox { Required = true };

            this.txtVariables = new TextBox
            {
                TextMode = TextBoxMode.MultiLine,
                Rows = 6,
            };

            // Checked by default for new actions. BindToForm replaces this with the saved value.
            this.chkFailIfCannotCreate = new CheckBox { Text = "Fail if release cannot be created", Checked = true };

            // The script hides both containers on each change and shows only the one for Id or
            // Name, so "All" leaves both hidden. The trailing .change() applies this once when the
            // page loads.
            this.Controls.Add(
                new SlimFormField("Of application:", new Privobex.Web.Controls.SimpleHtml.Div(this.ddlApplicationSelection), divApp, divName),
                new SlimFormField("Release number:", this.txtReleaseNumber),
                new SlimFormField("Release name:", this.txtReleaseName),
                new SlimFormField("Workflow:", this.txtWorkflow),
                new SlimFormField("Variables:", this.txtVariables)
                {
                    HelpText = "The selected application has one or more variables that are set at build time. Enter variable values as name/value pairs; for example: varname=value"
                },
                new SlimFormField("Additional options:", this.chkFailIfCannotCreate),
                new RenderJQueryDocReadyDelegator(w =>
                    w.Write(@"
$(`#ddlApplicationSelection`).change(function(){{
    var selectedVal = $(this).val();
    $(`#id-container,#name-container`).hide();
    if (selectedVal == 'Id') {{
        $(`#id-container`).show();
    }} 
    else if(selectedVal == 'Name') {{
        $(`#name-container`).show();
    }}
}})
.change();
")
                )
            );
        }

        public override void BindToForm(ActionBase _action)
        {
            var action = (CreateNewReleaseAction)_action;
            // The name is tested before the ID, the same precedence Execute uses, so the form
            // shows the mode the action will really run in.
            if (!string.IsNullOrEmpty(action.ApplicationName))
            {
                this.ddlApplicationSelection.SelectedValue = "Name";
                this.txtApplicationName.Text = action.ApplicationName;
            }
            else if (action.ApplicationId != null)
            {
                this.ddlApplicationSelection.SelectedValue = "Id";
                this.ddlApplicationId.SelectedValue = action.ApplicationId.ToString();
            }
            else
            {
                this.ddlApplicationSelection.SelectedValue = "All";
            }

            this.chkFailIfCannotCreate.Checked = action.FailIfCannotCreate;
            this.txtReleaseNumber.Text = action.ReleaseNumber;
            this.txtReleaseName.Text = action.ReleaseName;
            this.txtWorkflow.Text = action.Workflow;
            // Each variable is written as one key=value line, which is the format CreateFromForm
            // parses.
            if (action.Variables != null)
                this.txtVariables.Text = string.Join(Environment.NewLine, action.Variables.Select(v => v.Key + "=" + v.Value));
        }

        public override ActionBase CreateFromForm()
        {
            var action = new CreateNewReleaseAction();

            // Only the selected mode's field is stored. "All" leaves both ApplicationId and
            // ApplicationName unset, which turns on CreateInAllDependentApplications.
            if (this.ddlApplicationSelection.SelectedValue == "Id")
                action.ApplicationId = AH.ParseInt(this.ddlApplicationId.SelectedValue);
            else if (this.ddlApplicationSelection.SelectedValue == "Name")
                action.ApplicationName = this.txtApplicationName.Text;

            action.FailIfCannotCreate = this.chkFailIfCannotCreate.Checked;
            action.ReleaseNumber = this.txtReleaseNumber.Text;
            action.ReleaseName = this.txtReleaseName.Text;
            action.Workflow = this.txtWorkflow.Text;

            // When the box is blank, Variables stays null and Execute sets no variables.
            if (!string.IsNullOrWhiteSpace(this.txtVariables.Text))
            {
                // Each line is split at its first '=', and lines with no '=' or a blank name are
                // dropped. Each name is trimmed, then a leading '$' and '{' and a trailing '}' are
                // stripped. For example, "${Ver} = 1.2" gives name "Ver" and value "1.2", and "a="
                // gives "a" with an empty value. Keys compare case-insensitively, both when
                // grouping and in the final dictionary.
                action.Variables = this.txtVariables.Text
                    .Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => new { s, pair = s.Split(new[] { '=' }, 2) })
                    .Where(a => a.pair.Length == 2 && !string.IsNullOrWhiteSpace(a.pair[0]))
                    .Select(a => new { a, name = a.pair[0].Trim().TrimStart('$').TrimStart('{').TrimEnd('}') })
                    .Where(a => a.name != string.Empty)
                    .Select(a => new { pair = a.a.pair, name = a.name })
                    .GroupBy(p => p.name, StringComparer.OrdinalIgnoreCase) //removes duplicates preferring the first one
                    .Select(g => g.First())
                    .ToDictionary(p => p.name, p => p.pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
            }

            return action;
        }
    }
}
