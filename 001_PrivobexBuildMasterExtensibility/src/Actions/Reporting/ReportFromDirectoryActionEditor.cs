/*
 * Edit form for ReportFromDirectoryAction, which collects a required report name and default page.
 * It asks the base editor to show a source directory field labelled "From directory:" and labels
 * the server "From server:". BindToForm and CreateFromForm map only OutputName and DefaultPage,
 * and both rely on the text boxes created in CreateChildControls.
 */
using System.Web.UI;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Reporting
{
    internal sealed class ReportFromDirectoryActionEditor : ActionEditorBase
    {
        private ValidatingTextBox txtReportName;
        private ValidatingTextBox txtDefaultPage;

        public override string ServerLabel
        {
            get { return "From server:"; }
        }

        public override string SourceDirectoryLabel
        {
            get { return "From directory:"; }
        }

        public override bool DisplaySourceDirectory
        {
            // Turning this on makes the base editor show the source directory field, which is
            // where ProcessRemoteCommand's files come from; these methods do not bind it.
            get { return true; }
        }

        public override void BindToForm(ActionBase @extension)
        {
            var action = (ReportFromDirectoryAction)extension;

            this.txtReportName.Text = action.OutputName;
            this.txtDefaultPage.Text = action.DefaultPage;
        }

        public override ActionBase CreateFromForm()
        {
            // OutputName receives the report name, which the action uses in its log message and
            // description.
            return new ReportFromDirectoryAction
            {
                OutputName = this.txtReportName.Text,
                DefaultPage = this.txtDefaultPage.Text,
            };
        }

        protected override void CreateChildControls()
        {
            this.txtReportName = new ValidatingTextBox { Required = true };
            // Marking the box required matches Execute, which refuses to run with an empty
            // DefaultPage.
            this.txtDefaultPage = new ValidatingTextBox { Required = true };

            this.Controls.Add(
                new SlimFormField("Report name:", this.txtReportName),
                new SlimFormField("Default page:", this.txtDefaultPage)
                {
                    HelpText = "The name of the file in the directory that will act as the home page when browsing to the report within BuildMaster. This page should have links that lead to the other pages in the report."
                }
            );
        }
    }
}
