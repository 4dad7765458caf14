using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Data;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Messaging;
using Privobex.BuildMaster.API;
using Privobex.Diagnostics;
using Privobex.Documentation;
using System.Threading;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    /// <summary>
    /// Creates or promotes builds and waits for their execution to complete.
    /// </summary>
    public abstract class CreateOrPromoteBuildOperationBase : ExecuteOperation
    {
        /// <summary>
        /// Holds the execution IDs for completed executions.
        /// </summary>
        private List<int> completedExecutions = new List<int>();
        private int[] allExecutions;
        private bool canceled;

        /// <summary>
        /// Initializes a new instance of the <see cref="CreateOrPromoteBuildOperationBase"/> class.
        /// </summary>
        internal CreateOrPromoteBuildOperationBase()
        {
        }

        /// <summary>
        /// Gets or sets the release number.
        /// </summary>
        [Required]
        [ScriptAlias("ReleaseNumber")]
        [DefaultValue("latest")]
        [DisplayName("Release number")]
        [Description("The release number in the target application; may be a specific release number, \"latest\" or \"all\".")]
        public string ReleaseNumber { get; set; } = "latest";

        /// <summary>
        /// Gets or sets the name of the target application.
        /// </summary>
        [Required]
        [ScriptAlias("Application")]
        [DisplayName("Target application")]
        [Description("The name of the target application.")]
        public string TargetApplicationName { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to wait until all created executions have completed.
        /// </summary>
        [ScriptAlias("Wait")]
        [DefaultValue(true)]
        [DisplayName("Wait for execution")]
        [Description("When true, the operation will not complete until all created executions have completed.")]
        public bool WaitUntilExecutionCompletes { get; set; } = true;
        /// <summary>
        /// Gets or sets a value indicating whether promotion will be forced if necessary.
        /// </summary>
        [ScriptAlias("ForcePromotion")]
        [DisplayName("Force promotion")]
        [Description("When true, promotion will be forced if necessary.")]
        public bool ForcePromotion { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to fail the operation if executions cannot be created.
        /// </summary>
        protected bool FailIfCannotCreate { get; set; }

        /// <summary>
        /// Returns the operational progress.
        /// </summary>
        /// <returns>Operation progress.</returns>
        public sealed override OperationProgress GetProgress()
        {
            // The field is read into a local once, because ExecuteAsync may assign it while
            // progress is being polled. It stays null until the operation is waiting, so no
            // progress is reported before then or when waiting is turned off.
            var allExecs = this.allExecutions;
            if (allExecs == null)
                return null; // operation hasn't run yet, so we don't have any executions registered

            List<int> incompleteExecs;
            // Completion callbacks add to this list from other threads, so it is read under the
            // same lock that WaitForExecution uses when adding.
            lock (this.completedExecutions)
                incompleteExecs = allExecs.Except(this.completedExecutions).ToList();

            // Executions that have finished count as fully done. Only the remaining ones are asked
            // for a live percentage.
            if (incompleteExecs.Count == 0)
                return new OperationProgress(100); // all executions have completed

            int totalProgress = 0;
            int expectedProgress = 0;
            foreach (var executionId in incompleteExecs)
            {
                int? pcComplete = GetExecutionStatus(executionId);
                if (pcComplete != null)
                {
                    totalProgress += pcComplete.Value;
                    expectedProgress += 100;
                }
            }

            // Incomplete executions whose status could not be read add nothing to either sum, so
            // progress is averaged only over those reporting. If none report, no progress is
            // reported. Example: two executions at 40 and 80 give 100 *
            // 120 / 200 = 60.
            if (expectedProgress == 0)
                return null;
            return new OperationProgress((int)(100.0 * totalProgress / expectedProgress));
        }

        public sealed override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            var releaseData = this.GetReleaseData();
            // GetReleaseData has already logged why no release data was found.
            if (releaseData == null)
                return;

            int[] executions = this.CreateExecutions(releaseData.Item1, releaseData.Item2);

            // Abort on an error
            if (executions.Length == 0)
            {
                this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Warning, "No executions were created.");
                return;
            }

            if (this.WaitUntilExecutionCompletes)
            {
                // This is assigned only when waiting, and before any wait starts, so GetProgress
                // sees the full set of executions.
                this.allExecutions = executions;

                // wait until all executions have completed, then exit operation
                var tasks = new List<Task>();
                foreach (var execution in executions)
                    tasks.Add(this.WaitForExecution(execution, context.CancellationToken));

                // All executions are waited on together. One cancellation does not stop the other
                // waits from being awaited to their end.
                await Task.WhenAll(tasks);

                if (this.canceled)
                    this.LogError("Operation canceled.");
            }
        }

        /// <summary>
        /// Called by the derived class to have the releases created.
        /// </summary>
        /// <param name="application">The application.</param>
        /// <param name="releaseNumbers">The release numbers.</param>
        /// <returns>Created executions.</returns>
        protected abstract int[] CreateExecutions(Applications_Extended application, string[] releaseNumbers);

        /// <summary>
        /// Gets application and release numbers.
        /// </summary>
        /// <returns>Application and release numbers, or null if none were found.</returns>
        private Tuple<Applications_Extended, string[]> GetReleaseData()
        {
            // Application names are matched without regard to case. The first match is used.
            var app = DB.Applications_GetApplications().FirstOrDefault(a => string.Equals(a.Application_Name, this.TargetApplicationName, StringComparison.OrdinalIgnoreCase));
            if (app == null)
            {
                this.LogError($"Could not find application named \"{this.TargetApplicationName}\".");
                return null;
            }

            // Only active releases are considered for "all", "latest" and named releases alike.
            var allReleases = DB.Releases_GetReleases(app.Application_Id, ReleaseStatus.Active, null);

            if (allReleases.Count == 0)
            {
                this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Warning, $"Application \"{app.Application_Name}\" has no active releases.");
                return null;
            }

            var releaseNumbers = new List<string>(allReleases.Count);

            // The keywords "all" and "latest" are matched without regard to case. A release whose
            // number is literally "all" or "latest" can therefore never be chosen by name.
            if (string.Equals(this.ReleaseNumber, "all", StringComparison.OrdinalIgnoreCase))
            {
                // attempt to create a build for every release
                releaseNumbers.AddRange(allReleases.Select(r => r.Release_Number));
            }
            else if (string.Equals(this.ReleaseNumber, "latest", StringComparison.OrdinalIgnoreCase))
            {
                // only attempt to create a build for the latest release
                releaseNumbers.Add(allReleases.OrderByDescending(r => r.Release_Sequence).Select(r => r.Release_Number).First());
            }
            else
            {
                // A named release is matched without regard to case, but the stored Release_Number
                // is passed on rather than the text that was entered.
                var release = allReleases.FirstOrDefault(r => string.Equals(r.Release_Number, this.ReleaseNumber, StringComparison.OrdinalIgnoreCase));
                if (release == null)
                {
                    this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Warning, $"Application \"{app.Application_Name}\" does not have an active \"{this.ReleaseNumber}\" release.");
                    return null;
                }

                releaseNumbers.Add(release.Release_Number);
            }

            return Tuple.Create(app, releaseNumbers.ToArray());
        }
        /// <summary>
        /// Waits until the execution completes and logs its outcome.
        /// </summary>
        /// <param name="executionId">The execution id.</param>
        /// <param name="cancellationToken"></param>
        private async Task WaitForExecution(int executionId, CancellationToken cancellationToken)
        {
            try
            {
                var tcs = new TaskCompletionSource<object>();
                // TrySetResult and TrySetCanceled are used because the completion callback and
                // cancellation can both fire. Whichever comes first decides the outcome, and the
                // other is ignored.
                Builds.RegisterExecutionCompletedCallback(executionId, id => tcs.TrySetResult(null));
                // Disposing the registration detaches the cancel callback once this execution has
                // finished.
                using (cancellationToken.Register(() => tcs.TrySetCanceled()))
                {
                    await tcs.Task.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                // This flag is shared by all waits. Any single canceled wait makes ExecuteAsync
                // log one cancellation error after every wait has ended.
                this.canceled = true;
                return;
            }

            // The execution is recorded as complete before its row is loaded, so progress
            // reporting no longer asks for its live status.
            lock (this.completedExecutions)
                this.completedExecutions.Add(executionId);

            var execution = DB.Builds_GetExecution(executionId);
            string desc = $"Execution #{execution.Execution_Id} ({execution.Application_Name} {execution.Release_Number} build {execution.Build_Number} to {execution.PipelineStageTarget_Name})";
            // Only Normal counts as success and Warning as a warning. Every other status code is
            // logged as a failure.
            if (execution.ExecutionStatus_Code == ExecutionStatus.Normal)
                this.LogInformation(desc + " completed successfully.");
            else if (execution.ExecutionStatus_Code == ExecutionStatus.Warning)
                this.LogWarning(desc + " completed with warnings.");
            else
                this.LogError(desc + " failed.");
        }

        /// <summary>
        /// The delegate is built by reflection once, on first use, and then shared by every
        /// instance and thread.
        /// </summary>
        private static readonly Lazy<Func<GetExecutionStatusMessage, ActiveExecutionStatus>> getExecutionStatus = new Lazy<Func<GetExecutionStatusMessage, ActiveExecutionStatus>>(GetGetExecutionStatusMethod);

        private static int? GetExecutionStatus(int executionId)
        {
            try
            {
                // Any failure to look up or call the status handler, including a missing type or
                // method in the Lazy factory, becomes null. The execution is then left out of the
                // progress average.
                return getExecutionStatus.Value(new GetExecutionStatusMessage(executionId))?.OverallPercentComplete;
            }
            catch
            {
                return null;
            }
        }

        private static Func<GetExecutionStatusMessage, ActiveExecutionStatus> GetGetExecutionStatusMethod()
        {
            // This is an internal method, so we use reflection to get it
            var type = Type.GetType("Privobex.BuildMaster.Windows.ServiceApplication.WebUtil,bmservice");
            // The handler is looked up as a non-public static method. Its delegate signature must
            // match exactly, or CreateDelegate throws inside the Lazy factory.
            var method = type.GetMethod("HandleGetExecutionStatus", BindingFlags.NonPublic | BindingFlags.Static);
            return (Func<GetExecutionStatusMessage, ActiveExecutionStatus>)method.CreateDelegate(typeof(Func<GetExecutionStatusMessage, ActiveExecutionStatus>));
        }
    }
}
