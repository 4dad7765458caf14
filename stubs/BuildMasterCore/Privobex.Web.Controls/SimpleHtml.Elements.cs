// Plain stand-in of the host's web controls (Privobex.Web.Controls.SimpleHtml): a text input, preformatted text, italics, a span.
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>A text input posted under its unique id.</summary>
    public partial class SimpleInput : Control, ISimpleControl, IPostBackDataHandler
    {
        public string Value { get; set; }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            this.Value = postCollection[postDataKey];
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        protected override void Render(HtmlTextWriter writer) =>
            writer.Write($"<input type=\"text\" name=\"{this.UniqueID}\" value=\"{HttpUtility.HtmlAttributeEncode(this.Value ?? string.Empty)}\">");
    }

    public partial class Pre : SimpleHtmlElement
    {
        public Pre(params object[] contents) : base("pre", contents) { }

        public string InnerText
        {
            set
            {
                this.Controls.Clear();
                this.Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(value)));
            }
        }
    }

    public partial class I : SimpleHtmlElement
    {
        public I(params object[] contents) : base("i", contents) { }
    }
}

namespace Privobex.Web.Controls.SimpleHtml
{
    public partial class Span : SimpleHtmlElement
    {
        public Span(params object[] contents) : base("span", contents) { }
    }
}
