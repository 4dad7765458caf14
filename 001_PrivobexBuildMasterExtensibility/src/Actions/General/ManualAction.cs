/*
 * Pauses an execution until a user, or any member of a group, marks a named task as performed.
 * Execute first resolves the assigned principal into users through the configured user directory,
 * and stops without recording anything if none are found. Otherwise it records the manual action
 * in the database, which returns a sequence number. It then optionally e-mails the users and
 * blocks in DelayUntilTaskComplete, which polls the database with that sequence number until a
 * completing user name appears. Cancellation or timeout ends the wait by throwing from
 * ThrowIfCanceledOrTimeoutExpired.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.Mime;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Extensibility.Actions.General
{
    /// <summary>
    /// Action used to pause an execution until a user or a member of a group marks a task as performed.
    /// </summary>
    [DisplayName("Manual Action")]
    [Description("Halts the execution until an individual or group completes a specified task.")]
    [CustomEditor(typeof(ManualActionEditor))]
    [Tag("buildmaster")]
    [Tag("general")]
    public sealed class ManualAction : ActionBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ManualAction"/> class.
        /// </summary>
        public ManualAction()
        {
            // Notifications are on by default, so they are sent unless the property is set to
            // false.
            this.SendEmailNotifications = true;
        }

        /// <summary>
        /// Gets or sets a string representing the name of the task that the user is required to perform.
        /// </summary>
        [Persistent]
        public string TaskName { get; set; }
        /// <summary>
        /// Gets or sets a string representing the description of the task that the user is required to perform.
        /// </summary>
        [Persistent]
        public string TaskDescription { get; set; }
        /// <summary>
        /// Gets or sets a string representing the principal that the task is assigned to: either an individual user or a group.
        /// </summary>
        [Persistent]
        public string AssignedToPrincipal { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether e-mail notifications are sent to the user or the members of the group
        /// when the task is assigned.
        /// </summary>
        [Persistent]
        public bool SendEmailNotifications { get; set; }

        /// <summary>
        /// Builds two lines: the task name, then "principal: description". The description is
        /// shortened by FormatDescription, so a 250-character description shows only its first 100
        /// characters followed by "...".
        /// </summary>
        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription(TaskName),
                new RichDescription(string.Format("{0}: {1}", AssignedToPrincipal, FormatDescription(TaskDescription)))
            );
        }

        /// <summary>
        /// If overridden in a derived class, implements the logic executed when the step is executed.
        /// </summary>
        protected override void Execute()
        {
            base.LogInformation("Task \"" + TaskName + "\" assigned to principal \"" + AssignedToPrincipal + "\".");
            base.LogInformation("Execution will pause until the task has been marked as performed or the execution is canceled.");

            // Materialized once so that the empty check and SendNotifications see the same users,
            // and the directory is queried only once.
            var assignedUsers = this.GetUsersAssignedToTask().ToArray();

            // An unknown principal and an empty group give the same result. In either case the
            // action logs errors and returns before any database record is made or any wait
            // begins.
            if (assignedUsers.Length == 0)
            {
                base.LogError("The principal \"" + AssignedToPrincipal + "\" assigned to the \"" + TaskName + "\" task could not be found.");
                base.LogError("If the specified principal is a group, this means that no users were found in the group.");
                return;
            }

            // The returned sequence number identifies this manual action within the execution. The
            // same number is what DelayUntilTaskComplete polls. A null description is stored as an
            // empty string.
            int sequence = DB.Executions_CreateOrUpdateManualAction(
                this.Context.ExecutionId,
                null,
                this.AssignedToPrincipal,
                this.TaskName,
                this.TaskDescription ?? string.Empty,
                null
            ).Value;

            // Notifications go out only after the database record exists. A failure in client.Send
            // is caught and logged inside SendNotifications, so the wait below still starts.
            if (this.SendEmailNotifications)
                this.SendNotifications(assignedUsers);

            string user = this.DelayUntilTaskComplete(sequence);

            base.LogInformation("The \"" + TaskName + "\" task has been marked complete by \"" + user + "\".");
        }

        /// <summary>
        /// Returns an empty sequence when the directory has no such principal. A principal that is
        /// a user comes back as a one-element array. Any other principal is treated as a group and
        /// expanded by name through GetGroupMembers.
        /// </summary>
        private IEnumerable<IUserDirectoryUser> GetUsersAssignedToTask()
        {
            var directory = Factory.CreateUserDirectory(Privobex.BuildMaster.BuildMasterConfig.Web.UserDirectoryId);
            var principal = directory.TryGetPrincipal(this.AssignedToPrincipal);
            if (principal == null)
                return Enumerable.Empty<IUserDirectoryUser>();

            if (principal is IUserDirectoryUser)
                return new[] { (IUserDirectoryUser)principal };
            return directory.GetGroupMembers(principal.Name);
        }

        /// <summary>
        /// Each pass checks completion first, then cancellation or timeout, then sleeps. Because of
        /// this order, a task completed just as the execution is canceled still returns the
        /// completing user instead of throwing.
        /// </summary>
        private string DelayUntilTaskComplete(int sequence)
        {
            while (true)
            {
                // A null or empty result means the task is still open. Any other value is the name
                // of the user who completed it.
                string userName = DB.Executions_IsManualActionComplete(this.Context.ExecutionId, sequence, null);
                if (!string.IsNullOrEmpty(userName))
                    return userName;

                this.ThrowIfCanceledOrTimeoutExpired();

                // wait 2 seconds.
                this.Context.CancellationToken.WaitHandle.WaitOne(2000);
            }
        }
        /// <summary>
        /// Fills an HTML template from embedded resources with release and execution details. It
        /// sends one message addressed to every assigned user that has an e-mail address, with the
        /// header logo embedded.
        /// </summary>
        private void SendNotifications(IUserDirectoryUser[] users)
        {
            string body;
            // First() needs at least one row for this application and release number, and throws
            // otherwise.
            var release = DB.Releases_GetRelease(this.Context.ApplicationId, this.Context.ReleaseNumber).Releases_Extended.First();
            var execution = DB.Builds_GetExecution(this.Context.ExecutionId);

            // The resource name is the full type name with "EmailTemplate.htm" appended directly
            // after it.
            using (var stream = typeof(ManualAction).Assembly.GetManifestResourceStream(typeof(ManualAction).FullName + "EmailTemplate.htm"))
            {
                // Text values are HTML-encoded before substitution. Fallback text is used when
                // there is no description ("not specified"), no creating user ("SYSTEM") or no
                // environment ("not applicable").
                var template = new Dictionary<string, string>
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
                    { "ExecutionId", this.Context.ExecutionId.ToString() }
                };

                body = TemplatingSlim.Apply(stream, template);
            }

            using (var client = new BuildMasterSmtpClient())
            using (var email = new MailMessage())
            {
                email.From = new MailAddress(BuildMasterConfig.Smtp.FromAddress);
                email.Subject = "A manual action requires your attention: " + this.TaskName;
                email.Body = body;
                email.IsBodyHtml = true;

                // The logo is attached as a linked resource with content ID "BuildMasterLogo",
                // which an HTML body can reference with a cid: URL.
                var alternate = AlternateView.CreateAlternateViewFromString(email.Body, new ContentType("text/html"));
                var logo = new LinkedResource(typeof(Privobex.Util).Assembly.GetManifestResourceStream("Privobex.BuildMaster.Resources.BuildMasterHeaderLogo.png")) { ContentId = "BuildMasterLogo", ContentType = new ContentType("image/png") };
                alternate.LinkedResources.Add(logo);

                email.AlternateViews.Add(alternate);

                // Users without an address are skipped with a debug message. All remaining
                // addresses share a single message, so every recipient sees the full To list.
                foreach (var user in users)
                {
                    if (string.IsNullOrEmpty(user.EmailAddress))
                    {
                        base.LogDebug("Manual task is assigned to \"" + user.Name + "\", but no email address is associated with the user account.");
                        continue;
                    }

                    email.To.Add(user.EmailAddress);
                }

                // Only this block is guarded, so failures while building the message still
                // propagate. A send failure becomes a warning that names the recipients, and the
                // action continues.
                try
                {
                    if (email.To.Count > 0)
                    {
                        this.LogDebug("Sending manual task notification email to: " + email.To);
                        client.Send(email);
                    }
                    else
                    {
                        base.LogDebug("There are no users with email addresses, therefore no manual task notification emails were sent.");
                    }
                }
                catch (Exception ex)
                {
                    base.LogWarning(string.Format("Could not send manual task notification email to user or users \"{0}\", the underlying error message was: {1}", email.To, ex.Message));
                }
            }
        }

        /// <summary>
        /// Null or empty returns an empty string. Up to 100 characters passes through unchanged.
        /// Anything longer keeps its first 100 characters plus "...", so a 150-character text
        /// becomes 103 characters.
        /// </summary>
        private static string FormatDescription(string desc)
        {
            if (string.IsNullOrEmpty(desc))
                return string.Empty;

            if (desc.Length <= 100)
                return desc;

            return desc.Substring(0, 100) + "...";
        }
    }
}
