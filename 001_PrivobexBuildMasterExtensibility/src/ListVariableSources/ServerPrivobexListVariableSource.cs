/*
 * Supplies a list variable's values as the names of active servers from the BuildMaster database,
 * optionally limited to one environment. EnumerateValuesAsync loads environments with their
 * servers, keeps active rows of the server type whose environment name matches the filter, and
 * then drops repeated server names. GetDescription shows the filter to the user, and a nested
 * provider suggests environment names for it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.ListVariableSources;
using Domains = Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.ListVariableSources
{
    [DisplayName("Servers")]
    [Description("Servers configured in BuildMaster, optionally filtered by one or more environments")]
    [PersistFrom("Privobex.BuildMaster.Extensibility.ListeVariableSources.ServerPrivobexListVariableSource,BuildMasterExtensions")]
    public sealed class ServerPrivobexListVariableSource : ListVariableSource
    {
        [Persistent]
        [DisplayName("Environment filter")]
        [PlaceholderText("Any environment")]
        [SuggestableValue(typeof(EnvironmentNameSuggestionProvider))]
        public string EnvironmentsFilter { get; set; }

        public override async Task<IEnumerable<string>> EnumerateValuesAsync(ValueEnumerationContext context)
        {
            var envs = await new DB.Context(false)
                .Environments_GetEnvironmentsAndServersAsync(false, false)
                .ConfigureAwait(false);

            var servers = envs.EnvironmentServers_Extended
                .Where(es => es.ServerType_Code == Domains.ServerTypeCodes.Server)
                .Where(es => (bool)es.Server_Active_Indicator)
                .Where(es => string.IsNullOrEmpty(this.EnvironmentsFilter) || string.Equals(this.EnvironmentsFilter, es.Environment_Name, System.StringComparison.OrdinalIgnoreCase));

            // A server assigned to two matching environments arrives as two rows, and
            // deduplicating on Server_Name reduces them to one name.
            return FieldEqualityComparer.Distinct(servers, es => es.Server_Name)
                .Select(s => s.Server_Name);
        }

        public override RichDescription GetDescription()
        {
            // A null filter gives a null Length, so the comparison is false and the
            // all-environments text is used.
            if (this.EnvironmentsFilter?.Length > 0)
                return new RichDescription("Servers in ", new ListHilite(this.EnvironmentsFilter), " environments.");
            else
                return new RichDescription("Servers in all environments.");
        }

        private sealed class EnvironmentNameSuggestionProvider : ISuggestionProvider
        {
            public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
            {
                var envs = await new DB.Context(false).Environments_GetEnvironmentsAsync(null).ConfigureAwait(false);

                return envs.Select(e => e.Environment_Name);
            }
        }
    }
}
