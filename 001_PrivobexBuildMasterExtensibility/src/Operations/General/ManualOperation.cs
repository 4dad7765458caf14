/*
 * Pauses an execution until someone completes a task. It looks up the assignee in the configured
 * user directory and expands a group into its members. It then records the task against the
 * execution and, optionally, mails the members an HTML notice built from an embedded template.
 * Finally it polls the database every two seconds until the task reports who completed it.
 * Canceling the execution ends the wait through the token passed to Task.Delay, and mail failures
 * only log a warning.
 */
using System.ComponentModel;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions.General;
using Privobex.BuildMaster.Web;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Extensibility.Operations.General
{
    /// <summary>
    /// The operation of the legacy Manual Action: records a task for a user or group, mails its members (the action's
    /// template), and waits until the task is marked performed or the execution is canceled.
    /// </summary>
    [DisplayName("Manual Task")]
    [Description("Halts the execution until an individual or group completes a specified task.")]
    [ScriptAlias("Manual-Task")]
    [DefaultProperty(nameof(TaskName))]
    [Tag("general")]
    public sealed class ManualOperation : ExecuteOperation
    {
        [ScriptAlias("Name")]
        [DisplayName("Task name")]
        public string TaskName { get; set; }
        [ScriptAlias("Description")]
        [DisplayName("Task description")]
        public string TaskDescription { get; set; }
        [ScriptAlias("AssignTo")]
        [DisplayName("Assigned to (user or group)")]
        public string AssignedToPrincipal { get; set; }
        /// <summary>
        /// Defaults to true through both the initializer and the DefaultValue attribute, so an
        /// unset value still sends mail.
        /// </summary>
        [ScriptAlias("SendEmail")]
        [DisplayName("Send email notifications")]
        [DefaultValue(true)]
        public bool SendEmailNotifications { get; set; } = true;

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
            new ExtendedRichDescription(new RichDescription(config[nameof(TaskName)]), new RichDescription("assigned to ", new Hilite(config[nameof(AssignedToPrincipal)])));

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            this.LogInformation("Task \"" + this.TaskName + "\" assigned to principal \"" + this.AssignedToPrincipal + "\".");
            this.LogInformation("Execution will pause until the task has been marked as performed or the execution is canceled.");

            var directory = Factory.CreateUserDirectory(BuildMasterConfig.Web.UserDirectoryId);
            var principal = directory.TryGetPrincipal(this.AssignedToPrincipal);
            // A missing principal yields no users, and a user yields itself. Any other principal
            // is treated as a group and replaced by its members. An unknown name and an empty
            // group therefore end the same way: an error is logged and no task is recorded.
            var users = principal == null ? new IUserDirectoryUser[0] : principal is IUserDirectoryUser user ? new[] { user } : directory.GetGroupMembers(principal.Name).ToArray();
            if (users.Length == 0)
            {
                this.LogError("The principal \"" + this.AssignedToPrincipal + "\" assigned to the \"" + this.TaskName + "\" task could not be found.");
                this.LogError("If the specified principal is a group, this means that no users were found in the group.");
                return;
            }

            // The returned sequence number identifies this task within the execution and is the
            // key the completion check polls. Value throws if the procedure returns null.
            int sequence = DB.Executions_CreateOrUpdateManualAction(context.ExecutionId, null, this.AssignedToPrincipal, this.TaskName, this.TaskDescription ?? string.Empty, null).Value;
            if (this.SendEmailNotifications)
                this.SendNotifications((IGenericBuildMasterContext)context, users);

            string completedBy;
            // A null or empty result means the task is still open; the first non-empty string is
            // the completer's name. Task.Delay throws when the token is canceled, which ends both
            // the loop and the operation.
            while (string.IsNullOrEmpty(completedBy = DB.Executions_IsManualActionComplete(context.ExecutionId, sequence, null)))
                await Task.Delay(2000, context.CancellationToken);
            this.LogInformation("The \"" + this.TaskName + "\" task has been marked complete by \"" + completedBy + "\".");
        }

        /// <summary>
        /// Builds the notice from the release and execution records and sends a single message
        /// addressed to every user with an email address. Users without an address are only logged.
        /// </summary>
        private void SendNotifications(IGenericBuildMasterContext context, IUserDirectoryUser[] users)
        {
            var release = DB.Releases_GetRelease(context.ApplicationId, context.ReleaseNumber).Releases_Extended.First();
            var execution = DB.Builds_GetExecution(context.ExecutionId);
            string body;
            // The template is an embedded resource of ManualAction's assembly, named after that
            // type's full name plus EmailTemplate.htm. Text values are HTML-encoded before
            // insertion, while BaseUrl, CreatedDate and ExecutionId go in as produced.
            using (var stream = typeof(ManualAction).Assembly.GetManifestResourceStream(typeof(ManualAction).FullName + "EmailTemplate.htm"))
            {
                body = TemplatingSlim.Apply(stream, new Dictionary<string, string>
                {
                    { "TaskName", WebUtility.HtmlEncode(this.TaskName) },
                    { "TaskDescription", WebUtility.HtmlEncode(Util.CoalesceStr(this.TaskDescription, "not specified")) },
                    { "ApplicationName", WebUtility.HtmlEncode(release.Application_Name) },
                    { "ReleaseName", WebUtility.HtmlEncode(release.Release_Name) },
                    { "CreatedByUser", WebUtility.HtmlEncode(Util.CoalesceStr(execution.CreatedBy_User_Name, "SYSTEM")) },
                    { "CreatedDate", WUtil.FormatUtcDateTime(execution.CreatedOn_Date, DateTimeFormat.ReleasesPage) },
                    { "PipelineName", WebUtility.HtmlEncode(release.Pipeline_Name) },
                    { "CurrentEnvironment", WebUtility.HtmlEncode(execution.Environment_Name ?? "not applicable") },
                    { "BaseUrl", BuildMasterConfig.System.BaseUrl },
                    { "ExecutionId", context.ExecutionId.ToString() }
                });
            }

            using var client = new BuildMasterSmtpClient();
            using var email = new MailMessage { From = new MailAddress(BuildMasterConfig.Smtp.FromAddress), Subject = "A manual action requires your attention: " + this.TaskName, Body = body, IsBodyHtml = true };
            // The same HTML is added as an alternate view so the logo image can be attached as a
            // linked resource and referred to by its ContentId.
            var alternate = AlternateView.CreateAlternateViewFromString(body, new ContentType("text/html"));
            alternate.LinkedResources.Add(new LinkedResource(typeof(Privobex.Util).Assembly.GetManifestResourceStream("Privobex.BuildMaster.Resources.BuildMasterHeaderLogo.png")) { ContentId = "BuildMasterLogo", ContentType = new ContentType("image/png") });
            email.AlternateViews.Add(alternate);
            foreach (var user in users)
            {
                if (string.IsNullOrEmpty(user.EmailAddress))
                    this.LogDebug("Manual task is assigned to \"" + user.Name + "\", but no email address is associated with the user account.");
                else
                    email.To.Add(user.EmailAddress);
            }

            try
            {
                // Sending is attempted only when there is at least one recipient. Any exception is
                // caught and logged as a warning, so the task still waits for completion.
                if (email.To.Count > 0)
                {
                    this.LogDebug("Sending manual task notification email to: " + email.To);
                    client.Send(email);
                }
                else
                {
                    this.LogDebug("There are no users with email addresses, therefore no manual task notification emails were sent.");
                }
            }
            catch (Exception ex)
            {
                this.LogWarning($"Could not send manual task notification email to user or users \"{email.To}\", the underlying error message was: {ex.Message}");
            }
        }
    }
}
