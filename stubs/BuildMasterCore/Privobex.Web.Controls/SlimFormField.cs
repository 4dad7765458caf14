// Plain stand-in of the host's web controls (Privobex.Web.Controls): a labelled row of an editor form.
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    public partial class SlimFormField : Control
    {
        private readonly string label;

        public SlimFormField(string label, params Control[] controls)
        {
            this.label = label;
            foreach (var c in controls)
                this.Controls.Add(c);
        }

        public string HelpText { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write($"<div class=\"slim-form-field\"><label>{HttpUtility.HtmlEncode(this.label)}</label><div class=\"field\">");
            this.RenderChildren(writer);
            writer.Write("</div>");
            if (!string.IsNullOrEmpty(this.HelpText))
                writer.Write($"<div class=\"help\">{HttpUtility.HtmlEncode(this.HelpText)}</div>");
            writer.Write("</div>");
        }
    }
}
