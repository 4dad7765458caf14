/*
 * Newtonsoft.Json shapes for GitHub and GitLab webhook payloads. Only the mapped JSON properties
 * are bound. Every member is nullable because any field may be missing from a payload, and callers
 * check each one before use.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Extensibility.Webhooks;

[JsonObject]
internal sealed class GitHubHookData
{
    /// <summary>
    /// Full ref name such as "refs/heads/main". GitHubWebhook acts only on refs with the
    /// "refs/heads/" prefix.
    /// </summary>
    [JsonProperty("ref")]
    public string? Ref { get; set; }
    [JsonProperty("after")]
    public string? After { get; set; }
    [JsonProperty("repository")]
    public GitHubRepository? Repository { get; set; }
    /// <summary>
    /// Binds the single head_commit object, not a list, and GitHubWebhook reads its hash and
    /// message from it.
    /// </summary>
    [JsonProperty("head_commit")]
    public GitHubCommit? Commits { get; set; }
    [JsonProperty("compare")]
    public string? Compare { get; set; }
}

[JsonObject]
internal sealed class GitHubRepository
{
    [JsonProperty("name")]
    public string? Name { get; set; }
    /// <summary>
    /// Owner-qualified repository name, put into the GitHub map variable as Repository.FullName.
    /// </summary>
    [JsonProperty("full_name")]
    public string? FullName { get; set; }
}

[JsonObject]
internal sealed class GitHubCommit
{
    /// <summary>
    /// The commit's "id" field holds its hash.
    /// </summary>
    [JsonProperty("id")]
    public string? CommitHash { get; set; }
    [JsonProperty("message")]
    public string? Message { get; set; }
}

[JsonObject]
internal sealed class GitLabHookData
{
    [JsonProperty("object_kind")]
    public string? ObjectKind { get; set; }
    [JsonProperty("after")]
    public string? After { get; set; }
    [JsonProperty("ref")]
    public string? Ref { get; set; }
    [JsonProperty("repository")]
    public GitLabRepository? Repository { get; set; }
    /// <summary>
    /// Unlike GitHub's head_commit, GitLab sends an array of commits.
    /// </summary>
    [JsonProperty("commits")]
    public List<GitLabCommit>? Commits { get; set; }
    /// <summary>
    /// Gives access to the project's namespace, which the repository object here does not carry.
    /// </summary>
    [JsonProperty("project")]
    public Project? Project { get; set; }
}

[JsonObject]
internal sealed class GitLabRepository
{
    [JsonProperty("name")]
    public string? Name { get; set; }
}

[JsonObject]
internal sealed class GitLabCommit
{
    [JsonProperty("id")]
    public string? CommitHash { get; set; }
    [JsonProperty("message")]
    public string? Message { get; set; }
    [JsonProperty("author")]
    public Author? Author { get; set; }
}

[JsonObject]
internal sealed class Author
{
    [JsonProperty("name")]
    public string? Name { get; set; }
}

[JsonObject]
internal sealed class Project
{
    [JsonProperty("namespace")]
    public string? Namespace { get; set; }
}
