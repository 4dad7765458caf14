// Plain stand-in of the host's web controls (Privobex.Web.Controls): the controls of the promotion requirement editors.
using System.Collections.Specialized;
using System.Globalization;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    public partial class ValidatingTextBox
    {
        private IEnumerable<string> autoCompleteValues;

        /// <summary>Values the browser offers as the user types (a datalist).</summary>
        public IEnumerable<string> AutoCompleteValues
        {
            get => this.autoCompleteValues;
            set => this.autoCompleteValues = value?.ToList();
        }

        protected override void Render(HtmlTextWriter writer)
        {
            if (this.autoCompleteValues != null)
                this.Attributes["list"] = this.ClientID + "_values";
            base.Render(writer);
            if (this.autoCompleteValues == null)
                return;
            writer.Write($"<datalist id=\"{this.ClientID}_values\">");
            foreach (var value in this.autoCompleteValues)
                writer.Write($"<option value=\"{System.Web.HttpUtility.HtmlAttributeEncode(value)}\"></option>");
            writer.Write("</datalist>");
        }
    }

    /// <summary>A time of day (HH:mm); empty is no time.</summary>
    public partial class TimePicker : WebControl, IPostBackDataHandler
    {
        public TimePicker() : base(HtmlTextWriterTag.Input)
        {
        }

        public TimeSpan? TimeFromMidnight { get; set; }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            var text = postCollection[postDataKey];
            this.TimeFromMidnight = string.IsNullOrWhiteSpace(text) ? null : TimeSpan.ParseExact(text.Trim(), @"h\:mm", CultureInfo.InvariantCulture);
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute("type", "time");
            writer.AddAttribute("name", this.UniqueID);
            writer.AddAttribute("value", this.TimeFromMidnight?.ToString(@"hh\:mm", CultureInfo.InvariantCulture) ?? string.Empty);
        }
    }

    /// <summary>Texts and controls in a row, with no element of its own.</summary>
    public partial class SimpleVirtualCompositeControl : SimplePageControl
    {
        public SimpleVirtualCompositeControl(params object[] contents) : base(contents)
        {
        }
    }
}

namespace Privobex.Web.Controls.SimpleHtml
{
    public partial class P : SimpleHtmlElement
    {
        public P(params object[] contents) : base("p", contents) { }
    }
}
