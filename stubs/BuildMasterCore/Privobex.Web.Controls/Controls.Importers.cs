// Plain stand-in of the host's web controls (Privobex.Web.Controls): the controls of the build importer editors.
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Privobex.Web.Controls
{
    /// <summary>Script that the page runs once the document is ready.</summary>
    public partial class RenderJQueryDocReadyDelegator : Control
    {
        private readonly Action<System.IO.TextWriter> render;
        public RenderJQueryDocReadyDelegator(Action<System.IO.TextWriter> render) => this.render = render;

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<script>$(function(){");
            this.render(writer);
            writer.Write("});</script>");
        }
    }
}
