// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): a boxed message in an editor form.
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls
{
    public partial class InfoBox : Control, ISimpleControl
    {
        public enum InfoBoxTypes { Information, Warning, Error, Plain }

        public InfoBoxTypes BoxType { get; set; }

        public static InfoBox Warning(params object[] contents)
        {
            var box = new InfoBox { BoxType = InfoBoxTypes.Warning };
            SimplePageControl.AddContents(box, contents);
            return box;
        }

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write($"<div class=\"info-box {this.BoxType.ToString().ToLowerInvariant()}\">");
            this.RenderChildren(writer);
            writer.Write("</div>");
        }
    }
}
