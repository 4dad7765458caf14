// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): the provider and server pickers of an
// action's form (a path picker of the same form may browse the picked provider), and the browse modes of a path picker.
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Web.Controls
{
    /// <summary>A list of the providers of that type in the store; the id of the chosen one is posted.</summary>
    public partial class ActionProviderPicker : IdListPicker
    {
        public bool AllowNameEntry { get; set; }
        public string ProviderTypeCode { get; set; }
        public int? ProviderId { get => this.SelectedId; set => this.SelectedId = value; }

        protected override IEnumerable<(int Id, string Name)> GetItems() =>
            DB.Providers_GetProviders(this.ProviderTypeCode, null, null).Select(p => (p.Provider_Id, p.Provider_Name));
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
