// Plain stand-in of the host's web controls (Privobex.Web.Controls): the controls of the agent editors.
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    /// <summary>A text box whose value is not written back into the page.</summary>
    public partial class PasswordTextBox : TextBox
    {
        public PasswordTextBox() => this.TextMode = TextBoxMode.Password;

        public bool Required { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (this.Required)
                writer.AddAttribute("required", "required");
        }
    }

}

namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>A link styled as a button that posts the page back and raises Click.</summary>
    public partial class PostBackButtonLink : Control, IPostBackEventHandler
    {
        public string Class { get; set; }
        public string InnerText { get; set; }
        public bool CausesValidation { get; set; } = true;

        public event EventHandler Click;

        public void RaisePostBackEvent(string eventArgument) => this.Click?.Invoke(this, EventArgs.Empty);

        protected override void Render(HtmlTextWriter writer) => writer.Write(
            $"<a class=\"{HttpUtility.HtmlAttributeEncode(this.Class)}\" href=\"javascript:__doPostBack('{this.UniqueID}', '')\">{HttpUtility.HtmlEncode(this.InnerText)}</a>");
    }
}

namespace Privobex.Web.Controls.SummaryView { internal static class NamespaceMarker { } }
