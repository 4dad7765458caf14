// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the source and target
// directory fields the page shows around an action's editor, the plan the action is in, and the path box of a source
// control repository.
using System.Web.UI;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class ActionEditorBase
    {
        /// <summary>The plan the action is in (a new plan, with no deployable, until the page sets it).</summary>
        public DeploymentPlans Plan { get; set; } = new();

        public virtual string SourceDirectoryLabel => "Source directory:";
        public virtual bool DisplayTargetDirectory => false;
        public virtual string TargetDirectoryLabel => "Target directory:";

        /// <summary>Asks the page to load the script (a script tag before the editor's markup).</summary>
        protected void IncludeClientResourceInPage(JavascriptResource resource) =>
            this.Controls.AddAt(0, new LiteralControl($"<script src=\"{System.Web.HttpUtility.HtmlAttributeEncode(resource.Url)}\"></script>"));
    }

    /// <summary>A path in a source control repository; the browser lists the paths of the provider chosen in the control
    /// named by BindToControlId.</summary>
    public partial class ScmBrowserTextBox : ValidatingTextBox
    {
        public string BindToControlId { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (this.BindToControlId != null)
                writer.AddAttribute("data-provider-control", this.BindToControlId);
        }
    }

    /// <summary>A link that opens its page in a pop-up window.</summary>
    public partial class PopupHyperlink : Control
    {
        public string InnerText { get; set; }
        public string Href { get; set; }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.AddAttribute(HtmlTextWriterAttribute.Id, this.ClientID);
            writer.AddAttribute(HtmlTextWriterAttribute.Href, this.Href);
            writer.AddAttribute("target", "_blank");
            writer.RenderBeginTag(HtmlTextWriterTag.A);
            writer.WriteEncodedText(this.InnerText ?? string.Empty);
            writer.RenderEndTag();
        }
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    public partial class DeploymentPlans
    {
        public string Deployable_Name { get; set; }
    }
}
