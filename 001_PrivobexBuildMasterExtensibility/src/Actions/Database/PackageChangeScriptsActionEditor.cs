/*
 * Web form editor for PackageChangeScriptsAction. CreateChildControls gathers the loaded
 * DatabaseConnection types into a provider list and stores the chosen provider's id in a hidden
 * field. It also emits a script call that lets DbProviderTypePicker drive that field on the
 * client, and OnPreRender adds that script's resource to the page. BindToForm and CreateFromForm
 * move values between the action and the controls, joining or splitting the output path. The
 * provider id uses the "FullName,AssemblyName" form that the action later passes to Type.GetType.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.DatabaseConnections;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.DatabaseConnections;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.IO;
using static Privobex.PrivobexLib.Util;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Extensions;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    internal sealed class PackageChangeScriptsActionEditor : ActionEditorBase
    {
        /// <summary>
        /// A hidden field whose value the picker script sets on the client. It carries the selected
        /// provider id back to the server.
        /// </summary>
        private HiddenField ddlProviderType;
        private ValidatingTextBox txtConnString;
        private CheckBox chkIncludeAdditionalScripts;
        private FileBrowserTextBox txtAdditionalScriptsPath;
        private FileBrowserTextBox txtFileName;

        public override string ServerLabel => "On server:";

        /// <summary>
        /// The file box holds one full path, which is split into the action's target directory and
        /// executable name. For example, "C:\out\dbupdate.exe" becomes directory "C:\out" and name
        /// "dbupdate.exe".
        /// </summary>
        public override ActionBase CreateFromForm()
        {
            return new PackageChangeScriptsAction
            {
                ProviderType = this.ddlProviderType.Value,
                ConnectionString = this.txtConnString.Text,
                IncludeAdditionalScriptFiles = this.chkIncludeAdditionalScripts.Checked,
                OverriddenSourceDirectory = this.txtAdditionalScriptsPath.Text,
                OverriddenTargetDirectory = PathEx.GetDirectoryName(this.txtFileName.Text),
                ExecutableName = PathEx.GetFileName(this.txtFileName.Text)
            };
        }
        public override void BindToForm(ActionBase action)
        {
            var t = (PackageChangeScriptsAction)action;
            this.ddlProviderType.Value = t.ProviderType;
            this.txtConnString.Text = t.ConnectionString ?? "";
            this.chkIncludeAdditionalScripts.Checked = t.IncludeAdditionalScriptFiles;
            this.txtAdditionalScriptsPath.Text = t.OverriddenSourceDirectory;
            // Rejoins the split path for display. A null target directory is replaced by an empty
            // string, so only the executable name shows.
            this.txtFileName.Text = PathEx.Combine(t.OverriddenTargetDirectory ?? string.Empty, t.ExecutableName);
        }

        protected override void OnPreRender(EventArgs e)
        {
            this.IncludeClientResourceInPage(ControlResources.DbProviderTypePicker);
            base.OnPreRender(e);
        }
        protected override void CreateChildControls()
        {
            // Types for which GetProviderInfo returns null are dropped. The rest are sorted by
            // display text, and entries with duplicate ids are removed. The resulting list feeds
            // both the default selection and the client picker.
            var providerList = ExtensionsManager.GetComponentsByBaseClass<DatabaseConnection>()
                .Select(p => new { p, provider = GetProviderInfo(p.ComponentType) })
                .Where(a => a.provider != null)
                .OrderBy(a => a.provider.text)
                .Select(a => a.provider)
                .Distinct(p => p.id)
                .ToList();

            this.ddlProviderType = new HiddenField()
            {
                ID = "ddlProviderType",
                Value = providerList.Count > 0 ? providerList[0].id : string.Empty
            };
            this.txtFileName = new FileBrowserTextBox
            {
                IncludeFiles = true,
                DefaultText = "$CurrentDirectory\\bmdbupdate.exe"
            };
            this.txtConnString = new ValidatingTextBox
            {
                DefaultText = "not included"
            };
            this.chkIncludeAdditionalScripts = new CheckBox
            {
                Text = "Embed additional database scripts from disk"
            };
            this.txtAdditionalScriptsPath = new FileBrowserTextBox
            {
                IncludeFiles = false,
                DefaultText = "$CurrentDirectory"
            };

            new Div(this.txtConnString);
            var additiionalScriptsEditor = new Div
            (
                new Div("Additional scripts directory:"),
                new Div(this.txtAdditionalScriptsPath)
            );

            this.Controls.Add(
                new SlimFormField("Database provider:", this.ddlProviderType),
                new SlimFormField("To file:", this.txtFileName),
                new SlimFormField("Connection string:", this.txtConnString)
                {
                    HelpText = "When a connection string is embedded in the Database Updater, that connection " +
                    "string is used by default when running the program but may be overridden with a command-line " +
                    "switch. If a connection string isn't embedded, then one must be specified when the program " +
                    "is run."
                },
                new SlimFormField("Additional scripts:", this.chkIncludeAdditionalScripts, additiionalScriptsEditor)
                {
                    HelpText = "This option is useful for embedding additional database scripts that aren't treated " +
                    "like change scripts. When this option is used, all files in the path and all its subdirectories " +
                    "will be included. These scripts will always be executed after the change scripts, and unlike " +
                    "change scripts, will run every time the database updater is run."
                },
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Writes a DbProviderTypePicker.Init call, run when the document is ready,
                    // with the hidden field's client ID and the provider list as JSON.
                    w.Write("DbProviderTypePicker.Init(");
                    JavaScript.WriteJson(w, new
                    {
                        selectId = this.ddlProviderType.ClientID,
                        providers = providerList
                    });
                    w.Write(");");
                })
            );

            // Ties the visibility of the additional-scripts directory fields to the checkbox.
            this.Controls.BindVisibility(this.chkIncludeAdditionalScripts, additiionalScriptsEditor);
        }

        /// <summary>
        /// Builds the picker entry for one provider type. The id is in "FullName,AssemblyName"
        /// form, the text comes from DisplayNameAttribute, and the icon URL comes from the
        /// assembly's ExtensionIconAttribute and may be null. A type without DisplayNameAttribute
        /// throws at dn.DisplayName, so the method returns null for it.
        /// </summary>
        private static ProviderInfo GetProviderInfo(Type providerType)
        {
            try
            {
                var dn = providerType.GetCustomAttribute<DisplayNameAttribute>();
                var iconAttr = providerType.Assembly.GetCustomAttribute<ExtensionIconAttribute>();
                var iconUrl = iconAttr?.Url;

                return new ProviderInfo
                { id = providerType.FullName + "," + providerType.Assembly.GetName().Name, text = dn.DisplayName, icon = iconUrl };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// One picker entry, serialized into the providers list passed to
        /// DbProviderTypePicker.Init.
        /// </summary>
        private sealed class ProviderInfo
        {
            public string id { get; set; }
            public string text { get; set; }
            public string icon { get; set; }
        }
    }
}
