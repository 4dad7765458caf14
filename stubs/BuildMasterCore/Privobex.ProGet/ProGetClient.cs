// Plain stand-in of the ProGet client library (outside code): lists the feeds of a ProGet server through its feed
// management API (GET /api/management/feeds/list, X-ApiKey header; a JSON array of feeds with name and feedType).
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet
{
    public sealed partial class ProGetFeed
    {
        public string Name { get; set; }
        public string FeedType { get; set; }
    }

    public sealed partial class ProGetClient
    {
        private readonly string url;
        private readonly string apiKey;

        public ProGetClient(string url, string apiKey)
        {
            this.url = url;
            this.apiKey = apiKey;
        }

        public async IAsyncEnumerable<ProGetFeed> ListFeedsAsync()
        {
            string json;
            using (var web = new WebClient { Encoding = Encoding.UTF8 })
            {
                if (!string.IsNullOrEmpty(this.apiKey))
                    web.Headers["X-ApiKey"] = this.apiKey;
                json = await web.DownloadStringTaskAsync(this.url.TrimEnd('/') + "/api/management/feeds/list").ConfigureAwait(false);
            }
            foreach (var feed in JArray.Parse(json))
                yield return new ProGetFeed { Name = (string)feed["name"], FeedType = (string)feed["feedType"] };
        }
    }
}

namespace Privobex
{
    public static partial class ProGetClientExtensions
    {
        /// <summary>The kinds of feed a ProGet server hosts, as its API names them.</summary>
        public static IEnumerable<string> GetFeedTypes() => new[]
        {
            "asset", "bower", "chocolatey", "conda", "cran", "debian", "docker", "helm", "maven", "npm", "nuget",
            "powershell", "pypi", "romp", "rpm", "rubygems", "universal", "vsix",
        };
    }
}
