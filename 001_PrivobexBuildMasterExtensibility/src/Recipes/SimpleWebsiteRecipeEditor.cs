/*
 * Wizard editor for the simple website recipe. Controls for the source control step and the
 * deployment step are added to the step panels of a SimpleWebsiteWizardSteps instance, and
 * handlers on WizardStepChange copy the picked values into ViewState as the user moves past each
 * step. ViewState keeps those values across postbacks, so the summary step can show them and
 * CreateFromForm can copy them onto the recipe at the end.
 */
using System.Linq;
using System.Web;
using System.Web.UI;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls.SimpleHtml;
using Domains = Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    internal sealed class SimpleWebsiteRecipeEditor : NewApplicationRecipeEditorBase<SimpleWebsiteRecipe>
    {
        /// <summary>
        /// Holds the step panels; the same instance is returned to the host and filled in
        /// CreateChildControls.
        /// </summary>
        private SimpleWebsiteWizardSteps wizardSteps = new SimpleWebsiteWizardSteps();

        /// <summary>
        /// Reads 0 until the provider step has been left once; 0 is also what the summary treats as
        /// not yet chosen.
        /// </summary>
        private int ScmProviderId
        {
            get { return (int)(this.ViewState["ScmProviderId"] ?? 0); }
            set { this.ViewState["ScmProviderId"] = value; }
        }
        private int TargetServerId
        {
            get { return (int)(this.ViewState["TargetServerId"] ?? 0); }
            set { this.ViewState["TargetServerId"] = value; }
        }
        /// <summary>
        /// Null until captured; the summary writes nothing while this or the deployment path is
        /// null.
        /// </summary>
        private string ScmSourcePath
        {
            get { return (string)this.ViewState["ScmSourcePath"]; }
            set { this.ViewState["ScmSourcePath"] = value; }
        }
        private string TargetDeploymentPath
        {
            get { return (string)this.ViewState["TargetDeploymentPath"]; }
            set { this.ViewState["TargetDeploymentPath"] = value; }
        }

        public override bool DisplayAsWizard
        {
            get { return true; }
        }

        public override RecipeWizardSteps GetWizardStepsControl()
        {
            return this.wizardSteps;
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Exactly one of the provider picker and the error box is visible, depending on
            // whether any source control provider exists.
            var anyScmProvs = StoredProcs.Providers_GetProviders(Domains.ProviderTypes.SourceControl, null, null).Execute().Any();
            var ddlScmProv = new ActionProviderPicker { AllowNameEntry = false, ProviderTypeCode = Domains.ProviderTypes.SourceControl, Visible = anyScmProvs };
            var errScmProvs = new InfoBox { BoxType = InfoBox.InfoBoxTypes.Error, Controls = { new LiteralControl("There are no source control providers set up in BuildMaster. Visit the <a href=\"/administration/providers?providerTypeCode=S\">Source Control Providers page</a> to add one.") }, Visible = !anyScmProvs };
            var ctlScmSourcePath = new SourceControlFileFolderPicker
            {
                BindToActionSourceControlProvider = true,
                DisplayMode = SourceControlBrowser.DisplayModes.FilesFolders
            };

            var pScmPath = new StandardFormField("Path of solution or project:", ctlScmSourcePath);
            var pTargetServer = new ActionServerPicker();
            var ctlTargetDeploymentPath = new SourceControlFileFolderPicker
            {
                DisplayMode = SourceControlBrowser.DisplayModes.FilesFolders,
                ServerId = 1
            };
            var pTargetPath = new StandardFormField("Target Directory:", ctlTargetDeploymentPath);
            // The provider step's group holds the provider field, which also carries the error box
            // and a server picker inside a div hidden by inline style, followed by the path field.
            wizardSteps.SelectProviderAndPath.Controls.Add(
                new FormFieldGroup(
                    "Source Control",
                    "Select the Source Control Provider and the path of the web application.",
                    true,
                    new FormField[]
                    {
                        new StandardFormField("Source Control Provider:", ddlScmProv, errScmProvs, new Div(new ActionServerPicker { ID = "bm-action-server-id" }) { Style = "display: none;" }),
                        pScmPath
                    }
                )
            );

            // Captures the provider and the source path when the user leaves the provider step.
            // The ViewState copy is what CreateFromForm reads.
            this.WizardStepChange += (s, e) =>
            {
                // Every step change raises both handlers, so each one returns early unless the
                // step being left is its own.
                if (e.CurrentStep != wizardSteps.SelectProviderAndPath)
                    return;

                // A picker with no provider selected gives null, which is stored as 0.
                this.ScmProviderId = ddlScmProv.ProviderId ?? 0;
                this.ScmSourcePath = ctlScmSourcePath.Text;
            };

            wizardSteps.SelectDeploymentPath.Controls.Add(
                new FormFieldGroup(
                    "Deployment Target",
                    "Select a server and the directory where the website will be deployed.",
                    true,
                    new[]
                    {
                        new StandardFormField("Server:", pTargetServer),
                        pTargetPath
                    }
                )
            );

            // Same capture for the server and the deployment path, taken when the user leaves the
            // deployment step.
            this.WizardStepChange += (s, e) =>
            {
                if (e.CurrentStep != wizardSteps.SelectDeploymentPath)
                    return;

                // With no server picked the id is stored as 0, which keeps the summary empty.
                this.TargetServerId = pTargetServer.ServerId ?? 0;
                this.TargetDeploymentPath = ctlTargetDeploymentPath.Text;
            };

            // The summary control reads the editor's properties at render time, so it shows
            // whatever the earlier steps captured.
            wizardSteps.Summary.Controls.Add(
                new FormFieldGroup(
                    "Summary",
                    "This is a summary of the web application deployment plan - you can change it to customize it however you'd like once it's created.",
                    true,
                    new[]
                    {
                        new StandardFormField("", new Summary(this))
                    }
                )
            );
        }
        /// <summary>
        /// Copies the ViewState values onto the recipe from the base class.
        /// </summary>
        public override RecipeBase CreateFromForm()
        {
            // The base returns new SimpleWebsiteRecipe because this class closes the generic over
            // that type, so the cast always succeeds.
            var recipe = (SimpleWebsiteRecipe)base.CreateFromForm();
            recipe.ScmProviderId = this.ScmProviderId;
            recipe.ScmSourcePath = this.ScmSourcePath;
            recipe.TargetServerId = this.TargetServerId;
            recipe.TargetDeploymentPath = this.TargetDeploymentPath;
            return recipe;
        }

        /// <summary>
        /// Renders a read-only summary of the four captured values, looking up the provider and
        /// server names by id.
        /// </summary>
        private sealed class Summary : Control
        {
            private SimpleWebsiteRecipeEditor editor;

            public Summary(SimpleWebsiteRecipeEditor editor)
            {
                this.editor = editor;
            }

            protected override void Render(HtmlTextWriter writer)
            {
                // Writes nothing if any value is still 0 or null, so no name lookup runs with a
                // missing id.
                if (this.editor.ScmProviderId == 0 || this.editor.ScmSourcePath == null || this.editor.TargetServerId == 0 || this.editor.TargetDeploymentPath == null)
                    return;

                // Every value, including the names read from the database, is HTML-encoded before
                // being written into the markup.
                writer.Write("<p><strong>Source Control Provider: </strong> {0}</p><p><strong>Source Control Path: </strong> {1}</p>" +
                    "<p><strong>Deploy to Server: </strong> {2}</p><p><strong>Deployment Target Path on Server: </strong> {3}</p>",
                    HttpUtility.HtmlEncode(StoredProcs.Providers_GetProvider(editor.ScmProviderId).ExecuteDataRow()["Provider_Name"].ToString()),
                    HttpUtility.HtmlEncode(editor.ScmSourcePath),
                    HttpUtility.HtmlEncode(StoredProcs.Environments_GetServer(this.editor.TargetServerId, 0).ExecuteDataRow()["Server_Name"].ToString()),
                    HttpUtility.HtmlEncode(editor.TargetDeploymentPath)
                );
            }
        }
    }
}
