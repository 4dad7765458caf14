// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): not the real server.
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>A select of rows of the store; the id of the chosen one is posted.</summary>
    public abstract partial class IdListPicker : WebControl, IPostBackDataHandler
    {
        protected IdListPicker() : base(HtmlTextWriterTag.Select)
        {
        }

        protected int? SelectedId { get; set; }

        /// <summary>The rows to choose from, as id and name.</summary>
        protected abstract IEnumerable<(int Id, string Name)> GetItems();

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            this.SelectedId = AH.ParseInt(postCollection[postDataKey]);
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
            foreach (var item in this.GetItems())
                writer.Write($"<option value=\"{item.Id}\"{(item.Id == this.SelectedId ? " selected" : null)}>{HttpUtility.HtmlEncode(item.Name)}</option>");
        }
    }

    /// <summary>A list of the servers of the store; the id of the chosen one is posted.</summary>
    public partial class ServerPicker : IdListPicker
    {
        public int? ServerId { get => this.SelectedId; set => this.SelectedId = value; }

        protected override IEnumerable<(int Id, string Name)> GetItems() => DB.Servers_GetServers().Select(s => (s.Server_Id, s.Server_Name));
    }
}
