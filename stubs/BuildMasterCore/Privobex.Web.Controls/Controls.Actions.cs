// Plain stand-in of the host's web controls (Privobex.Web.Controls): the controls of the legacy action editors, and the
// HTML writer of the documents actions write.
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    public sealed partial class SelectListItem
    {
        public SelectListItem(string text, string value)
        {
            this.Text = text;
            this.Value = value;
        }
        public string Text { get; }
        public string Value { get; }
    }

    /// <summary>A drop-down list; the selected value is posted under its name.</summary>
    public partial class SelectList : WebControl, IPostBackDataHandler
    {
        public SelectList() : base(HtmlTextWriterTag.Select)
        {
        }

        public SelectList(IEnumerable<SelectListItem> items) : this() => this.Items.AddRange(items);

        public List<SelectListItem> Items { get; } = new();
        /// <summary>The selected value; the first item's when none was selected.</summary>
        public string SelectedValue
        {
            get => this.selectedValue ?? this.Items.FirstOrDefault()?.Value;
            set => this.selectedValue = value;
        }
        private string selectedValue;

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            this.SelectedValue = postCollection[postDataKey];
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute("name", this.UniqueID);
        }

        protected override void RenderContents(HtmlTextWriter writer)
        {
            foreach (var item in this.Items)
                writer.Write($"<option value=\"{HttpUtility.HtmlAttributeEncode(item.Value)}\"{(item.Value == this.SelectedValue ? " selected=\"selected\"" : string.Empty)}>{HttpUtility.HtmlEncode(item.Text)}</option>");
        }
    }

    /// <summary>Text that is already HTML.</summary>
    public sealed partial class LiteralHtml
    {
        private readonly string html;
        public LiteralHtml(string html) => this.html = html;
        public static implicit operator LiteralHtml(string html) => new(html);
        public static implicit operator string(LiteralHtml html) => html?.html;
        public override string ToString() => this.html;
    }
}

namespace Privobex.Web
{
    /// <summary>A path on the server, typed in (the browser's file picker is not part of the stand-in).</summary>
    public partial class FileBrowserTextBox : Privobex.Web.Controls.ValidatingTextBox
    {
        public bool IncludeFiles { get; set; }
    }
}
