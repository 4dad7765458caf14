/*
 * Builds the editor for private-key credentials, which shows a user-name input, an optional
 * read-only public-key display and a fixed private-key field. CreateEditorControl assigns all
 * three fields, so BindToInstance and WriteToInstance depend on it having run first. Binding fills
 * the controls from a PrivateKeyCredentials, and writing copies only the user name back.
 */
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Credentials
{
    internal sealed class PrivateKeyCredentialsEditor : CredentialsEditor
    {
        private SimpleInput txtUserName;
        private SlimFormField ctlAuthorizedKeysEntryContainer;
        private Pre ctlAuthorizedKeysEntry;

        public override void BindToInstance(object instance)
        {
            // The cast throws if the instance is not a PrivateKeyCredentials.
            var credentials = (PrivateKeyCredentials)instance;
            this.txtUserName.Value = credentials.UserName;
            // A null or empty PublicKey fails this test, and the public-key row is hidden.
            if (credentials.PublicKey?.Length > 0)
            {
                // The text is "ssh-rsa ", a space, then the Base64 form of the raw key bytes.
                this.ctlAuthorizedKeysEntry.InnerText = "ssh-rsa " + System.Convert.ToBase64String(credentials.PublicKey);
            }
            else
            {
                this.ctlAuthorizedKeysEntryContainer.Visible = false;
            }
        }
        public override void WriteToInstance(object instance)
        {
            var credentials = (PrivateKeyCredentials)instance;
            // Only the user name is written back; the displayed public key stays read-only.
            credentials.UserName = this.txtUserName.Value;
        }

        protected override ISimpleControl CreateEditorControl()
        {
            this.txtUserName = new SimpleInput();
            this.ctlAuthorizedKeysEntry = new Pre { Style = "line-height: 150%;" };
            this.ctlAuthorizedKeysEntryContainer = new SlimFormField("Public key:", this.ctlAuthorizedKeysEntry);
            // The private key row holds a fixed "hidden" element, so the key itself is never
            // rendered.
            return new SimpleVirtualCompositeControl(
                new SlimFormField("User name:", this.txtUserName),
                this.ctlAuthorizedKeysEntryContainer,
                new SlimFormField("Private key:", new I("hidden"))
            );
        }
    }
}
