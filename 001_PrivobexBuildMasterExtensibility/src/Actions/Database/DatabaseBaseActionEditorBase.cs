/*
 * Shared base for editors of database-connection actions. It owns the connection name field and
 * wraps each derived editor's CreateFromForm2, so every action built through CreateFromForm
 * carries that name.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    internal abstract class DatabaseBaseActionEditorBase : ActionEditorBase
    {
        private ValidatingTextBox txtConnection;

        protected abstract DatabaseBaseAction CreateFromForm2();
        public override void BindToForm(ActionBase extension)
        {
            var action = (DatabaseBaseAction)extension;
            this.txtConnection.Text = action.ProviderName;
        }
        public sealed override ActionBase CreateFromForm()
        {
            var a = this.CreateFromForm2();
            a.ProviderName = this.txtConnection.Text;
            return a;
        }

        /// <summary>
        /// Derived editors call this first, so the connection field comes before their own fields.
        /// Its autocomplete lists the names of the connections returned for the current application
        /// ID, with 0 passed as null.
        /// </summary>
        protected override void CreateChildControls()
        {
            this.txtConnection = new ValidatingTextBox
            {
                Required = true,
                AutoCompleteValues = (from c in DB.DatabaseConnections_GetConnections(this.ApplicationId.NullIf(0))
                                      select c.DatabaseConnection_Name).ToList()
            };
            this.Controls.Add(new SlimFormField("Database connection:", this.txtConnection));
        }
    }
}
