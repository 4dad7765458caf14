/*
 * Handles a GitLab push webhook: it checks the HTTP method and an optional secret token, parses
 * the JSON body, and for a branch push creates a build-trigger execution for the configured
 * application and plan. Inside one database transaction it stamps the webhook's last run time,
 * creates the execution, and optionally attaches Branch, Repository and CommitHash variables plus
 * a map-valued GitLab variable built from the first commit and the project. Each rejection is an
 * HttpException carrying its status code, and refs outside refs/heads/ return before any database
 * work.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Privobex.Agents;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Webhooks;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Web;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Extensibility.Webhooks
{
	/// <summary>
	/// Triggers a build in an application when a commit gets pushed to a repository.
	/// </summary>
	[DisplayName("GitLab Webhook")]
	[Description("Triggers a build in an application when a commit gets pushed to a GitLab repository.")]
	public sealed class GitLabWebhook : Webhook
	{
		private const string SecretTokenHeader = "X-Gitlab-Token";

		public override async Task ProcessRequestAsync(AhHttpContext context, Webhooks_Extended webhookData)
		{
			if (context.Request.HttpMethod != "POST")
				throw new HttpException(405, "This endpoint only supports POST.");

			// The token is checked only when one is configured; a missing header gives 401, while
			// a wrong value gives 403.
			if (!string.IsNullOrEmpty(this.SecretToken))
			{
				var secretToken = context.Request.Headers[SecretTokenHeader];
				if (string.IsNullOrEmpty(secretToken))
					throw new HttpException(401, "This endpoint requires a secret token.");
				if (secretToken != this.SecretToken)
					throw new HttpException(403, "Incorrect secret token.");
			}

			GitLabHookData payload;
			try
			{
				var deserializer = JsonSerializer.Create();
				// Any deserialization error, including malformed JSON, becomes a 400 that carries
				// the parser's message.
				payload = deserializer.Deserialize<GitLabHookData>(new JsonTextReader(new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding)));
			}
			catch (Exception ex)
			{
				throw new HttpException(400, "Invalid JSON: " + ex.Message);
			}

			// Json.NET returns null for an empty body rather than throwing, so this case needs its
			// own 400.
			if (payload == null)
				throw new HttpException(400, "Missing JSON payload in request.");

			if (payload.ObjectKind != "push")
				throw new HttpException(400, $"This endpoint only supports GitLab \"push\" events. Event type received was: {payload.ObjectKind}");

			if (string.IsNullOrWhiteSpace(payload.Ref) || !payload.Ref.StartsWith("refs/heads/"))
			{
				// should never happen, but just in case...
				return;
			}

			// For example, refs/heads/feature/x gives branch feature/x; only the leading prefix is
			// stripped.
			var branchName = payload.Ref.Substring("refs/heads/".Length);
			var repoName = payload.Repository?.Name;
			// Only the first entry of the commits array is read; an empty or missing list leaves
			// the hash, message and author null, so their variables and map entries are skipped.
			var commitHash = payload.Commits?.FirstOrDefault()?.CommitHash;
			var commitDesc = payload.Commits?.FirstOrDefault()?.Message;
			var committer = payload.Commits?.FirstOrDefault()?.Author?.Name;
			var projectNamespace = payload.Project?.Namespace;

			using (var data = new DB.Context())
			{
				// The last-run stamp, the execution and its variables are committed together at
				// the end; an exception before CommitTransaction means the commit never runs.
				data.BeginTransaction();

				await data.Webhooks_SetLastRunDateAsync(webhookData.Webhook_Id, DateTime.UtcNow);

				int exec_Id = (await data.Executions_CreateBuildTriggerExecutionAsync(
					webhookData.Plan_Name,
					webhookData.Application_Id,
					null,
					webhookData.Webhook_Id,
					BuildMasterConfig.Service.HighAvailabilityMode
				)).Value;

				// Variables are written when the webhook is set to create them or a plan name is
				// set.
				if (webhookData.CreateVariables_Indicator || !string.IsNullOrEmpty(webhookData.Plan_Name))
				{
					await data.Variables_CreateDeploymentVariableAsync(exec_Id, "Branch", "S", PrivobexLib.UTF8Encoding.GetBytes(branchName), false, false);
					if (repoName != null)
						await data.Variables_CreateDeploymentVariableAsync(exec_Id, "Repository", "S", PrivobexLib.UTF8Encoding.GetBytes(repoName), false, false);
					if (commitHash != null)
						await data.Variables_CreateDeploymentVariableAsync(exec_Id, "CommitHash", "S", PrivobexLib.UTF8Encoding.GetBytes(commitHash), false, false);

					var extendedProperties = new Dictionary<string, RuntimeValue>();
					if (!string.IsNullOrEmpty(payload.Ref))
						extendedProperties.Add("Ref", payload.Ref);
					if (commitDesc != null)
						extendedProperties.Add("HeadCommit", new RuntimeValue(
							new Dictionary<string, RuntimeValue>
							{
								["Message"] = commitDesc
							}
						));
					if (committer != null)
						extendedProperties.Add("UserName", committer);
					if (projectNamespace != null)
						extendedProperties.Add("Project", new RuntimeValue(
							new Dictionary<string, RuntimeValue>
							{
								["Namespace"] = projectNamespace
							}
						));

					if (extendedProperties.Count > 0)
					{
						// The map is turned into text through ProcessedString and stored as a
						// map-typed variable named GitLab with keys such as Ref,
						// HeadCommit.Message, UserName and Project.Namespace.
						await data.Variables_CreateDeploymentVariableAsync(exec_Id, "GitLab", "M", PrivobexLib.UTF8Encoding.GetBytes(
							ProcessedString.FromRuntimeValue(new RuntimeValue(extendedProperties)).ToString()
						), false, false);
					}
				}

				data.CommitTransaction();
			}
		}
	}
}
