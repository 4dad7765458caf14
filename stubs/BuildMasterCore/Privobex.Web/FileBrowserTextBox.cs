// Plain stand-in of the host's web library (Privobex.Web): a path box whose browser lists a server's folders.
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.Web
{
    /// <summary>A path text box; the browser lists the folders of ServerId, or of the server chosen in the control
    /// named by BindToControlId.</summary>
    public partial class FileBrowserTextBox : ValidatingTextBox
    {
        public int? ServerId { get; set; }
        public string BindToControlId { get; set; }

        protected override void AddAttributesToRender(HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            if (this.ServerId != null)
                writer.AddAttribute("data-server-id", this.ServerId.ToString());
            if (this.BindToControlId != null)
                writer.AddAttribute("data-server-control", this.BindToControlId);
        }
    }
}
