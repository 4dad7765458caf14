// Plain stand-in of the host's web controls (Privobex.Web.Controls): ASP.NET WebForms controls that render plain HTML.
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    /// <summary>A control that renders itself as HTML without post-back state.</summary>
    public partial interface ISimpleControl
    {
        void RenderControl(HtmlTextWriter writer);
    }

    /// <summary>Texts (HTML-encoded) and controls in a row.</summary>
    public partial class SimplePageControl : Control, ISimpleControl
    {
        public SimplePageControl(params object[] contents) => AddContents(this, contents);

        internal static void AddContents(Control parent, IEnumerable<object> contents)
        {
            foreach (var item in contents ?? new object[0])
                parent.Controls.Add(item as Control ?? new LiteralControl(HttpUtility.HtmlEncode(Convert.ToString(item))));
        }
    }

    public enum InfoBlockType { Information, Error }

    /// <summary>A boxed message with a title.</summary>
    public partial class InfoBlock : Control, ISimpleControl
    {
        private readonly string text;
        public InfoBlock(string text) => this.text = text;

        public string Title { get; set; }
        public InfoBlockType BlockType { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write($"<div class=\"info-block {this.BlockType.ToString().ToLowerInvariant()}\">");
            if (!string.IsNullOrEmpty(this.Title))
                writer.Write($"<strong>{HttpUtility.HtmlEncode(this.Title)}</strong> ");
            writer.Write(HttpUtility.HtmlEncode(this.text) + "</div>");
        }
    }

    /// <summary>A text box with a placeholder (DefaultText) and the checks the browser applies: required, a data type,
    /// a regular expression.</summary>
    public partial class ValidatingTextBox : TextBox
    {
        public bool Required { get; set; }
        public string DefaultText { get; set; }
        public ValidationDataType Type { get; set; }
        public string ValidationExpression { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (!string.IsNullOrEmpty(this.DefaultText))
                writer.AddAttribute("placeholder", this.DefaultText);
            if (this.Required)
                writer.AddAttribute("required", "required");
            if (this.Type != ValidationDataType.String)
                writer.AddAttribute("data-type", this.Type.ToString());
            if (!string.IsNullOrEmpty(this.ValidationExpression))
                writer.AddAttribute("pattern", this.ValidationExpression);
        }
    }

    /// <summary>A box of tags picked from <see cref="Tags"/>; the selection is posted as one comma-separated value.</summary>
    public partial class TagTextBox : WebControl, IPostBackDataHandler
    {
        public TagTextBox() : base(HtmlTextWriterTag.Input)
        {
        }

        public TagTextBox(IEnumerable<string> tags) : this() => this.Tags = tags;

        public IEnumerable<string> Tags { get; set; }
        public List<string> SelectedTags { get; } = new List<string>();
        public bool AllowTagCreation { get; set; }
        public string DefaultText { get; set; }
        /// <summary>Attributes written on the input as given; a name here is the one the selection is posted under.</summary>
        public new Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            this.SelectedTags.Clear();
            this.SelectedTags.AddRange((postCollection[postDataKey] ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(t => t.Trim()));
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute("type", "text");
            writer.AddAttribute("name", this.Attributes.TryGetValue("name", out var name) ? name : this.UniqueID);
            writer.AddAttribute("value", string.Join(",", this.SelectedTags));
            if (!string.IsNullOrEmpty(this.DefaultText))
                writer.AddAttribute("placeholder", this.DefaultText);
            writer.AddAttribute("data-tags", string.Join(",", this.Tags ?? new string[0]));
            if (this.AllowTagCreation)
                writer.AddAttribute("data-allow-new", "true");
            foreach (var a in this.Attributes.Where(a => !string.Equals(a.Key, "name", StringComparison.OrdinalIgnoreCase)))
                writer.AddAttribute(a.Key, a.Value);
        }
    }
}

namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>An HTML element with texts (HTML-encoded) and controls inside.</summary>
    public abstract partial class SimpleHtmlElement : Control, ISimpleControl
    {
        private readonly string tag;
        protected readonly Dictionary<string, string> attributes = new Dictionary<string, string>();

        protected SimpleHtmlElement(string tag, params object[] contents)
        {
            this.tag = tag;
            SimplePageControl.AddContents(this, contents);
        }

        public string Style { get => this.Attribute("style"); set => this.attributes["style"] = value; }
        protected string Attribute(string name) => this.attributes.TryGetValue(name, out var v) ? v : null;

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<" + this.tag);
            foreach (var a in this.attributes.Where(a => a.Value != null))
                writer.Write($" {a.Key}=\"{HttpUtility.HtmlAttributeEncode(a.Value)}\"");
            writer.Write(">");
            this.RenderChildren(writer);
            if (this.tag != "img")
                writer.Write("</" + this.tag + ">");
        }
    }

    public partial class Div : SimpleHtmlElement
    {
        public Div(params object[] contents) : base("div", contents) { }
    }

    public partial class A : SimpleHtmlElement
    {
        public A(string href, params object[] contents) : base("a", contents) => this.attributes["href"] = href;
    }

    public partial class Img : SimpleHtmlElement
    {
        public Img(string src) : base("img") => this.attributes["src"] = src;
    }
}
