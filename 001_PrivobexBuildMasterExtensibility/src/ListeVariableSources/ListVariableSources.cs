/*
 * Supplies lists of names from the BuildMaster database for list variables: applications,
 * environments, server roles and servers. Each EnumerateValuesAsync opens a new DB.Context, runs
 * one query, filters by the source's persisted property if it has one, and returns names.
 * GetDescription builds a short summary that reflects that filter. The application source also
 * hides applications the current web user cannot view. The server source offers environment names
 * as suggestions for its filter field.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.ListVariableSources;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.ListeVariableSources
{
    [DisplayName("Applications")]
    [Description("Applications configured in BuildMaster, optionally filtered by group")]
    public sealed class ApplicationPrivobexListVariableSource : ListVariableSource
    {
        /// <summary>
        /// A null or empty array means every group is included. Group names match without regard to
        /// case.
        /// </summary>
        [Persistent]
        [DisplayName("Application group filter")]
        [PlaceholderText("All application groups")]
        public string[] ApplicationGroupFilter { get; set; }

        public async override Task<IEnumerable<string>> EnumerateValuesAsync(ValueEnumerationContext context)
        {
            // ToList fixes the filtered order, so the privilege results below line up by index
            // with this list.
            var applications = (await new DB.Context(false).Applications_GetApplicationsAsync())
                .Where(a => ApplicationGroupFilter == null || ApplicationGroupFilter.Length == 0 || Array.Exists(ApplicationGroupFilter, g => string.Equals(g, a.ApplicationGroup_Name, StringComparison.OrdinalIgnoreCase)))
                .ToList();

            // One ScopedTask is built per application, in list order, so privileges[i] answers for
            // applications[i].
            var privileges = WebUserContext.CanPerformTasks(applications.Select(a => new ScopedTask(BuildMasterSecuredTask.ViewApplication, a.Application_Id)));

            // Keeps an application only when its positional privilege is true. For example, with
            // apps A, B, C and privileges true, false, true, the result is A and C.
            return applications.Where((a, i) => privileges[i]).Select(a => a.Application_Name);

        }
        public override RichDescription GetDescription()
        {
            // A null filter makes the comparison false, so it falls through to the all-groups
            // text.
            if (this.ApplicationGroupFilter?.Length > 0)
            {
                return new RichDescription("Applications in ", new ListHilite(ApplicationGroupFilter), " groups.");
            }
            else
            {
                return new RichDescription("Applications in all groups.");
            }
        }
    }

    [DisplayName("Environments")]
    [Description("All environments configured in BuildMaster")]
    public sealed class EnvironmentPrivobexListVariableSource : ListVariableSource
    {
        /// <summary>
        /// No permission check is applied here. Every environment name the query returns is listed.
        /// </summary>
        public async override Task<IEnumerable<string>> EnumerateValuesAsync(ValueEnumerationContext context)
        {
            return (await new DB.Context(false).Environments_GetEnvironmentsAsync()).Select(e => e.Environment_Name);
        }
        public override RichDescription GetDescription()
        {
            return new RichDescription("All environments configured in BuildMaster");
        }
    }

    [DisplayName("Server Roles")]
    [Description("All server roles configured in BuildMaster")]
    public sealed class ServerRolePrivobexListVariableSource : ListVariableSource
    {
        public async override Task<IEnumerable<string>> EnumerateValuesAsync(ValueEnumerationContext context)
        {
            return (await new DB.Context(false).ServerRoles_GetServerRolesAsync()).Select(r => r.ServerRole_Name);
        }
        public override RichDescription GetDescription()
        {
            return new RichDescription("All server roles configured in BuildMaster");
        }
    }

    [DisplayName("Servers")]
    [Description("Servers configured in BuildMaster, optionally filtered by one or more environments")]
    public sealed class ServerPrivobexListVariableSource : ListVariableSource
    {
        [Persistent]
        [DisplayName("Environment filter")]
        [PlaceholderText("Any environment")]
        [SuggestableValue(typeof(EnvironmentNameSuggestionProvider))]
        public string EnvironmentsFilter { get; set; }

        public async override Task<IEnumerable<string>> EnumerateValuesAsync(ValueEnumerationContext context)
        {
            // Deleted environments and deleted environment-server links are excluded by the query
            // flags. The remaining rows are then narrowed to active entries of the Server type.
            var servers = (await new DB.Context(false).Environments_GetEnvironmentsAndServersAsync(
                includeDeletedIndicator_Env: false,
                includeDeletedIndicator_EnvServer: false
                ).ConfigureAwait(false))
                .EnvironmentServers_Extended
                .Where(es => es.ServerType_Code == ServerTypeCodes.Server)
                .Where(es => (bool)es.Server_Active_Indicator)
                .Where(es => string.IsNullOrEmpty(EnvironmentsFilter) || string.Equals(EnvironmentsFilter, es.Environment_Name, StringComparison.OrdinalIgnoreCase));

            // A server linked to several environments yields one row per link. Deduplicating by
            // Server_Name lists it once, so web01 in both Test and Prod appears a single time when
            // no filter is set.
            return FieldEqualityComparer.Distinct(servers, s => s.Server_Name)
                .Select(es => es.Server_Name);
        }

        public override RichDescription GetDescription()
        {
            if (this.EnvironmentsFilter?.Length > 0)
            {
                return new RichDescription("Servers in ", new ListHilite(this.EnvironmentsFilter), " environments.");
            }
            else
            {
                return new RichDescription("Servers in all environments.");
            }
        }

        /// <summary>
        /// Referenced by the SuggestableValue attribute on EnvironmentsFilter. It supplies every
        /// environment name as a candidate value.
        /// </summary>
        private sealed class EnvironmentNameSuggestionProvider : ISuggestionProvider
        {
            public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
            {
                return (await new DB.Context(false).Environments_GetEnvironmentsAsync().ConfigureAwait(false))
                    .Select(e => e.Environment_Name);
            }
        }
    }
}
