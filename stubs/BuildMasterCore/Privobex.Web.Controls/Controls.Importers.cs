// Plain stand-in of the host's web controls (Privobex.Web.Controls): the controls of the build importer editors.
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    public partial class SelectListItem
    {
        public SelectListItem(string text, string value)
        {
            this.Text = text;
            this.Value = value;
        }

        public string Text { get; }
        public string Value { get; }
    }

    /// <summary>A drop-down list; as in a browser, the first item is the selected one until another is chosen.</summary>
    public partial class SelectList : WebControl, IPostBackDataHandler
    {
        private string selectedValue;

        public SelectList() : base(HtmlTextWriterTag.Select)
        {
        }

        public List<SelectListItem> Items { get; } = new List<SelectListItem>();

        public string SelectedValue
        {
            get => this.selectedValue ?? this.Items.FirstOrDefault()?.Value;
            set => this.selectedValue = value;
        }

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
                writer.Write($"<option value=\"{HttpUtility.HtmlAttributeEncode(item.Value)}\"{(item.Value == this.SelectedValue ? " selected" : null)}>{HttpUtility.HtmlEncode(item.Text)}</option>");
        }
    }

    /// <summary>Script that the page runs once the document is ready.</summary>
    public partial class RenderJQueryDocReadyDelegator : Control
    {
        private readonly Action<HtmlTextWriter> render;
        public RenderJQueryDocReadyDelegator(Action<HtmlTextWriter> render) => this.render = render;

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<script>$(function(){");
            this.render(writer);
            writer.Write("});</script>");
        }
    }
}
