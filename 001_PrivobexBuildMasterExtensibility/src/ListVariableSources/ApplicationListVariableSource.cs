/*
 * Lists the names of BuildMaster applications, optionally limited to chosen application groups,
 * keeping only those for which the current web user can perform the Application_Lifecycle task.
 * Group matching ignores case, and an empty or missing filter matches all groups. The description
 * says which groups are used.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Security;
using Privobex.Documentation;
using Privobex.Extensibility.ListVariableSources;
using Privobex.Serialization;
using Privobex.Security;

namespace Privobex.BuildMaster.Extensibility.ListVariableSources
{
    /// <summary>
    /// Datasource that gets Applications.
    /// </summary>
    [DisplayName("Applications")]
    [Description("Applications configured in BuildMaster, optionally filtered by group")]
    [PersistFrom("Privobex.BuildMaster.Extensibility.ListeVariableSources.ApplicationPrivobexListVariableSource,BuildMasterExtensions")]
    public sealed class ApplicationListVariableSource : ListVariableSource
    {
        /// <summary>
        /// Null or empty means no group filtering.
        /// </summary>
        [Persistent]
        [DisplayName("Application group filter")]
        [PlaceholderText("All application groups")]
        public string[] ApplicationGroupFilter { get; set; }

        public override Task<IEnumerable<string>> EnumerateValuesAsync(ValueEnumerationContext context)
        {
            // Case-insensitive set, so a filter of "web" matches the group "Web"; a null filter
            // gives an empty set.
            var appGroups = new HashSet<string>(this.ApplicationGroupFilter ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
            // Applications are included when the set is empty or contains their group name.
            var apps = ApplicationCache.GetApplications(false)
                .Where(a => appGroups.Count == 0 || appGroups.Contains(a.ApplicationGroup_Name))
                .ToList();

            // The result is indexed in the same order as apps, one entry per application.
            var privileges = WebUserContext.CanPerformTasks(apps.Select(a => new ScopedTask(BuildMasterSecuredTask.Application_Lifecycle, a.Application_Id)));

            // The index overload of Where pairs each application with its privilege entry, e.g.
            // apps [A, B, C] with [true, false, true] yield A and C.
            return Task.FromResult(apps.Where((a, i) => privileges[i]).Select(a => a.Application_Name));
        }

        /// <summary>
        /// Shows the filtered groups when any are set, and the all-groups text otherwise.
        /// </summary>
        public override RichDescription GetDescription()
        {
            if (this.ApplicationGroupFilter?.Length > 0)
                return new RichDescription("Applications in ", new ListHilite(this.ApplicationGroupFilter), " groups.");
            else
                return new RichDescription("Applications in all groups.");
        }
    }
}
