// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): not the real server.
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>A list of the servers of the store; the id of the chosen one is posted.</summary>
    public partial class ServerPicker : WebControl, IPostBackDataHandler
    {
        public ServerPicker() : base(HtmlTextWriterTag.Select)
        {
        }

        public int? ServerId { get; set; }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            this.ServerId = AH.ParseInt(postCollection[postDataKey]);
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
            foreach (var s in DB.Servers_GetServers())
                writer.Write($"<option value=\"{s.Server_Id}\"{(s.Server_Id == this.ServerId ? " selected" : null)}>{HttpUtility.HtmlEncode(s.Server_Name)}</option>");
        }
    }
}
