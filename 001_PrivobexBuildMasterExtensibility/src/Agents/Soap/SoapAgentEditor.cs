/*
 * Edits a SOAP agent's host, port, HTTPS option and security token. CreateChildControls builds the
 * fields and BindToForm copies a stored agent into them. CreateFromForm builds a new agent from
 * the posted values, strips any scheme from the host and turns on HTTPS when the host had an https
 * prefix.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    internal sealed class SoapAgentEditor : AgentEditorBase
    {
        private ValidatingTextBox txtAgentSecurityToken;
        private ValidatingTextBox txtHostName;
        private ValidatingTextBox txtPortNumber;
        private CheckBox chkUseHttps;

        public override void BindToForm(BuildMasterAgent extension)
        {
            // Relies on CreateChildControls having already built the fields, and on the extension
            // being a SoapAgent.
            var controller = (SoapAgent)extension;

            this.txtHostName.Text = controller.HostName;
            this.chkUseHttps.Checked = controller.UseHttps;
            this.txtPortNumber.Text = controller.PortNumber.ToString();
            this.txtAgentSecurityToken.Text = controller.AgentSecurityToken;
        }
        public override BuildMasterAgent CreateFromForm()
        {
            string hostName;
            // Strips a scheme prefix, without regard to case, so a pasted URL becomes a bare host.
            if (this.txtHostName.Text.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
                hostName = this.txtHostName.Text.Substring("http://".Length);
            else if (this.txtHostName.Text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                hostName = this.txtHostName.Text.Substring("https://".Length);
            else
                hostName = this.txtHostName.Text;

            return new SoapAgent
            {
                AgentSecurityToken = this.txtAgentSecurityToken.Text,
                HostName = hostName.Trim(),
                UseHttps = this.chkUseHttps.Checked || this.txtHostName.Text.StartsWith("https://", StringComparison.OrdinalIgnoreCase),
                PortNumber = AH.ParseInt(this.txtPortNumber.Text) ?? SoapAgent.DefaultPortNumber
            };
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
                Type = ValidationDataType.Integer,
                DefaultText = "(default)"
            };
            this.chkUseHttps = new CheckBox
            {
                Text = "Use SSL",
                Checked = false
            };

            this.txtAgentSecurityToken = new ValidatingTextBox
            {
                Width = 250,
                DefaultText = "token not required"
            };
            // CausesValidation is off, so generating a token posts back without requiring the Host
            // field to be filled.
            var generateSecurityTokenButton = new PostBackButtonLink
            {
                Class = "button solid grey",
                InnerText = "Generate",
                CausesValidation = false
            };
            // Replaces the token box text with a new GUID string.
            generateSecurityTokenButton.Click += (s, e) => this.txtAgentSecurityToken.Text = Guid.NewGuid().ToString();

            // The fields render in this order: host, port, token with its Generate button, then
            // the HTTPS option.
            this.Controls.Add(
                new SlimFormField("Host:", this.txtHostName),
                new SlimFormField("Port:", this.txtPortNumber),
                new SlimFormField("Security token:", this.txtAgentSecurityToken, new LiteralControl("&nbsp;"), generateSecurityTokenButton)
                {
                    HelpText = "If you have specified an agent security token in the configuration for this remote agent, you must enter its value here in order for BuildMaster to communicate with it."
                },
                new SlimFormField("Options:", this.chkUseHttps)
            );
        }
    }
}
