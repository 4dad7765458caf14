/*
 * Edits the connection settings of a LegacyTcpAgent in a web form: host name, port, security
 * token, SSL use and whether certificate errors are ignored. CreateChildControls builds the
 * fields, BindToForm copies an existing agent into them, and CreateFromForm builds a new agent
 * from what was entered. BindToForm and CreateFromForm both call EnsureChildControls first, so the
 * text boxes and checkboxes exist before they are read or written.
 */
using System;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Controls.SummaryView;
using W = System.Web.UI.WebControls;
using Privobex.Extensibility;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    internal sealed class TcpAgentEditor : AgentEditorBase
    {
        private ValidatingTextBox txtAgentSecurityToken;
        private ValidatingTextBox txtHostName;
        private ValidatingTextBox txtPortNumber;
        private W.CheckBox chkUseSsl;
        private W.CheckBox chkIgnoreCertificateErrors;

        public override void BindToForm(BuildMasterAgent extension)
        {
            this.EnsureChildControls();

            var agent = (LegacyTcpAgent)extension;
            this.txtAgentSecurityToken.Text = agent.SecurityToken;
            this.txtHostName.Text = agent.HostName;
            this.txtPortNumber.Text = agent.PortNumber.ToString();
            this.chkUseSsl.Checked = agent.UseSsl;
            this.chkIgnoreCertificateErrors.Checked = agent.IgnoreCertificateErrors;
        }

        public override BuildMasterAgent CreateFromForm()
        {
            this.EnsureChildControls();

            // The host name is trimmed but the token is kept exactly as typed; when parsing the
            // port text yields null, DefaultPortNumber is used instead.
            var agent = new LegacyTcpAgent
            {
                SecurityToken = this.txtAgentSecurityToken.Text,
                HostName = this.txtHostName.Text.Trim(),
                PortNumber = AH.ParseInt(this.txtPortNumber.Text) ?? LegacyTcpAgent.DefaultPortNumber,
                UseSsl = this.chkUseSsl.Checked,
                IgnoreCertificateErrors = this.chkIgnoreCertificateErrors.Checked
            };
            return agent;
        }

        protected override void CreateChildControls()
        {
            this.txtHostName = new ValidatingTextBox
            {
                Width = 300,
                Required = true
            };

            this.txtPortNumber = new ValidatingTextBox
            {
                Width = 75,
                DefaultText = "(default)"
            };

            this.chkUseSsl = new W.CheckBox { Text = "Use SSL" };
            this.chkIgnoreCertificateErrors = new W.CheckBox { Text = "Ignore certificate errors" };
            // The certificate-errors checkbox sits in its own Div so that the BindVisibility call
            // below can tie its visibility to the SSL checkbox.
            var sslOptions = new Div(chkIgnoreCertificateErrors) { ID = "ctlIgnoreCertificateErrors" };

            this.txtAgentSecurityToken = new ValidatingTextBox
            {
                Width = 250,
                DefaultText = "token not required"
            };

            // CausesValidation is false so a token can be generated while required fields such as
            // the host are still empty.
            var generateTokenLink = new PostBackButtonLink
            {
                Class = "button solid grey",
                InnerText = "Generate",
                CausesValidation = false
            };

            // Puts a new GUID string in the token box; the remote agent has to be configured with
            // the same value for the connection to be accepted.
            generateTokenLink.Click += (s, e) => this.txtAgentSecurityToken.Text = Guid.NewGuid().ToString();

            this.Controls.Add(
                new SlimFormField("Host:", this.txtHostName),
                new SlimFormField("Port:", this.txtPortNumber),
                new SlimFormField("Security token:", this.txtAgentSecurityToken, generateTokenLink)
                {
                    HelpText = "If you have specified an agent security token in the configuration for this remote agent, you must enter its value here in order for BuildMaster to communicate with it."
                },
                new SlimFormField("Options:", new Div(this.chkUseSsl), sslOptions)
            );

            this.Controls.BindVisibility(this.chkUseSsl, sslOptions);
        }
    }
}
