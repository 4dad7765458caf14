/*
 * Edits the change-script execution action. The base class supplies and persists the connection
 * field, and this editor adds one checkbox for the InitializeDatabase flag.
 */
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    internal sealed class ExecuteDatabaseChangeScriptsActionEditor : DatabaseBaseActionEditorBase
    {
        private CheckBox chkInitializeDatabase;

        public override string ServerLabel => "Connect from server:";

        public override void BindToForm(ActionBase extension)
        {
            // Base binding runs first, so the connection field is filled before the
            // action-specific checkbox.
            base.BindToForm(extension);
            var action = (ExecuteDatabaseChangeScriptsAction)extension;
            this.chkInitializeDatabase.Checked = action.InitializeDatabase;
        }

        protected override DatabaseBaseAction CreateFromForm2()
        {
            // Only the flag is set here. The sealed base CreateFromForm adds ProviderName
            // afterwards.
            return new ExecuteDatabaseChangeScriptsAction { InitializeDatabase = this.chkInitializeDatabase.Checked };
        }
        protected override void CreateChildControls()
        {
            // Base controls are created first, so the connection field appears above the database
            // options.
            base.CreateChildControls();
            this.chkInitializeDatabase = new CheckBox { Text = "Initialize database if it has not already been initialized." };
            this.Controls.Add(new SlimFormField(
                "Database options:",
                this.chkInitializeDatabase));
        }
    }
}
