/*
 * Web form editor for a TCP agent's connection settings: host, port, security token, and the SSL
 * and certificate-error flags. BindToForm copies an existing TcpAgent into the controls, and
 * CreateFromForm builds a new TcpAgent from them. Both call EnsureChildControls first, so the
 * control fields exist even if the page has not yet created them.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    using Privobex.BuildMaster.Extensibility.Agents.Synchronous;

    internal sealed class TcpAgentEditor : AgentEditorBase
    {
        private ValidatingTextBox txtAgentSecurityToken;
        private ValidatingTextBox txtHostName;
        private ValidatingTextBox txtPortNumber;
        private CheckBox chkUseSsl;
        private CheckBox chkIgnoreCertificateErrors;

        public override void BindToForm(AgentBase extension)
        {
            this.EnsureChildControls();

            // The cast throws InvalidCastException if the extension is not a TcpAgent.
            var remoteAgent = (TcpAgent)extension;

            this.txtAgentSecurityToken.Text = remoteAgent.SecurityToken;
            this.txtHostName.Text = remoteAgent.HostName;
            this.txtPortNumber.Text = remoteAgent.PortNumber.ToString();
            this.chkUseSsl.Checked = remoteAgent.UseSsl;
            this.chkIgnoreCertificateErrors.Checked = remoteAgent.IgnoreCertificateErrors;
        }
        public override AgentBase CreateFromForm()
        {
            this.EnsureChildControls();

            var remoteAgent = new TcpAgent();
            remoteAgent.SecurityToken = this.txtAgentSecurityToken.Text;
            // Only the host name is trimmed; the token is stored exactly as typed.
            remoteAgent.HostName = this.txtHostName.Text.Trim();
            // Falls back to TcpAgent.DefaultPortNumber whenever ParseInt yields null, so a blank
            // port field means the default; no range check is made here.
            remoteAgent.PortNumber = Privobex.AH.ParseInt(this.txtPortNumber.Text) ?? TcpAgent.DefaultPortNumber;
            remoteAgent.UseSsl = this.chkUseSsl.Checked;
            remoteAgent.IgnoreCertificateErrors = this.chkIgnoreCertificateErrors.Checked;

            return remoteAgent;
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

            this.chkUseSsl = new CheckBox()
            {
                Text = "Use SSL"
            };
            this.chkIgnoreCertificateErrors = new CheckBox()
            {
                Text = "Ignore certificate errors"
            };

            // Wrapper div for the certificate-errors checkbox, which BindVisibility ties to the
            // SSL checkbox.
            var sslTabControl = new Div(this.chkIgnoreCertificateErrors)
            {
                ID = "ctlIgnoreCertificateErrors"
            };

            this.txtAgentSecurityToken = new ValidatingTextBox
            {
                Width = 250,
                DefaultText = "token not required"
            };

            // CausesValidation is off so the button works while required fields such as the host
            // are still empty.
            var btnGenerateToken = new PostBackButtonLink
            {
                Class = "button solid grey",
                InnerText = "Generate",
                CausesValidation = false
            };
            btnGenerateToken.Click += (s, e) =>
            {
                // Each click replaces the current token with a new GUID string.
                this.txtAgentSecurityToken.Text = Guid.NewGuid().ToString();
            };

            this.Controls.Add(
                new SlimFormField("Host:", this.txtHostName),
                new SlimFormField("Port:", this.txtPortNumber),
                new SlimFormField("Security token:", this.txtAgentSecurityToken, btnGenerateToken)
                {
                    HelpText = "If you have specified an agent security token in the configuration for this remote agent, you must enter its value here in order for BuildMaster to communicate with it."
                },

                new SlimFormField("Options:", new Div(this.chkUseSsl), sslTabControl)
            );

            this.Controls.BindVisibility(this.chkUseSsl, sslTabControl);
        }
    }
}
