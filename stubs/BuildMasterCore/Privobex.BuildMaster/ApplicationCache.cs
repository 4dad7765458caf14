// Plain stand-in of the host server (Privobex.BuildMaster): application cache and release numbering, read from the store.
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster
{
    public static partial class ApplicationCache
    {
        public static IEnumerable<Applications_Extended> GetApplications(bool includeInactive) => DB.Applications_GetApplications(null, includeInactive);
        public static Applications_Extended GetApplication(int applicationId) => GetApplications(true).FirstOrDefault(a => a.Application_Id == applicationId);
        public static Applications_Extended GetApplication(string applicationName) => GetApplications(true).FirstOrDefault(a => string.Equals(a.Application_Name, applicationName, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The hierarchy of application groups.</summary>
    public sealed partial class ApplicationGroupChain
    {
        private readonly SortedList<int, ApplicationGroups> groups;
        public ApplicationGroupChain(SortedList<int, ApplicationGroups> groups) => this.groups = groups;

        /// <summary>True when <paramref name="groupId"/> is the ancestor group or lies below it.</summary>
        public bool IsDescendantOfGroup(int ancestorGroupId, int groupId)
        {
            for (int? id = groupId; id != null && this.groups.TryGetValue(id.Value, out var group); id = group.Parent_ApplicationGroup_Id)
            {
                if (id == ancestorGroupId)
                    return true;
            }
            return false;
        }
    }

    public static partial class API
    {
        public static partial class Releases
        {
            /// <summary>The release number after <paramref name="lastReleaseNumber"/> in the scheme: the minor part (MajorMinor),
            /// the revision (MajorMinorRevision), or today's date (DateBased).</summary>
            public static string GetNextReleaseNumber(string lastReleaseNumber, string scheme)
            {
                if (string.Equals(scheme, Data.Domains.ReleaseNumberSchemes.DateBased, StringComparison.OrdinalIgnoreCase))
                    return DateTime.Now.ToString("yyyy.MM.dd");
                var parts = (lastReleaseNumber ?? string.Empty).Split('.').Select(p => int.TryParse(p, out int i) ? i : 0).ToList();
                int count = string.Equals(scheme, Data.Domains.ReleaseNumberSchemes.MajorMinorRevision, StringComparison.OrdinalIgnoreCase) ? 3 : 2;
                while (parts.Count < count)
                    parts.Add(0);
                parts = parts.Take(count).ToList();
                parts[count - 1]++;
                return string.Join(".", parts);
            }
        }
    }
}
