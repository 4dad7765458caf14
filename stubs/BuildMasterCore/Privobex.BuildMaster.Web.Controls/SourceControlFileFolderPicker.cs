// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): a path on a server, typed in.
namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>A file or folder path on the server ServerId names (the browse dialog is the server's page).</summary>
    public partial class SourceControlFileFolderPicker : Privobex.Web.Controls.ValidatingTextBox
    {
        protected override void AddAttributesToRender(System.Web.UI.HtmlTextWriter writer)
        {
            base.AddAttributesToRender(writer);
            writer.AddAttribute("data-server-id", this.ServerId?.ToString());
        }
    }
}
