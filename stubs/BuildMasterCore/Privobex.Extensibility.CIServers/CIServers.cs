// Plain stand-in of the host's SDK (Privobex.Extensibility.CIServers) and of a CI server's client: not the real server.
// The CI servers themselves are outside code; JsonCIProject asks one over HTTP.
using System.Net;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.CIServers
{
    /// <summary>A build of a CI project.</summary>
    public sealed partial class CIBuildInfo
    {
        public string Id { get; set; }
        public string Number { get; set; }
        public string Status { get; set; }
        public string Scope { get; set; }
        public string Url { get; set; }
        public DateTime Date { get; set; }
    }

    /// <summary>A project of a CI server; the server keeps when it last synchronized its builds, and the error if that failed.</summary>
    public abstract partial class CIProject : SecureResource
    {
        [Persistent]
        public string ProjectId { get; set; }
        [Persistent]
        public DateTime? LastSync { get; set; }
        [Persistent]
        public string LastSyncError { get; set; }

        public abstract IAsyncEnumerable<CIBuildInfo> GetBuildsAsync(ICredentialResolutionContext context, CancellationToken cancellationToken);
        public abstract IAsyncEnumerable<KeyValuePair<string, string>> GetBuildVariablesAsync(string buildId, ICredentialResolutionContext context, CancellationToken cancellationToken);
    }

    /// <summary>A project of a CI server with a JSON API: GET {ServerUrl}/projects/{ProjectId}/builds gives the builds
    /// ([{"id", "number", "status", "scope", "url", "date"}]); GET .../builds/{id}/variables a build's variables ({"name": "value"}).</summary>
    public sealed partial class JsonCIProject : CIProject
    {
        [Persistent]
        public string ServerUrl { get; set; }

        public override async IAsyncEnumerable<CIBuildInfo> GetBuildsAsync(ICredentialResolutionContext context, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var b in JArray.Parse(await this.GetAsync("builds", cancellationToken)))
                yield return new CIBuildInfo { Id = (string)b["id"], Number = (string)b["number"], Status = (string)b["status"], Scope = (string)b["scope"] ?? string.Empty, Url = (string)b["url"], Date = (DateTime)b["date"] };
        }

        public override async IAsyncEnumerable<KeyValuePair<string, string>> GetBuildVariablesAsync(string buildId, ICredentialResolutionContext context, [EnumeratorCancellation] CancellationToken cancellationToken)
        {
            foreach (var p in JObject.Parse(await this.GetAsync("builds/" + Uri.EscapeDataString(buildId) + "/variables", cancellationToken)).Properties())
                yield return new KeyValuePair<string, string>(p.Name, (string)p.Value);
        }

        private async Task<string> GetAsync(string path, CancellationToken cancellationToken)
        {
            using var client = new WebClient();
            using var cancel = cancellationToken.Register(client.CancelAsync);
            return await client.DownloadStringTaskAsync(this.ServerUrl.TrimEnd('/') + "/projects/" + Uri.EscapeDataString(this.ProjectId) + "/" + path);
        }
    }
}
