/*
 * Resolves an application and its target releases, asks a subclass to create executions for them,
 * and can then wait for each execution to finish and log how it ended. ExecuteAsync calls
 * GetReleaseData, passes the application and release numbers to CreateExecutionsAsync, and, when
 * waiting, starts one WaitForExecution task per returned id. The completed-id list and the
 * execution-id array are shared with GetProgress, which the host may call while those tasks run.
 * GetProgress averages live percentages obtained through a reflected service method. Cancellation
 * is recorded in a flag and reported only after every wait task has ended.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Applications;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Diagnostics;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    public abstract class CreateOrDeployReleasePackageOperationBase : ExecuteOperation
    {
        /// <summary>
        /// Ids of executions whose completion callback has fired; also used as the lock object,
        /// because wait tasks add to it while GetProgress reads it.
        /// </summary>
        private List<int> completedExecutions = new List<int>();

        /// <summary>
        /// Assigned only when waiting is enabled, so GetProgress returns null until then and always
        /// when the operation does not wait.
        /// </summary>
        private int[] allExecutions;

        /// <summary>
        /// Set by any wait task that sees cancellation, then read once after all tasks end, so a
        /// single error is logged however many were canceled.
        /// </summary>
        private bool canceled;

        /// <summary>
        /// The defaults are assigned through the abstract properties, so they land in the
        /// subclass's overridden storage.
        /// </summary>
        internal CreateOrDeployReleasePackageOperationBase()
        {
            this.ReleaseNumber = "latest";
            this.WaitUntilExecutionCompletes = true;
        }

        public abstract string TargetApplicationName { get; set; }
        public abstract string ReleaseNumber { get; set; }
        public abstract bool WaitUntilExecutionCompletes { get; set; }
        public abstract bool Force { get; set; }
        protected bool FailIfCannotCreate { get; set; }

        protected abstract Task<int[]> CreateExecutionsAsync(Applications_Extended application, string[] releaseNumbers);

        /// <summary>
        /// Example: executions {1,2,3}, with 1 completed and 2 and 3 reporting 40 and 80, gives 120
        /// of 200, so 60 percent; executions with no status add to neither sum.
        /// </summary>
        public sealed override OperationProgress GetProgress()
        {
            // Reads the field into a local once, so a concurrent assignment cannot swap the array
            // partway through.
            int[] allExecutions = this.allExecutions;
            if (allExecutions == null)
                return null;

            List<int> incomplete;
            lock (completedExecutions)
            {
                incomplete = allExecutions.Except(this.completedExecutions).ToList();
            }

            if (incomplete.Count == 0)
                return new OperationProgress(100);

            int runningProgress = 0;
            int maxProgress = 0;
            foreach(var id in incomplete)
            {
                var percent = GetExecutionStatus(id);
                if (percent != null)
                {
                    runningProgress += percent.Value;
                    maxProgress += 100;
                }
            }

            // None of the incomplete executions reported a status, so there is no basis for a
            // percentage.
            if (maxProgress == 0)
                return null;

            return new OperationProgress((int)(100.0 * runningProgress / maxProgress));
        }

        public sealed async override Task ExecuteAsync(IOperationExecutionContext context)
        {
            var releaseData = this.GetReleaseData();
            if (releaseData == null)
                return;

            // Either helper may have logged already; a null result here means the reason is on the
            // log.
            int[] executionIds = await this.CreateExecutionsAsync(releaseData.Item1, releaseData.Item2);

            if (executionIds.Length == 0)
            {
                this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Warning, "No executions were created.");
                return;
            }

            if (this.WaitUntilExecutionCompletes)
            {
                // Published before the waits start, so progress queries can see every id from the
                // first completion onward.
                this.allExecutions = executionIds;
                var threads = new List<Task>();
                foreach (int executionId in executionIds)
                {
                    threads.Add(this.WaitForExecution(executionId, context.CancellationToken));
                }

                // Waits run in parallel; each logs its own result as it finishes, so log order
                // follows completion order, not id order.
                await Task.WhenAll(threads);

                if (this.canceled)
                    this.LogError("Operation canceled.");
            }
        }

        /// <summary>
        /// Returns null after logging when nothing can be targeted; the log level depends on
        /// FailIfCannotCreate except for a missing application, which is always an error.
        /// </summary>
        private Tuple<Applications_Extended, string[]> GetReleaseData()
        {
            var application = ApplicationCache.GetApplication(this.TargetApplicationName);

            if (application == null)
            {
                this.LogError($"Could not find application named \"{this.TargetApplicationName}\".");
                return null;
            }

            if (string.IsNullOrEmpty(this.ReleaseNumber))
            {
                if (ApplicationConfiguration.TryCreate(application).ReleaseUsage == ReleaseUsageSettings.Unused)
                {
                    this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Warning, $"Application \"{application.Application_Name}\" does not allow builds without an associated release.");
                    return null;
                }

                // An empty release number yields an array holding one null entry, which means one
                // build with no release; this is refused when the application's release usage is
                // Unused.
                return Tuple.Create(application, new string[1]);
            }

            var releases = DB.Releases_GetReleases(application.Application_Id, ReleaseStatus.Active);

            if (releases.Count == 0)
            {
                this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Warning, $"Application \"{application.Application_Name}\" has no active releases.");
                return null;
            }

            var releaseNumbers = new List<string>(releases.Count);

            if (string.Equals(this.ReleaseNumber, "all", StringComparison.OrdinalIgnoreCase))
            {
                releaseNumbers.AddRange(releases.Select(r => r.Release_Number));
            }
            else if (string.Equals(this.ReleaseNumber, "latest", StringComparison.OrdinalIgnoreCase))
            {
                // "latest" means the active release with the highest Release_Sequence, not the
                // most recently created or highest-numbered one.
                releaseNumbers.Add(releases.OrderByDescending(r => r.Release_Sequence).Select(r => r.Release_Number).First());
            }
            else
            {
                // Matching ignores case, but the stored Release_Number is what gets returned, so
                // its casing is passed on.
                var release = releases.FirstOrDefault(r => string.Equals(r.Release_Number, this.ReleaseNumber, StringComparison.OrdinalIgnoreCase));
                if (release == null)
                {
                    this.Log(this.FailIfCannotCreate ? MessageLevel.Error : MessageLevel.Warning, $"Application \"{application.Application_Name}\" does not have an active \"{this.ReleaseNumber}\" release.");
                    return null;
                }

                releaseNumbers.Add(release.Release_Number);
            }

            return Tuple.Create(application, releaseNumbers.ToArray());
        }

        private async Task WaitForExecution(int executionId, CancellationToken cancellationToken)
        {
            try
            {
                var tcs = new TaskCompletionSource<object>();
                // The callback only completes the task source; TrySetResult makes a repeat
                // callback, or one that arrives after cancellation, harmless.
                Privobex.BuildMaster.API.Builds.RegisterExecutionCompletedCallback(executionId, id => tcs.TrySetResult(null));

                // On cancellation the awaited task throws OperationCanceledException; disposing
                // the registration afterward stops a later cancel from touching a finished wait.
                using (cancellationToken.Register(() => tcs.TrySetCanceled(), useSynchronizationContext: false))
                {
                    await tcs.Task.ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
                this.canceled = true;
                return;
            }

            // Recorded before the database lookup so GetProgress stops polling this id as soon as
            // it is known to be done.
            lock(this.completedExecutions)
            {
                this.completedExecutions.Add(executionId);
            }

            var execution = Data.DB.Executions_GetPipelineStageDeploymentExecution(executionId);

            string message = $"Execution #{execution.Execution_Id} ({execution.Application_Name} {execution.Release_Number} build {execution.Build_Number} to {execution.PipelineStage_Name})";

            // Any status other than Normal or Warning is reported as a failure.
            if (execution.ExecutionStatus_Code == ExecutionStatus.Normal)
            {
                this.LogInformation(message + " completed successfully.");
            }
            else if (execution.ExecutionStatus_Code == ExecutionStatus.Warning)
            {
                this.LogWarning(message + " completed with warnings.");
            }
            else
            {
                this.LogError(message + " failed.");
            }
        }

        /// <summary>
        /// Resolved at most once, on the first progress query; a resolution failure surfaces as an
        /// exception that GetExecutionStatus turns into null.
        /// </summary>
        private static readonly Lazy<Func<Privobex.BuildMaster.Messaging.GetExecutionStatusMessage, Privobex.BuildMaster.Execution.ActiveExecutionStatus>> getExecutionStatus = new Lazy<Func<Privobex.BuildMaster.Messaging.GetExecutionStatusMessage, Privobex.BuildMaster.Execution.ActiveExecutionStatus>>(GetGetExecutionStatusMethod);

        private static int? GetExecutionStatus(int executionId)
        {
            try
            {
                // A null status object, or any exception from the lookup, yields null, which
                // GetProgress treats as "skip this execution".
                return getExecutionStatus.Value(new Privobex.BuildMaster.Messaging.GetExecutionStatusMessage(executionId))?.OverallPercentComplete;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads a service type by its assembly-qualified name and binds its non-public static
        /// handler as a typed delegate, so status can be queried without a public API.
        /// </summary>
        private static Func<Privobex.BuildMaster.Messaging.GetExecutionStatusMessage, Privobex.BuildMaster.Execution.ActiveExecutionStatus> GetGetExecutionStatusMethod()
        {
            var bmassembly = Type.GetType("Privobex.BuildMaster.Windows.ServiceApplication.WebUtil,bmservice");
            var method = bmassembly.GetMethod("HandleGetExecutionStatus", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
            return (Func<Privobex.BuildMaster.Messaging.GetExecutionStatusMessage, Privobex.BuildMaster.Execution.ActiveExecutionStatus>)method.CreateDelegate(typeof(Func<Privobex.BuildMaster.Messaging.GetExecutionStatusMessage, Privobex.BuildMaster.Execution.ActiveExecutionStatus>));
        }
    }
}
