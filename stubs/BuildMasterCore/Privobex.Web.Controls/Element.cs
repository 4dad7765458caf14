// Plain stand-in of the host's web controls (Privobex.Web.Controls): an HTML element with attributes and contents.
using System.Web;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    public partial class Element : Control, ISimpleControl
    {
        private readonly string tagName;

        public Element(string tagName, params object[] contents)
        {
            this.tagName = tagName;
            foreach (var attribute in contents.OfType<ElementAttribute>())
                this.Attributes[attribute.Name] = attribute.Value;
            SimplePageControl.AddContents(this, contents.Where(c => c is not ElementAttribute));
        }

        public Dictionary<string, string> Attributes { get; } = new();

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<" + this.tagName + string.Concat(this.Attributes.Select(a => $" {a.Key}=\"{HttpUtility.HtmlAttributeEncode(a.Value)}\"")) + ">");
            this.RenderChildren(writer);
            writer.Write("</" + this.tagName + ">");
        }
    }

    public sealed partial class ElementAttribute
    {
        public ElementAttribute(string name, string value)
        {
            this.Name = name;
            this.Value = value;
        }

        public string Name { get; }
        public string Value { get; }
    }
}

namespace Privobex.BuildMaster.Web.Controls.Plans
{
    using System.Reflection;
    using Privobex.Web.Controls;

    /// <summary>The editor of one argument of an operation in the plan editor.</summary>
    public abstract partial class OperationArgumentEditor
    {
        protected OperationArgumentEditor(PropertyInfo property) => this.Property = property;

        public PropertyInfo Property { get; }

        protected abstract ISimpleControl BuildEditorHtml();
    }
}
