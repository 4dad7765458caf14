// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): the provider and server pickers of an
// action's form (a path picker of the same form may browse the picked provider), and the browse modes of a path picker.
using System.Collections.Specialized;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>A list of the providers of that type in the store; the id of the chosen one is posted.</summary>
    public partial class ActionProviderPicker : WebControl, IPostBackDataHandler
    {
        public ActionProviderPicker() : base(HtmlTextWriterTag.Select)
        {
        }

        public bool AllowNameEntry { get; set; }
        public string ProviderTypeCode { get; set; }
        public int? ProviderId { get; set; }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            this.ProviderId = AH.ParseInt(postCollection[postDataKey]);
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
            foreach (var p in DB.Providers_GetProviders(this.ProviderTypeCode, null, null))
                writer.Write($"<option value=\"{p.Provider_Id}\"{(p.Provider_Id == this.ProviderId ? " selected" : null)}>{HttpUtility.HtmlEncode(p.Provider_Name)}</option>");
        }
    }

    /// <summary>The server an action runs on.</summary>
    public partial class ActionServerPicker : ServerPicker
    {
    }

    public partial class SourceControlFileFolderPicker
    {
        /// <summary>Browses the provider of the form's ActionProviderPicker.</summary>
        public bool BindToActionSourceControlProvider { get; set; }
        public SourceControlBrowser.DisplayModes DisplayMode { get; set; }
    }

    public partial class SourceControlBrowser
    {
        public enum DisplayModes { Folders, FilesFolders }
    }
}
