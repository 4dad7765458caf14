using System;
using System.Linq;
using Privobex.BuildMaster.Data;
using Domains = Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Configuration
{
    /// <summary>
    /// Editor for the <see cref="ExportConfigurationFileAction"/>.
    /// </summary>
    internal sealed class ExportConfigurationFileActionEditor : ActionEditorBase
    {
        private FileBrowserTextBox ctlFileLocation;
        private ValidatingTextBox txtConfigurationFileName;
        private ValidatingTextBox txtInstanceName;
        private ValidatingTextBox txtCustomFileName;

        /// <summary>
        /// Initializes a new instance of the <see cref="ExportConfigurationFileActionEditor"/> class.
        /// </summary>
        public ExportConfigurationFileActionEditor()
        {
            // Runs before the action is saved. Looks for the instance matching both the file name
            // and the instance name, comparing case-insensitively. When there is no match but
            // instances exist, it requires deploy permission on all of them.
            this.ValidateBeforeSave += (s, e) =>
            {
                var action = (ExportConfigurationFileAction)e.Extension;
                var instances = DB.ConfigurationFiles_GetConfigurationFileInstances(this.ApplicationId, this.DeployableId.NullIf(0), null);
                // FirstOrDefault picks the first match, so if two instances share a file path and
                // name, only the first one's application and environment are checked.
                var instance = instances.FirstOrDefault(i => string.Equals(i.FilePath_Text, action.ConfigurationFileName, StringComparison.OrdinalIgnoreCase) && string.Equals(i.Instance_Name, action.InstanceName, StringComparison.OrdinalIgnoreCase));
                if (instance != null)
                {
                    if (WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, instance.Application_Id, instance.Environment_Id, null))
                    {
                        return;
                    }
                    else
                    {
                        e.Message = "You do not have the ConfigurationFiles_DeployConfigurationFiles privilege for the specified configuration file instance.";
                        e.ValidLevel = ValidationLevel.Error;
                    }
                }
                else if (instances.Any())
                {
                    // Passes only if the user may deploy to every instance. The wording of the
                    // message does not govern this check.
                    if (!instances.All(i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, i.Application_Id, i.Environment_Id, null)))
                    {
                        e.Message = "There is no configuration file instance with the specified name, or you do not have ConfigurationFiles_DeployConfigurationFiles privileges for all configuration file instance.";
                        e.ValidLevel = ValidationLevel.Error;
                    }
                }
            };
        }

        /// <summary>
        /// Gets custom text that is displayed as the label for the ServerId editor.
        /// </summary>
        public override string ServerLabel
        {
            get { return "To server:"; }
        }

        /// <summary>
        /// When implemented in a derived class, binds <typeparamref name="TExtension"/> to the form.
        /// </summary>
        /// <param name="extension">Extension being bound to the form.</param>
        public override void BindToForm(ActionBase extension)
        {
            var extTyped = (ExportConfigurationFileAction)extension;

            this.ctlFileLocation.Text = extTyped.OverriddenSourceDirectory;
            this.txtConfigurationFileName.Text = extTyped.ConfigurationFileName;
            this.txtInstanceName.Text = extTyped.InstanceName;
            this.txtCustomFileName.Text = extTyped.CustomFileName;
        }
        /// <summary>
        /// When implemented in a derived class, returns a new instance of <typeparamref name="TExtension"/> with properties
        /// initialized from the form.
        /// </summary>
        /// <returns>
        /// New extension.
        /// </returns>
        public override ActionBase CreateFromForm()
        {
            return new ExportConfigurationFileAction()
            {
                ConfigurationFileName = this.txtConfigurationFileName.Text,
                InstanceName = this.txtInstanceName.Text,
                OverriddenSourceDirectory = this.ctlFileLocation.Text,
                CustomFileName = this.txtCustomFileName.Text
            };
        }

        /// <summary>
        /// Creates child controls.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.ctlFileLocation = new FileBrowserTextBox()
                {
                    ID = "ctlFileLocation",
                    DefaultText = "$CurrentDirectory"
                };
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

            if (!this.DesignMode)
            {
                // The lookup is skipped in design mode, where no database or user context is
                // available.
                var configurationFile = DB.ConfigurationFiles_GetConfigurationFiles(this.ApplicationId, this.DeployableId.NullIf(0), Domains.YN.Yes).ConfigurationFiles_Extended;
                var configurationFileNames = configurationFile.Where(c => c.Active_Indicator).Select(c => c.FilePath_Text).ToList();
                this.txtConfigurationFileName.AutoCompleteValues = configurationFileNames;
                // With exactly one active file, it is prefilled so the user need not type it.
                if (configurationFileNames.Count == 1)
                    this.txtConfigurationFileName.Text = configurationFileNames[0];

                // Only instances whose file and instance are both active are listed, and only in
                // environments the user may deploy to. Permission is checked against this editor's
                // application rather than the instance's.
                var instances = (from i in DB.ConfigurationFiles_GetConfigurationFileInstances(this.ApplicationId, this.DeployableId.NullIf(0), Domains.YN.Yes).Where(i => i.ConfigurationFile_Active_Indicator && i.Active_Indicator)
                                 select new
                                 {
                                     i.Environment_Id,
                                     i.Instance_Name
                                 }).Where(i => WebUserContext.CanPerformTask(BuildMasterSecuredTask.ConfigurationFiles_DeployConfigurationFiles, null, this.ApplicationId, i.Environment_Id, null))
                                 .OrderBy(i => i.Instance_Name)
                                 .ToList();

                // The same instance name can occur in several environments, so duplicates are
                // removed for autocomplete.
                this.txtInstanceName.AutoCompleteValues = instances.Select(i => i.Instance_Name).Distinct();
                // The instance in the editor's current environment is prefilled. If there is none,
                // this gives null.
                this.txtInstanceName.Text = instances.Where(i => i.Environment_Id == this.EnvironmentId).Select(i => i.Instance_Name).FirstOrDefault();
            }

            this.Controls.Add(
                new SlimFormField("To directory:", this.ctlFileLocation),
                new SlimFormField("To file name:", this.txtCustomFileName),
                new SlimFormField("Configuration file:", this.txtConfigurationFileName),
                new SlimFormField("Instance name:", this.txtInstanceName)
            );
        }
    }
}
