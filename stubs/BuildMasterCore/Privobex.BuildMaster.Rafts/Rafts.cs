// Plain stand-in of the host's rafts (Privobex.BuildMaster.Rafts, Privobex.Extensibility.RaftRepositories): raft items
// are rows of the store's RaftItems table (Application_Id, null for global; RaftItemType_Name; RaftItem_Name;
// Content_Text). An item is named relative to an application; "global::Name" names a global one.
using System.IO;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.Extensibility.RaftRepositories
{
    public enum RaftItemType { Pipeline, Pipelines, Module, OrchestrationPlan, Script, OtterScript, ReleaseTemplate }

    public sealed partial class RaftItem2
    {
        public int? Application_Id { get; set; }
        public string RaftItemType_Name { get; set; }
        public string RaftItem_Name { get; set; }
        public string Content_Text { get; set; }

        public string Content => this.Content_Text;
        public TextReader OpenTextReader() => new StringReader(this.Content_Text ?? string.Empty);
    }
}

namespace Privobex.Extensibility
{
    public static partial class SDK
    {
        /// <summary>The item of that type and name for the application in <paramref name="context"/> (its own, else a global
        /// one), or null.</summary>
        public static RaftItem2 GetRaftItem(RaftItemType type, string name, object context) =>
            Privobex.BuildMaster.Rafts.RaftStore.Find(type, (context as IBuildMasterContext)?.ApplicationId, name);
    }
}

namespace Privobex.BuildMaster.Rafts
{
    using Privobex.BuildMaster.Data;

    /// <summary>The id of a raft item: its application (null for global) and name.</summary>
    public sealed partial class RaftItemId
    {
        private RaftItemId(RaftItemType type, int? applicationId, string name)
        {
            this.ItemType = type;
            this.ApplicationId = applicationId;
            this.ItemName = name;
        }

        public RaftItemType ItemType { get; }
        public int? ApplicationId { get; }
        public string ItemName { get; }

        /// <summary>The id of <paramref name="name"/> relative to the application; null for an empty name.</summary>
        public static RaftItemId TryParse(RaftItemType type, int? applicationId, string name)
        {
            if (string.IsNullOrEmpty(name))
                return null;
            return name.StartsWith("global::", StringComparison.OrdinalIgnoreCase) ? new RaftItemId(type, null, name.Substring("global::".Length)) : new RaftItemId(type, applicationId, name);
        }

        public static RaftItemId TryParse(RaftItemType type, BuildMaster.ApplicationId applicationId, string name) => TryParse(type, (int?)applicationId.Id, name);

        public string ToAppRelativeId(BuildMaster.ApplicationId applicationId) => this.ApplicationId == applicationId.Id ? this.ItemName : this.ToString();
        public override string ToString() => (this.ApplicationId == null ? "global::" : string.Empty) + this.ItemName;
    }

    public sealed partial class RaftItemInfo
    {
        public RaftItemId RaftItemId { get; set; }
    }

    /// <summary>The raft items an application sees.</summary>
    public sealed partial class RaftItemSource : IDisposable
    {
        public RaftItemSource(bool openConnection) { }
        public void Dispose() { }

        public Task<IEnumerable<RaftItemInfo>> GetAllItemsForContextAsync(BuildMaster.ApplicationId applicationId, RaftItemType type) =>
            Task.FromResult(RaftStore.All(type, applicationId.Id).Select(i => new RaftItemInfo { RaftItemId = RaftItemId.TryParse(type, i.Application_Id, i.RaftItem_Name) }));
    }

    internal static partial class RaftStore
    {
        /// <summary>Items of the type that belong to the application or are global.</summary>
        public static IEnumerable<RaftItem2> All(RaftItemType type, int? applicationId) =>
            DB.Rows<RaftItem2>("RaftItems").Where(i => string.Equals(i.RaftItemType_Name, type.ToString(), StringComparison.OrdinalIgnoreCase) && (i.Application_Id == null || i.Application_Id == applicationId));

        public static RaftItem2 Find(RaftItemType type, int? applicationId, string name)
        {
            var id = RaftItemId.TryParse(type, applicationId, name);
            return id == null ? null : All(type, id.ApplicationId)
                .Where(i => string.Equals(i.RaftItem_Name, id.ItemName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(i => i.Application_Id == null)
                .FirstOrDefault(i => id.ApplicationId != null || i.Application_Id == null);
        }
    }
}
