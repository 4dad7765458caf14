/*
 * Defines a build action that runs a named command through a source control provider, and an
 * editor that fetches its command list and help from the provider over Ajax. At run time the
 * action needs IClientCommandProvider. If an output file name is set and the provider also
 * implements IClientCommandOutputProvider, output goes to that file under the source directory;
 * otherwise the plain overload runs. The editor renders a hidden command field, an arguments box,
 * an output file box and a disabled preview. It then writes a script call that passes the URLs of
 * GetClientCommands and WriteCommandHelp plus the client ids of its controls.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Providers.SourceControl;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;

namespace Privobex.BuildMaster.Extensibility.Actions.SourceControl
{
    [DisplayName("Execute Client Command")]
    [Description("Runs an arbitrary command supported by a source control provider.")]
    [RequiresInterface(typeof(IClientCommandProvider))]
    [CustomEditor(typeof(ExecuteClientCommandActionEditor))]
    [Tag("source-control")]
    public sealed class ExecuteClientCommandAction : ProviderBasedAction<SourceControlProviderBase>
    {
        /// <summary>
        /// The command name. It is kept in the editor's hidden field, whose client id the script
        /// receives as CommandSelectId.
        /// </summary>
        [Persistent]
        public string ClientCommand { get; set; }
        [Persistent]
        public string ClientCommandArguments { get; set; }
        /// <summary>
        /// A name relative to the context's source directory. An empty or whitespace value means
        /// output is not written to a file.
        /// </summary>
        [Persistent]
        public string OutputFileName { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            // A null argument string shows as empty, and a blank output name shows as "output
            // log". For example, command "status" with no arguments and no file reads as status,
            // then the name from GetProviderNameSafe in brackets, then "to output log".
            return new ExtendedRichDescription(
                new RichDescription(new Hilite(this.ClientCommand), " ", new Hilite(this.ClientCommandArguments ?? string.Empty), " (", new Hilite(this.GetProviderNameSafe()), ")"),
                new RichDescription("to ", new Hilite(Util.CoalesceStr(this.OutputFileName, "output log")))
            );
        }

        protected override void ExecuteProviderBasedAction()
        {
            this.LogInformation($"Executing command {this.ClientCommand}...");

            var clientCommand = this.Provider as IClientCommandProvider;
            // This check comes before the output-file branch because the fallback call at the end
            // also needs this interface.
            if (clientCommand == null)
            {
                this.LogError("Provider does not support client commands.");
                return;
            }

            // Whitespace-only names count as empty and skip the file path entirely.
            if (!string.IsNullOrWhiteSpace(this.OutputFileName))
            {
                var outputProvider = this.Provider as IClientCommandOutputProvider;
                if (outputProvider != null)
                {
                    // The output file is PathEx.Combine of the source directory and
                    // OutputFileName, for example out.txt under that directory. Returning here
                    // keeps the command from running a second time below.
                    outputProvider.ExecuteClientCommand(this.ClientCommand, this.ClientCommandArguments, PathEx.Combine(this.Context.SourceDirectory, this.OutputFileName));
                    this.LogInformation("Command complete.");
                    return;
                }
                else
                {
                    // Only a warning: execution falls through to the plain overload, so no file is
                    // written.
                    this.LogWarning("Provider does not support writing command output to a file; capturing output instead.");
                }
            }

            clientCommand.ExecuteClientCommand(this.ClientCommand, this.ClientCommandArguments);
            this.LogInformation("Command complete.");
        }
    }

    internal sealed class ExecuteClientCommandActionEditor : ActionEditorBase
    {
        private TextBox txtArguments;
        private FileBrowserTextBox txtOutputFile;
        /// <summary>
        /// Holds the chosen command as a hidden value. Its client id goes to the script, and its
        /// Value is read back when the action is saved.
        /// </summary>
        private HiddenField txtCommand;

        public override string ServerLabel => "Run on server:";

        protected override void CreateChildControls()
        {
            this.txtCommand = new HiddenField { ID = "txtCommand" };
            this.txtArguments = new TextBox();

            HtmlGenericControl ctlCommandDescription;
            PopupHyperlink ctlCommandHelp;
            // The default text says an empty value sends output to the action log, which matches
            // the run-time fallback.
            this.txtOutputFile = new FileBrowserTextBox { IncludeFiles = true, DefaultText = "none (write to action log)" };
            SlimFormField ctlPreview;

            this.Controls.Add(
                new SlimFormField("Command:", new P(this.txtCommand, new LiteralControl("&nbsp;"), ctlCommandHelp = new PopupHyperlink { ID = "ctlCommandHelp", InnerText = "[help]", Href = "/" }), new P(ctlCommandDescription = new HtmlGenericControl("div") { ID = "ctlCommandDescription", Attributes = { ["class"] = "subLabel" } })),
                new SlimFormField("Arguments:", this.txtArguments),
                new SlimFormField("Output file:", this.txtOutputFile),
                ctlPreview = new SlimFormField("Preview:", new TextBox { Enabled = false }) { ID = "ctlPreview", HelpText = "Additional arguments will be supplied along with the command. This is a preview of the command based on the current Source Control Provider configuration." },
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Emits a call to ExecuteClientCommandActionEditor_Init with one JSON object.
                    // The object holds the URLs of the two Ajax handlers below and the client ids
                    // of the command field, description div, help link and preview field.
                    // OnPreRender includes ExecuteClientCommandActionEditor.js in the page.
                    w.Write("ExecuteClientCommandActionEditor_Init(");
                    PrivobexLib.Util.JavaScript.WriteJson(w, new
                    {
                        GetClientCommands = DynamicHttpHandling.GetJavascriptDataUrl(new Func<int, int, object>(GetClientCommands)),
                        CommandHelpUrl = DynamicHttpHandling.GetProcessRequestDelegateUrl(new Action<HttpContext>(WriteCommandHelp)),
                        CommandSelectId = this.txtCommand.ClientID,
                        CommandDescriptionId = ctlCommandDescription.ClientID,
                        CommandHelpId = ctlCommandHelp.ClientID,
                        PreviewId = ctlPreview.ClientID
                    }
                    );
                    w.Write(");");
                })
            );
        }

        /// <summary>
        /// Serves a standalone HTML page for one command. It reads providerId and commandName from
        /// the query string and asks the provider for help text and the automatic-argument preview.
        /// It then writes a black-background page with the command as title and heading, the
        /// preview paragraph if there is one, and the help inside a pre block.
        /// </summary>
        [AjaxMethod]
        private static void WriteCommandHelp(HttpContext context)
        {
            // A missing or unparseable providerId becomes 0.
            int providerId = AH.ParseInt(context.Request.QueryString["providerId"]) ?? 0;
            var commandName = context.Request.QueryString["commandName"];

            string help = string.Empty;
            string preview = string.Empty;

            // Unlike GetClientCommands, this creates the provider from the id alone, with no agent
            // argument. The provider is disposed before any HTML is written, and only the two
            // strings are kept.
            using (var provider = Util.Providers.CreateProviderFromId<SourceControlProviderBase>(providerId))
            {
                var clientCommands = (IClientCommandProvider)provider;

                help = clientCommands.GetClientCommandHelp(commandName);
                preview = clientCommands.GetClientCommandPreview();
            }

            var writer = new System.Web.UI.HtmlTextWriter(context.Response.Output);
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Html);
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Head);
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Title);
            // The command name, the preview and the help are written HTML-encoded; only the fixed
            // markup is written raw.
            writer.WriteEncodedText(commandName);
            writer.RenderEndTag();
            writer.AddAttribute(System.Web.UI.HtmlTextWriterAttribute.Type, "text/css");
            writer.RenderBeginTag(System.Web.UI.HtmlTextWriterTag.Style);
            writer.Write("body { background-color: black; color: white; }");
            writer.RenderEndTag();
            writer.RenderEndTag();

            writer.RenderBeginTag(HtmlTextWriterTag.Body);
            writer.RenderBeginTag(HtmlTextWriterTag.H1);
            writer.WriteEncodedText(commandName);
            writer.RenderEndTag();

            // The paragraph is left out when the provider reports no automatic arguments.
            if (!string.IsNullOrEmpty(preview))
            {
                writer.AddStyleAttribute(HtmlTextWriterStyle.Color, "#ccc");
                writer.RenderBeginTag(HtmlTextWriterTag.P);
                writer.WriteEncodedText("These arguments are supplied automatically: ");
                writer.WriteEncodedText(preview);
                writer.RenderEndTag();
            }

            writer.Write("<hr/>");
            writer.Write("<pre>");
            writer.WriteEncodedText(help);
            writer.Write("</pre>");
            // Closes body. The final RenderEndTag then closes html, balancing the two outer
            // RenderBeginTag calls.
            writer.RenderEndTag();

            writer.RenderEndTag();
        }
        protected override void OnPreRender(EventArgs e)
        {
            // Registers the editor's client script during pre-render, before base processing
            // continues.
            this.IncludeClientResourceInPage(new JavascriptResource("/Resources/jQuery/ExecuteClientCommandActionEditor.js"));
            base.OnPreRender(e);
        }

        /// <summary>
        /// Called from the client with a provider id and a server id. Returns an object with
        /// commands, supportsCommandHelp and preview for the script to display.
        /// </summary>
        [AjaxMethod]
        private static object GetClientCommands(int providerId, int serverId)
        {
            var dbProvider = DB.Providers_GetProvider(providerId);

            // A server stored on the provider takes priority; otherwise the passed server id is
            // used unless it is 0. If neither is set, a local agent is used. For example, no
            // stored server and serverId 0 gives the local agent, while serverId 5 gives the agent
            // for server 5.
            var serverIdToUse = dbProvider.ExecuteOn_Server_Id ?? (int?)AH.NullIf(serverId, 0);
            var agent = serverIdToUse != null
                ? BuildMasterAgent.Create(serverIdToUse.Value)
                : BuildMasterAgent.CreateLocalAgent();

            using (var instance = Util.Providers.CreateProviderFromId<SourceControlProviderBase>(dbProvider.Provider_Id, agent, true))
            {
                var provider = instance as IClientCommandProvider;
                if (provider == null)
                {
                    // Keeps the same three fields as the normal result, so the script reads them
                    // either way. Here commands is an empty object.
                    return new
                    {
                        commands = new object(),
                        supportsCommandHelp = false,
                        preview = string.Empty
                    };
                }

                // Grouping by name collapses duplicates to the first entry's description, and the
                // groups are ordered by name before becoming a dictionary. For example, two
                // "status" entries become one key with the first one's text.
                var commands = provider.GetAvailableCommands()
                    .GroupBy(c => c.CommandName)
                    .OrderBy(c => c.Key)
                    .ToDictionary(c => c.Key, c => c.First().CommandDescription);
                    
                bool supportsCommandHelp = provider.SupportsCommandHelp;
                string preview = provider.GetClientCommandPreview();

                return new
                {
                    commands,
                    supportsCommandHelp,
                    preview
                };
            }
        }

        /// <summary>
        /// Fills the three fields from a saved action; CreateFromForm reads the same three back.
        /// </summary>
        public override void BindToForm(ActionBase extension)
        {
            var action = (ExecuteClientCommandAction)extension;
            this.txtCommand.Value = action.ClientCommand;
            this.txtArguments.Text = action.ClientCommandArguments;
            this.txtOutputFile.Text = action.OutputFileName;
        }

        public override ActionBase CreateFromForm()
        {
            return new ExecuteClientCommandAction
            {
                ClientCommand = this.txtCommand.Value,
                ClientCommandArguments = this.txtArguments.Text,
                OutputFileName = this.txtOutputFile.Text
            };
        }
    }
}
