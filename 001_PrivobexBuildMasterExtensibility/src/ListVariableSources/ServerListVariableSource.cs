/*
 * Lists the names of active servers from the environment-server pairs returned by the database,
 * optionally narrowed to one environment name set in a persisted filter property. The filter
 * offers environment names as suggestions through a nested provider that runs the plain
 * environment query. Enumeration and the description both read the filter, and a null or empty
 * value means no filtering in both.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.VariableTemplates;
using Privobex.BuildMaster.Web;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.ListVariableSources
{
	[DisplayName("Servers")]
	[Description("Servers configured in BuildMaster, optionally filtered by one or more environments")]
	[PersistFrom("Privobex.BuildMaster.Extensibility.ListeVariableSources.ServerPrivobexListVariableSource,BuildMasterExtensions")]
	[PersistFrom("Privobex.BuildMaster.Extensibility.ListVariableSources.ServerPrivobexListVariableSource,BuildMasterExtensions")]
	[Category("Infrastructure")]
	public sealed class ServerListVariableSource : BuildMasterDynamicListVariableType
	{
		/// <summary>
		/// Matched against each pair's environment as one whole name, case-insensitively; null or
		/// empty lets every environment through.
		/// </summary>
		[Persistent]
		[DisplayName("Environment filter")]
		[PlaceholderText("Any environment")]
		[SuggestableValue(typeof(EnvironmentNameSuggestionProvider))]
		public string EnvironmentsFilter { get; set; }

		public override async Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context)
		{
			// A server assigned to several environments yields one row per pair, so Distinct
			// collapses repeats; for example, server A in Dev and Test with no filter is returned
			// once.
			return (from es in (await DB.Environments_GetEnvironmentsAndServersAsync(false).ConfigureAwait(false)).EnvironmentServers_Extended
					where es.Server_Active_Indicator
					where string.IsNullOrEmpty(this.EnvironmentsFilter) || string.Equals(this.EnvironmentsFilter, es.Environment_Name, StringComparison.OrdinalIgnoreCase)
					select es.Server_Name)
					.Distinct();
		}

		public override RichDescription GetDescription()
		{
			// A null filter makes the length null and null > 0 is false, so null and empty both
			// fall through to the all-environments text.
			if (this.EnvironmentsFilter?.Length > 0)
				return new RichDescription("Servers in ", new ListHilite(this.EnvironmentsFilter), " environments.");

			return new RichDescription("Servers in all environments.");
		}

		private class EnvironmentNameSuggestionProvider : ISuggestionProvider
		{
			public async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
			{
				return (from e in await DB.Environments_GetEnvironmentsAsync().ConfigureAwait(false)
						select e.Environment_Name);
			}
		}
	}
}
