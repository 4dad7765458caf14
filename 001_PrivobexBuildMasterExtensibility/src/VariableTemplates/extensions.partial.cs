/*
 * Supplies a variable template type whose list values are the names of ProGet feeds reachable
 * through every stored ProGet credential, optionally limited to one feed type. Each ProGet
 * credential yields a client whose feeds are streamed and filtered. The nested suggestion provider
 * fills in the feed type choices.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Extensions.Credentials;
using Privobex.ProGet;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.VariableTemplates
{
    [Category("ProGet")]
    [DisplayName("Feeds")]
    [Description("Feeds available in ProGet, optionally filtered by type")]
    public sealed class ProGetFeedListVariableType : BuildMasterDynamicListVariableType
    {
        [Persistent]
        [DisplayName("Feed type")]
        [PlaceholderText("All feed types")]
        [SuggestableValue(typeof(ProGetFeedTypeSuggestionProvider))]
        public string FeedTypeFilter { get; set; }

        public override async Task<IEnumerable<string>> EnumerateListValuesAsync(VariableTemplateContext context)
        {
            var feedNames = new List<string>();

            // Credentials of other types are skipped, and each ProGet credential is queried in
            // turn, one after another.
            foreach (var credentialSet in DB.Credentials_GetCredentials())
            {
                if (credentialSet.SecureCredentials is not ProGetServiceCredentials progetCred)
                    continue;

                var client = progetCred.GetClient();
                await foreach (var feed in client.ListFeedsAsync())
                {
                    // The type filter compares exactly, including case, and an empty filter keeps
                    // every feed. Names are not de-duplicated, so a feed reached through two
                    // credentials appears twice.
                    if (string.IsNullOrEmpty(this.FeedTypeFilter) || this.FeedTypeFilter == feed.FeedType)
                        feedNames.Add(feed.Name);
                }
            }

            return feedNames;
        }

        public override RichDescription GetDescription()
        {
            // With no filter the text reads "All feeds", while a filter of nuget reads "nuget
            // feeds".
            return new RichDescription(
                (AH.CoalesceString(this.FeedTypeFilter, "All") + " feeds")
            );
        }

        private class ProGetFeedTypeSuggestionProvider : ISuggestionProvider
        {
            public Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config)
            {
                // Suggestions come from the list values of a new ProGetFeedTypeListVariableType,
                // which is called with a null context.
                var dummyListvartemplate = new ProGetFeedTypeListVariableType();
                return dummyListvartemplate.EnumerateListValuesAsync(null);
            }
        }
    }
}
