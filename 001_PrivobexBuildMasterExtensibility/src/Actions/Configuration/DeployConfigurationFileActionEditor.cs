/*
 * Provides the web form that edits a DeployConfigurationFileAction, made of a target directory, an
 * optional custom file name, a configuration file and an instance name. CreateChildControls builds
 * the four fields and, outside design mode, fills their auto-complete lists from the database and
 * pre-fills values where one choice is obvious. BindToForm copies a saved action into the fields,
 * and CreateFromForm builds a new action from them. Before saving, a handler registered in the
 * constructor checks the chosen file and instance against the user's deploy permission and can
 * block the save with an error.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Configurations.Shared;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.BuildMaster.Extensibility.Actions.Configuration
{
    internal sealed class DeployConfigurationFileActionEditor : ActionEditorBase
    {
        /// <summary>
        /// The four field controls are created in CreateChildControls, and BindToForm and
        /// CreateFromForm expect them to exist by the time they run.
        /// </summary>
        private FileBrowserTextBox ctlFileLocation;
        private ValidatingTextBox txtConfigurationFileName;
        private ValidatingTextBox txtInstanceName;
        private ValidatingTextBox txtCustomFileName;

        public DeployConfigurationFileActionEditor()
        {
            // The validation handler is attached once per editor instance, so every save attempt
            // goes through the permission check below.
            ValidateBeforeSave += this.DeployConfigurationFileActionEditor_ValidateBeforeSave;
        }

        public override string ServerLabel => "To server:";

        public override void BindToForm(ActionBase extension)
        {
            // The cast assumes the editor is only bound to DeployConfigurationFileAction
            // instances; any other ActionBase throws InvalidCastException.
            var action = (DeployConfigurationFileAction)extension;
            ctlFileLocation.Text = action.OverriddenSourceDirectory;
            txtConfigurationFileName.Text = action.ConfigurationFileName;
            txtInstanceName.Text = action.InstanceName;
            txtCustomFileName.Text = action.CustomFileName;
        }

        public override ActionBase CreateFromForm()
        {
            return new DeployConfigurationFileAction
            {
                ConfigurationFileName = txtConfigurationFileName.Text,
                InstanceName = txtInstanceName.Text,
                OverriddenSourceDirectory = ctlFileLocation.Text,
                CustomFileName = this.txtCustomFileName.Text,
            };
        }

        protected override void CreateChildControls()
        {
            // When the directory box is left empty, "$CurrentDirectory" is shown as its default
            // text.
            this.ctlFileLocation = new Privobex.Web.FileBrowserTextBox { ID = "ctlFileLocation", DefaultText = "$CurrentDirectory" };
            this.txtConfigurationFileName = new ValidatingTextBox
            {
                Required = true
            };
            this.txtInstanceName = new ValidatingTextBox
            {
                Required = true
            };
            this.txtCustomFileName = new ValidatingTextBox
            {
                DefaultText = "Use configuration file name"
            };
            // Skips the database lookups in design mode so the designer can render the form
            // without them.
            if (!this.DesignMode)
            {
                // NullIf(0) turns a DeployableId of 0 into null for the query. Only active
                // configuration files contribute their paths to the auto-complete list.
                var confFiles = DB.ConfigurationFiles_GetConfigurationFiles(this.ApplicationId, this.DeployableId.NullIf(0), YNIndicator.Yes).ConfigurationFiles_Extended.Where(c => c.Active_Indicator).Select(c => c.FilePath_Text).ToList();
                this.txtConfigurationFileName.AutoCompleteValues = confFiles;
                // With exactly one candidate file, it is pre-selected; for example, the list
                // ["web.config"] fills the box with "web.config".
                if (confFiles.Count == 1)
                    this.txtConfigurationFileName.Text = confFiles[0];

                // An instance is offered only if its file and the instance itself are active and
                // the current user may deploy configuration files in that instance's environment.
                // The list is sorted by instance name.
                var instances = DB.ConfigurationFiles_GetConfigurationFileInstances(this.ApplicationId, this.DeployableId.NullIf(0), YNIndicator.Yes).Where(i => i.ConfigurationFile_Active_Indicator && i.Active_Indicator && Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, this.ApplicationId, i.Environment_Id)).Select(i => new { i.Environment_Id, i.Instance_Name }).OrderBy(i => i.Instance_Name).ToList();
                // Distinct collapses instance names that repeat across environments into a single
                // suggestion.
                this.txtInstanceName.AutoCompleteValues = instances.Select(i => i.Instance_Name).Distinct();

                // Pre-fills the instance that belongs to the editor's current environment, or null
                // when none matches.
                this.txtInstanceName.Text = instances.Where(i => i.Environment_Id == this.EnvironmentId).Select(i => i.Instance_Name).FirstOrDefault();
            }

            this.Controls.Add(
                new SlimFormField("To directory:", this.ctlFileLocation),
                new SlimFormField("To file name:", this.txtCustomFileName),
                new SlimFormField("Configuration file:", this.txtConfigurationFileName),
                new SlimFormField("Instance name:", this.txtInstanceName)
            );
        }

        private void DeployConfigurationFileActionEditor_ValidateBeforeSave(object sender, ValidationEventArgs<ActionBase> e)
        {
            var action = (DeployConfigurationFileAction)e.Extension;

            // This lookup passes no YNIndicator argument, unlike the one in CreateChildControls.
            var instances = DB.ConfigurationFiles_GetConfigurationFileInstances(this.ApplicationId, this.DeployableId.NullIf(0));
            // Both the file path and the instance name are compared case-insensitively, so
            // "Web.Config" and "web.config" match.
            var instance = instances.FirstOrDefault(i => string.Equals(i.FilePath_Text, action.ConfigurationFileName, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Instance_Name, action.InstanceName, StringComparison.OrdinalIgnoreCase));
            if (instance != null)
            {
                // Permission is checked against the matched instance's own application and
                // environment.
                if (Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, instance.Application_Id, instance.Environment_Id))
                {
                    return;
                }
                else
                {
                    e.Message = "You do not have the ConfigurationFiles_DeployConfigurationFiles privilege for the specified configuration file instance.";
                    e.ValidLevel = Privobex.BuildMaster.Web.Controls.Extensions.ValidationLevel.Error;
                    return;
                }
            }

            // With no exact match, the save fails only when instances exist and the user may
            // deploy none of them. With an empty list, or any permitted instance, validation
            // returns without setting a message.
            if (instances.Any())
            {
                if (!instances.Any(i => Privobex.BuildMaster.Web.Security.WebUserContext.CanPerformTask(Privobex.Security.BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, i.Application_Id, i.Environment_Id)))
                {
                    e.Message = "There is no configuration file instance with the specified name, or you do not have ConfigurationFiles_DeployConfigurationFiles privileges for all configuration file instance.";
                    e.ValidLevel = Privobex.BuildMaster.Web.Controls.Extensions.ValidationLevel.Error;
                    return;
                }
            }
        }
    }
}
