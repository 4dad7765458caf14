/*
 * Starts a build when a GitHub push arrives. It accepts only POST and checks an HMAC-SHA1
 * signature when a secret token is set. It parses the JSON body and skips refs that are not
 * branches. Then, in one transaction, it stamps the webhook's last run, creates a build-trigger
 * execution and may attach variables taken from the payload.
 */
using System.ComponentModel;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Webhooks;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.UPack;
using Privobex.Web;
using Newtonsoft.Json;
using static Privobex.PrivobexLib;

namespace Privobex.BuildMaster.Extensibility.Webhooks;

[DisplayName("GitHub Webhook")]
[Description("Triggers a build in an application when a commit gets pushed to a GitHub repository.")]
public sealed class GitHubWebhook : Webhook
{
    /// <summary>
    /// The header value is "sha1=" followed by the hex digest of the body.
    /// </summary>
    private const string SecretTokenHeader = "X-Hub-Signature";

    public override async Task ProcessRequestAsync(AhHttpContext context, Webhooks_Extended webhookData)
    {
        if (context.Request.HttpMethod != "POST")
            throw new HttpException(405, "This endpoint only supports POST.");

        // With no secret token set, the signature check is skipped entirely.
        if (!string.IsNullOrEmpty(this.SecretToken))
        {
            var authHeader = context.Request.Headers[SecretTokenHeader];
            if (string.IsNullOrEmpty(authHeader) || !authHeader.StartsWith("sha1="))
                throw new HttpException(401, "This endpoint requires a secret token.");

            var receivedSignature = HexString.Parse(authHeader["sha1=".Length..]).ToByteArray();

            // The key is the UTF-8 bytes of the token, and the hash covers the raw request body.
            using (var hmac = new HMACSHA1(UTF8Encoding.GetBytes(this.SecretToken)))
            {
                var computedSignature = hmac.ComputeHash(context.Request.InputStream);
                if (!AH.Equals(computedSignature, receivedSignature))
                    throw new HttpException(403, "Incorrect secret token.");
            }

            // ComputeHash read the stream to its end, so it is rewound here; without this,
            // deserialization would see an empty body.
            context.Request.InputStream.Position = 0;
        }

        GitHubHookData? data;

        try
        {
            // Any parse failure becomes a 400 that carries the parser's message.
            data = JsonSerializer.Create().Deserialize<GitHubHookData>(new JsonTextReader(new StreamReader(context.Request.InputStream, UTF8Encoding)));
        }
        catch (Exception ex)
        {
            throw new HttpException(400, "Invalid JSON: " + ex.Message);
        }

        if (data == null)
            throw new HttpException(400, "Missing JSON payload in request.");

        // Pushes to tags and other non-branch refs end here without creating an execution, for
        // example "refs/tags/v1".
        if (string.IsNullOrWhiteSpace(data.Ref) || !data.Ref.StartsWith("refs/heads/"))
            return;

        // Strips the prefix, so "refs/heads/feature/x" gives "feature/x".
        var branchName = data.Ref["refs/heads/".Length..];
        var repositoryName = data.Repository?.Name;
        var commitHash = data.Commits?.CommitHash;
        var message = data.Commits?.Message;
        var @ref = data.Ref;
        var repositoryFullName = data.Repository?.FullName;
        var compare = data.Compare;

        using var db = new Context();

        // The run date, the execution and its variables are written together and committed only at
        // the end.
        db.BeginTransaction();

        await db.Webhooks_SetLastRunDateAsync(webhookData.Webhook_Id, DateTime.UtcNow).ConfigureAwait(false);

        var executionId = (await db.Executions_CreateBuildTriggerExecutionAsync(webhookData.Plan_Name, webhookData.Application_Id, null, webhookData.Webhook_Id, highAvailabilityMode: BuildMasterConfig.Service.HighAvailabilityMode).ConfigureAwait(false)).Value;

        // Variables are written when the webhook asks for them or when it names a plan.
        if (webhookData.CreateVariables_Indicator || !string.IsNullOrEmpty(webhookData.Plan_Name))
        {   
            // Branch is always set, while the other variables depend on the matching payload field
            // being present.
            await db.Variables_CreateDeploymentVariableAsync(executionId, "Branch", "S", UTF8Encoding.GetBytes(branchName)).ConfigureAwait(false);

            if (repositoryName != null)
            {
                await db.Variables_CreateDeploymentVariableAsync(executionId, "Repository", "S", UTF8Encoding.GetBytes(repositoryName)).ConfigureAwait(false);
            }
            if (commitHash != null)
            {
                await db.Variables_CreateDeploymentVariableAsync(executionId, "CommitHash", "S", UTF8Encoding.GetBytes(commitHash)).ConfigureAwait(false);
            }

            // Builds a nested map with HeadCommit.Message, Ref, Repository.FullName and Compare,
            // adding each entry only when its value exists.
            var gitHubProperties = new Dictionary<string, RuntimeValue>();
            if (message != null)
            {
                gitHubProperties.Add("HeadCommit", new RuntimeValue(new Dictionary<string, RuntimeValue>
                {
                    ["Message"] = message
                }));
            }
            if (@ref != null)
            {
                gitHubProperties.Add("Ref", @ref);
            }
            if (repositoryFullName != null)
            {
                gitHubProperties.Add("Repository", new RuntimeValue(new Dictionary<string, RuntimeValue>
                {
                    ["FullName"] = repositoryFullName
                }));
            }
            if (compare != null)
            {
                gitHubProperties.Add("Compare", compare);
            }
            if (gitHubProperties.Count > 0)
            {
                // The map is stored as its processed-string text, and it is written only when at
                // least one entry exists.
                await db.Variables_CreateDeploymentVariableAsync(executionId, "GitHub", "M", UTF8Encoding.GetBytes(ProcessedString.FromRuntimeValue(new RuntimeValue(gitHubProperties)).ToString())).ConfigureAwait(false);
            }
        }

        db.CommitTransaction();
    }
}
