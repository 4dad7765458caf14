/*
 * Base editor for database-backed actions: it adds a connection picker to the form and moves the
 * chosen connection between the form and the action. The picker lists the application's database
 * providers that the current user may administer, plus a disabled "Type Name..." entry that
 * reveals a free-text connection name. The constructor adds the validation. Creation is blocked
 * when the application has no providers, and saving warns if the chosen provider cannot be built.
 * CreateFromForm and BindToForm handle the provider id or name, then pass control to the abstract
 * subclass hooks. CreateProvider turns the selection, or the typed name, into a provider instance.
 */
using System;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Providers.Database;
using Privobex.BuildMaster.Util;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.BuildMaster.Web.Security;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    public abstract class DatabaseActionEditorBase : ActionEditorBase
    {
        private DropDownList ddlProvider;
        private TextBox txtProviderName;
        private StandardFormField ctlProviderName;

        internal DatabaseActionEditorBase()
        {
            // Creation is rejected at Error level when the stored procedure returns no provider
            // rows for this application.
            this.ValidateBeforeCreate += (s, e) =>
                {
                    if (StoredProcs.DatabaseChangeScripts_GetDatabaseProviders(this.ApplicationId).ExecuteDataTable().Rows.Count == 0)
                    {
                        e.ValidLevel = ValidationLevel.Error;
                        e.Message = "This action requires a database provider to be set up for this application.";
                    }
                };
            this.ValidateBeforeSave += (s, e) =>
                {
                    // The connection check runs only when the connection name box has text;
                    // otherwise the save goes ahead without building a provider.
                    if (string.IsNullOrEmpty(txtProviderName.Text))
                        return;

                    DatabaseProviderBase provider = null;
                    try
                    {
                        // Passing true makes CreateProvider rethrow creation failures into the
                        // catch below. A null result, where no id was resolved, is turned into an
                        // exception so it is reported the same way.
                        provider = this.CreateProvider(true);
                        if (provider == null) throw new Exception("The specified database provider could not be created.");
                    }
                    catch (Exception ex)
                    {
                        // Failures are reported at Warning level together with the exception
                        // message, so they do not block the save.
                        e.ValidLevel = ValidationLevel.Warning;
                        e.Message = "An unexpected error occurred while verifying the connection: " + ex.Message;
                    }
                };
        }

        protected abstract Privobex.BuildMaster.Extensibility.Actions.ProviderBasedAction<DatabaseProviderBase> CreateDbActionFromForm();
        protected abstract void BindDbActionToForm(Privobex.BuildMaster.Extensibility.Actions.ProviderBasedAction<DatabaseProviderBase> action);

        protected override void CreateChildControls()
        {
            // authorizedProviders is a deferred Where query, so the authorization check runs again
            // each time it is enumerated: once when building items and again in the Load handler's
            // Count.
            var provs = StoredProcs.DatabaseChangeScripts_GetDatabaseProviders(this.ApplicationId).Execute();
            var authorizedProviders = provs.Where(p => WebUserContext.Current.IsAuthorizedForTask(SecuredTask.AdminDatabase, this.ApplicationId, p.Environment_Id));

            this.ddlProvider = new DropDownList { ID = "ddlProvider", AutoPostBack = true };
            // Providers in the editor's current environment get sort key 0 and come first, ahead
            // of the rest. OrderBy is stable, so the fetched order holds within each group. Each
            // item's value is the provider id as a string.
            this.ddlProvider.Items.AddRange(
                authorizedProviders
                .OrderBy(p => ((p.Environment_Id == this.EnvironmentId) ? 0 : 1))
                .Select(p => new ListItem { Text = p.Provider_Name, Value = p.Provider_Id.ToString() })
                .ToArray()
            );
            // "X" is the sentinel value for a typed connection name. It starts disabled and is
            // enabled only in the Load handler below or in BindToForm.
            this.ddlProvider.Items.Add(new ListItem { Text = "Type Name...", Value = "X", Enabled = false });

            // The name field is visible only while the sentinel is selected. AutoPostBack makes
            // each selection change post back so that this handler runs.
            this.ddlProvider.SelectedIndexChanged += (s, e) => { this.ctlProviderName.Visible = this.ddlProvider.SelectedValue == "X"; };
            this.ddlProvider.Load += (s, e) =>
                {
                    // On the first request, a providerId query-string value preselects the
                    // matching item. Ids not present in the list are ignored.
                    if (!this.IsPostBack && !string.IsNullOrEmpty(this.Request.QueryString["providerId"]))
                    {
                        var queryItem = this.ddlProvider.Items.FindByValue(this.Request.QueryString["providerId"]);
                        if (queryItem != null)
                            this.ddlProvider.SelectedValue = queryItem.Value;
                    }

                    // Typing a name is allowed only when the authorization filter removed no
                    // provider, so the user has admin rights on every provider of the application.
                    if (authorizedProviders.Count() == provs.Count())
                    {
                        this.ddlProvider.Items.FindByValue("X").Enabled = true;
                    }
                };

            this.txtProviderName = new TextBox { Width = 300 };

            // The Set button sits inside noscript so a browser without script can still post back
            // a selection, because AutoPostBack depends on script.
            this.Controls.Add(
                new FormFieldGroup(
                    "Database Connection",
                    "Select the database you'd like to use for this action.",
                    false,
                    new StandardFormField(
                        "Connection:",
                        ddlProvider,
                        new StyledRequiredFieldValidator { ID = "vreq_ddlProvider", InitialValue = "" },
                        new LiteralControl("<noscript>"),
                        new Button { Text = "Set", CssClass = "buttonMinor", Width = 75 },
                        new LiteralControl("</noscript>")
                    ),
                    this.ctlProviderName = new StandardFormField("Connection Name:", txtProviderName) { Visible = false }
                )
            );

            base.CreateChildControls();
        }

        public sealed override ActionBase CreateFromForm()
        {
            // The controls are built first so their values can be read even if this is called
            // before the page creates its control tree.
            this.EnsureChildControls();

            var action = this.CreateDbActionFromForm();
            // The subclass builds the action, and the base then fills in the provider. When the
            // parsed id is not positive, the typed connection name is stored instead.
            action.ProviderId = Int.ParseZ(this.ddlProvider.SelectedValue);
            if (action.ProviderId <= 0)
                action.ProviderName = this.txtProviderName.Text;

            return action;
        }
        public sealed override void BindToForm(ActionBase action)
        {
            this.EnsureChildControls();

            // Only ProviderBasedAction<DatabaseProviderBase> instances are accepted; any other
            // action type throws.
            var act = action as ProviderBasedAction<DatabaseProviderBase>;
            if (act == null) throw new InvalidOperationException("Expected SourceControlBaseAction");

            // An action without a name is bound by id. If that id is not in the list, the dropdown
            // keeps its current selection.
            if (string.IsNullOrEmpty(act.ProviderName))
            {
                var item = this.ddlProvider.Items.FindByValue(act.ProviderId.ToString());
                if (item != null)
                {
                    this.ddlProvider.ClearSelection();
                    item.Selected = true;
                }
            }
            else
            {
                // A named action enables and selects the sentinel, even for a user who could not
                // pick it otherwise, and shows the name field filled in.
                var item = this.ddlProvider.Items.FindByValue("X");
                item.Enabled = true;
                this.ddlProvider.ClearSelection();
                item.Selected = true;

                this.txtProviderName.Text = act.ProviderName;
                this.ctlProviderName.Visible = true;
            }

            // Subclass-specific fields are bound last, after the connection fields.
            this.BindDbActionToForm(act);
        }

        /// <summary>
        /// Non-throwing overload: failures while creating the provider return null.
        /// </summary>
        protected DatabaseProviderBase CreateProvider()
        {
            return this.CreateProvider(false);
        }
        protected DatabaseProviderBase CreateProvider(bool throwException)
        {
            // When the selection gives no id, the typed name is matched against the application's
            // providers, ignoring case, and the first match wins. For example, "reporting"
            // resolves to a provider named "Reporting".
            int provId = Int.ParseZ(this.ddlProvider.SelectedValue);
            if (provId == 0)
            {
                var prov = StoredProcs.DatabaseChangeScripts_GetDatabaseProviders(this.ApplicationId).Execute()
                    .Where(p => string.Equals(p.Provider_Name, this.txtProviderName.Text, StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
                if (prov != null) provId = prov.Provider_Id;
            }

            // Returns null when neither the selection nor the name resolves to a provider.
            if (provId == 0) return null;

            try
            {
                // A ServerId of 0 is replaced with 1 before the provider is created.
                return Util.Providers.CreateProviderFromId<DatabaseProviderBase>(provId, this.ServerId == 0 ? 1 : this.ServerId);
            }
            catch
            {
                // The bare throw keeps the original stack trace for the caller.
                if (throwException) throw;
                else return null;
            }
        }
    }
}
