/*
 * A web form editor for an SSH agent that maps host, port, user name, temp path and one of three
 * authentication modes between form controls and an SshAgent. CreateChildControls builds the
 * controls, and BindToForm and CreateFromForm call EnsureChildControls first so those controls
 * exist before being read or written. The mode drop-down decides which credential fields
 * CreateFromForm copies into the agent and which checks run before save. Through emitted jQuery,
 * it also decides which fields are shown in the browser.
 */
using System;
using System.Security.Permissions;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.IO;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Agents.Ssh
{
    using Privobex.BuildMaster.Extensibility.Agents.Synchronous;

    internal sealed class SshAgentEditor : AgentEditorBase
    {
        #region Controls

        private ValidatingTextBox txtAgentHostName;
        private ValidatingTextBox txtPort;
        private ValidatingTextBox txtUserName;
        private PasswordTextBox txtPassword;
        private ValidatingTextBox txtAgentTempPath;
        private DropDownList ddlAuthenticationMode;
        private SourceControlFileFolderPicker txtKeyFileName;
        private ValidatingTextBox txtKey;
        private ValidatingTextBox txtPassphrase;

        #endregion

        public SshAgentEditor()
        {
            // Hooks the pre-save check so mode-specific fields are checked on top of each
            // control's own Required setting.
            this.ValidateBeforeSave += this.SshAgentEditor_ValidateBeforeSave;
        }

        /// <summary>
        /// Fills every credential box regardless of mode, so switching modes in the browser still
        /// shows previously stored values.
        /// </summary>
        public override void BindToForm(AgentBase extension)
        {
            this.EnsureChildControls();

            var agent = (SshAgent)extension;

            this.txtAgentHostName.Text = agent.AgentHostName;
            this.txtPort.Text = agent.Port.ToString();
            this.txtUserName.Text = agent.UserName;
            this.txtPassword.Text = agent.Password;
            this.txtAgentTempPath.Text = agent.AgentTempPath;
            this.txtKeyFileName.Text = agent.PrivateKeyFile;
            this.txtKey.Text = agent.PrivateKey;
            this.txtPassphrase.Text = agent.PrivateKeyPassPhrase;

            // A key file takes precedence over a direct key, and password is the fallback; for
            // example, an agent with both PrivateKeyFile and PrivateKey set opens in "keyfile"
            // mode.
            if (!string.IsNullOrEmpty(agent.PrivateKeyFile))
                this.ddlAuthenticationMode.SelectedValue = "keyfile";
            
            else if (!string.IsNullOrEmpty(agent.PrivateKey))
                this.ddlAuthenticationMode.SelectedValue = "key";

            else
                this.ddlAuthenticationMode.SelectedValue = "password";
        }
        /// <summary>
        /// Only the credential fields of the selected mode are copied, so values typed into hidden
        /// fields of other modes are dropped; the user name is kept in every mode.
        /// </summary>
        public override AgentBase CreateFromForm()
        {
            this.EnsureChildControls();

            var agent = new SshAgent()
            {
                AgentHostName = this.txtAgentHostName.Text.Trim(),
                Port = this.txtPort.Text.ParseInt() ?? 22,
                UserName = this.txtUserName.Text,
                AgentTempPath = this.txtAgentTempPath.Text
            };

            if (this.ddlAuthenticationMode.SelectedValue == "password")
            {
                agent.Password = this.txtPassword.Text;
            }
            else if (this.ddlAuthenticationMode.SelectedValue == "keyfile")
            {
                agent.PrivateKeyFile = this.txtKeyFileName.Text;
                agent.PrivateKeyPassPhrase = this.txtPassphrase.Text;
            }
            else if (this.ddlAuthenticationMode.SelectedValue == "key")
            {
                agent.PrivateKey = this.txtKey.Text;
                agent.PrivateKeyPassPhrase = this.txtPassphrase.Text;
            }

            return agent;
        }

        protected override void CreateChildControls()
        {
            this.txtAgentHostName = new ValidatingTextBox
            {
                Width = 300,
                Required = true
            };
            this.txtPort = new ValidatingTextBox
            {
                Width = 75,
                DefaultText = "22"
            };
            this.txtUserName = new ValidatingTextBox
            {
                Width = 300,
                Required = true
            };
            // The password is optional at control level because it is only needed in password
            // mode, and key modes hide it.
            this.txtPassword = new PasswordTextBox
            {
                ID = "txtPassword",
                Width = 270,
                Required = false
            };
            this.txtAgentTempPath = new ValidatingTextBox
            {
                Width = 300,
                Required = true
            };

            // Optional here because only key-file mode needs it; the pre-save check enforces it in
            // that mode.
            this.txtKeyFileName = new SourceControlFileFolderPicker
            {
                ServerId = 1,
                Required = false
            };

            this.txtKey = new ValidatingTextBox
            {
                Width = 300,
                Required = false,
                Rows = 10,
                TextMode = TextBoxMode.MultiLine
            };
            this.txtPassphrase = new ValidatingTextBox
            {
                Width = 300,
                Required = false
            };

            // The item values "password", "keyfile" and "key" are the strings compared in
            // BindToForm, CreateFromForm, the save check and the emitted script, so they must
            // match in all four places.
            this.ddlAuthenticationMode = new DropDownList
            {
                ID = "ddlAuthenticationMode",
                Items =
                {
                    new ListItem("User Name and Password", "password"),
                    new ListItem("Private Key File", "keyfile"),
                    new ListItem("Private Key (Direct Entry)", "key"),
                }
            };

            // These wrapper fields are kept in variables because the script below needs their
            // ClientID values to show or hide whole rows.
            var ctlPassword = new SlimFormField("Password:", this.txtPassword)
            {
                ID = "ctlPassword"
            };
            var ctlKeyFileName = new SlimFormField("Private key file:", this.txtKeyFileName)
            {
                ID = "ctlPrivateKeyFile"
            };
            var ctlKey = new SlimFormField("Private key:", this.txtKey)
            {
                ID = "ctlPrivateKey"
            };
            var ctlPassphrase = new SlimFormField("Passphrase:", this.txtPassphrase)
            {
                ID = "ctlPassphrase"
            };

            this.Controls.Add(
                new SlimFormField("Host:", this.txtAgentHostName),
                new SlimFormField("Port:", this.txtPort),
                new SlimFormField("Authentication mode:", this.ddlAuthenticationMode),
                new SlimFormField("User name:", this.txtUserName),
                ctlPassword,
                ctlKeyFileName,
                ctlKey,
                ctlPassphrase,
                new SlimFormField("Temp path:", this.txtAgentTempPath)
                {
                    HelpText = "The temp path is used as a root directory for application-level working directories during a build. This should be a directory which the connecting user has full access to and a path that is not used by anything else on the system. For example, /tmp/buildmaster"
                },
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // Plain WriteLine calls without arguments are not run through formatting, so
                    // the single braces in these script lines are emitted as written.
                    w.WriteLine("var updateFields = function(mode) {");
                    w.WriteLine("  if(mode == 'password') {");
                    w.WriteLine("    $('#{0}').show();", ctlPassword.ClientID);
                    w.WriteLine("    $('#{0}').hide();", ctlKeyFileName.ClientID);
                    w.WriteLine("    $('#{0}').hide();", ctlKey.ClientID);
                    w.WriteLine("    $('#{0}').hide();", ctlPassphrase.ClientID);
                    w.WriteLine("  } else if(mode == 'keyfile') {");
                    w.WriteLine("    $('#{0}').hide();", ctlPassword.ClientID);
                    w.WriteLine("    $('#{0}').show();", ctlKeyFileName.ClientID);
                    w.WriteLine("    $('#{0}').hide();", ctlKey.ClientID);
                    w.WriteLine("    $('#{0}').show();", ctlPassphrase.ClientID);
                    w.WriteLine("  } else if(mode == 'key') {");
                    w.WriteLine("    $('#{0}').hide();", ctlPassword.ClientID);
                    w.WriteLine("    $('#{0}').hide();", ctlKeyFileName.ClientID);
                    w.WriteLine("    $('#{0}').show();", ctlKey.ClientID);
                    w.WriteLine("    $('#{0}').show();", ctlPassphrase.ClientID);
                    w.WriteLine("  }");
                    w.WriteLine("};");
                    // Applies the current selection once on page load, so the right fields show
                    // before any change event fires.
                    w.WriteLine("updateFields($('#{0}').val());", this.ddlAuthenticationMode.ClientID);
                    // This line has a format argument, so the brace is doubled to emit a single
                    // "{" after substitution.
                    w.WriteLine("$('#{0}').change(function() {{", this.ddlAuthenticationMode.ClientID);
                    w.WriteLine("  updateFields($(this).val());");
                    w.WriteLine("});");
                })
            );
        }

        /// <summary>
        /// Only the two key modes are checked; password mode and any other value leave the event
        /// arguments untouched, so the save proceeds.
        /// </summary>
        private void SshAgentEditor_ValidateBeforeSave(object sender, ValidationEventArgs<AgentBase> e)
        {
            var item = this.ddlAuthenticationMode.SelectedValue;
            if (item == "keyfile")
            {
                // An empty key file name is a critical result, since key-file mode has no other
                // credential to use.
                if (string.IsNullOrEmpty(this.txtKeyFileName.Text))
                {
                    e.Message = "Key file name must be specified.";
                    e.ValidLevel = Privobex.BuildMaster.Web.Controls.Extensions.ValidationLevel.Critical;
                }
                else if (!File.Exists(this.txtKeyFileName.Text))
                {
                    e.Message = string.Format("Key file {0} could not be found on the BuildMaster server.", this.txtKeyFileName.Text);
                    e.ValidLevel = Privobex.BuildMaster.Web.Controls.Extensions.ValidationLevel.Warning;
                }
            }
            else if (item == "key")
            {
                // Direct-entry mode needs the key text itself; an empty box is critical, while the
                // passphrase may stay empty.
                if (string.IsNullOrEmpty(this.txtKey.Text))
                {
                    e.Message = "Private key must be specified.";
                    e.ValidLevel = Privobex.BuildMaster.Web.Controls.Extensions.ValidationLevel.Critical;
                }
            }
        }
    }
}
