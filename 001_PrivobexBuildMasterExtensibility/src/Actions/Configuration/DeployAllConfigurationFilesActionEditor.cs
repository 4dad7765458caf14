/*
 * Builds the editor form for the deploy-all-configuration-files action. The form is an
 * instance-name text box, which suggests instance names from the application's configuration file
 * instances, plus an advisory info box. BindToForm copies the action's instance name into the box,
 * and CreateFromForm builds a new action from the box's text. BindToForm writes to
 * txtInstanceName, which exists only after CreateChildControls has run. The isEdit flag hides the
 * info box only if it is set before CreateChildControls runs.
 */
using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Domains = Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Actions.Deployment;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Data;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Configuration
{
    internal sealed class DeployAllConfigurationFilesActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtInstanceName;
        /// <summary>
        /// Set to true by BindToForm when an existing action is loaded; while it stays false, the
        /// info box can be shown.
        /// </summary>
        private bool isEdit = false;

        public override string ServerLabel
        {
            get { return "To server:"; }
        }
        public override string SourceDirectoryLabel
        {
            get { return "To directory:"; }
        }
        public override bool DisplaySourceDirectory
        {
            get { return true; }
        }

        public override void BindToForm(ActionBase extension)
        {
            this.isEdit = true;
            var action = (DeployAllConfigurationFilesAction)extension;
            this.txtInstanceName.Text = action.InstanceName;
        }
        public override ActionBase CreateFromForm()
        {
            return new DeployAllConfigurationFilesAction
            {
                InstanceName = this.txtInstanceName.Text,
            };
        }

        protected override void CreateChildControls()
        {
            // The same instance name can appear under several configuration files, so the
            // suggestions are de-duplicated case-insensitively; for example, "Prod" and "prod"
            // give a single suggestion.
            var instances = DB.ConfigurationFiles_GetConfigurationFileInstances(this.ApplicationId, null, Domains.YN.Yes);

            this.txtInstanceName = new ValidatingTextBox
            {
                Required = true,
                AutoCompleteValues = instances.Select(i => i.Instance_Name).Distinct(StringComparer.OrdinalIgnoreCase)
            };

            var infoBox = new InfoBox(InfoBoxType.Information, new System.Web.UI.LiteralControl("This action doesn't provide as much control as the Deploy Configuration File action, and is intended to simplify deployments for a large and/or unknown number of configuration files. If this is not the case, you should consider using the Deploy Configuration File action."));
            // The hint shows only on a new action when fewer than 3 configuration files are
            // returned; a DeployableId of 0 is passed as null. For example, 2 files on a new
            // action shows the hint, while 3 files hides it.
            infoBox.Visible = !this.isEdit && DB.ConfigurationFiles_GetConfigurationFiles(this.ApplicationId, Util.NullIf(this.DeployableId, 0), (YNIndicator)"N", null, null).ConfigurationFiles_Extended.Count() < 3;

            this.Controls.Add(
                new SlimFormField("Instance name:", this.txtInstanceName),
                infoBox
            );
        }
    }
}
