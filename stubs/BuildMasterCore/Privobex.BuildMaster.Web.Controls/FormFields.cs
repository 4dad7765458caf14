// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): groups of labelled form fields, and
// the path box of a file on a server.
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>A titled group of fields, with a description.</summary>
    public partial class FormFieldGroup : Control
    {
        private readonly string title, description;

        public FormFieldGroup(string title, string description, bool wide, params FormField[] fields)
        {
            this.title = title;
            this.description = description;
            foreach (var f in fields)
                this.Controls.Add(f);
        }

        public ControlCollection FormFields => this.Controls;

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write($"<fieldset><legend>{HttpUtility.HtmlEncode(this.title)}</legend><p>{HttpUtility.HtmlEncode(this.description)}</p>");
            this.RenderChildren(writer);
            writer.Write("</fieldset>");
        }
    }

    public abstract partial class FormField : Control
    {
    }

    public partial class StandardFormField : FormField
    {
        private readonly string label;

        public StandardFormField(string label, params Control[] controls)
        {
            this.label = label;
            foreach (var c in controls)
                this.Controls.Add(c);
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write($"<div class=\"form-field\"><label>{HttpUtility.HtmlEncode(this.label)}</label>");
            this.RenderChildren(writer);
            writer.Write("</div>");
        }
    }

    /// <summary>A path on a server (ServerId), typed in.</summary>
    public partial class SourceControlFileFolderPicker : ValidatingTextBox
    {
        public int? ServerId { get; set; }
    }
}
