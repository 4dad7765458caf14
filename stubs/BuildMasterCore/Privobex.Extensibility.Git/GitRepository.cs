// Plain stand-in of the host's git resources (Privobex.Extensibility.Git). A git service (GitHub-like) is not called:
// its pull requests and commit statuses are rows of the store, PullRequests (Repository "namespace/name",
// PullRequest_Id, Head_Commit, State open/merged, and what a merge records) and CommitStatuses.
using System.Security;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.ExecutionEngine.Executer;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.SecureResources;
using Privobex.Serialization;

namespace Privobex.Extensibility.Git
{
    /// <summary>A connection to a git repository.</summary>
    public partial class GitRepository : SecureResource
    {
        [Persistent]
        public string RepositoryUrl { get; set; }
        [Persistent]
        public string UserName { get; set; }
        [Persistent(Encrypted = true)]
        public SecureString Password { get; set; }
    }

    /// <summary>A repository of a git service, which has pull requests and commit statuses.</summary>
    public partial class GitServiceRepository : GitRepository
    {
        [Persistent]
        public string NamespaceName { get; set; }
        [Persistent]
        public string RepositoryName { get; set; }

        private string Repository => this.NamespaceName + "/" + this.RepositoryName;

        /// <summary>Merges an open pull request; with a head commit given, only while the request's head is that commit.</summary>
        public Task MergePullRequestAsync(IOperationExecutionContext context, string id, string headCommit, string commitMessage, string method, CancellationToken cancellationToken)
        {
            var pull = DB.Table("PullRequests").FirstOrDefault(r => Eq((string)r["Repository"], this.Repository) && Eq((string)r["PullRequest_Id"], id))
                ?? throw new ExecutionFailureException($"Pull request {id} was not found in {this.Repository}.");
            if (!Eq((string)pull["State"], "open"))
                throw new ExecutionFailureException($"Pull request {id} is {pull["State"]}.");
            if (!string.IsNullOrEmpty(headCommit) && !Eq((string)pull["Head_Commit"], headCommit))
                throw new ExecutionFailureException($"Head of pull request {id} is {pull["Head_Commit"]}, not {headCommit}.");
            pull["State"] = "merged";
            pull["Merge_Method"] = method ?? "merge";
            pull["Merge_Message"] = commitMessage;
            pull["MergedBy_User"] = this.UserName;
            return Task.CompletedTask;
        }

        public Task SetCommitStatusAsync(IOperationExecutionContext context, string commit, string status, string description, string additionalContext, CancellationToken cancellationToken)
        {
            DB.Table("CommitStatuses").Add(JObject.FromObject(new
            {
                Repository = this.Repository,
                Commit = commit,
                Status = status,
                Description = description,
                Context = "ci/buildmaster" + (string.IsNullOrEmpty(additionalContext) ? null : "/" + additionalContext),
                CreatedBy_User = this.UserName,
            }));
            return Task.CompletedTask;
        }

        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }
}
