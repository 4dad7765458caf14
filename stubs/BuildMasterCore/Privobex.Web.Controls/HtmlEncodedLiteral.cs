// Plain stand-in of the host's web controls (Privobex.Web.Controls): text written HTML-encoded.
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    public partial class HtmlEncodedLiteral : Control
    {
        public HtmlEncodedLiteral(string text) => this.Text = text;
        public string Text { get; set; }
        protected override void Render(HtmlTextWriter writer) => writer.Write(HttpUtility.HtmlEncode(this.Text));
    }
}
