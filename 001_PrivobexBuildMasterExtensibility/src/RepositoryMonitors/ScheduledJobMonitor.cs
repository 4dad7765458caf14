/*
 * Declares a system-only scheduled job monitor, plus the commit type that both scheduled monitors
 * report. Like the build trigger, it returns one empty-named entry holding a new
 * ScheduleRepositoryCommit on each call.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.RepositoryMonitors
{
    [DisplayName("Scheduled Job")]
    [RepositoryMonitorProperties(UseScheduleUI = true, HasBranches = false, SystemOnly = true)]
    [SlimSerializable]
    public sealed class ScheduledJobMonitor : RepositoryMonitor
    {
        public override Task<IReadOnlyDictionary<string, RepositoryCommit>> GetCurrentCommitsAsync(IRepositoryMonitorContext context)
        {
            return Task.FromResult<IReadOnlyDictionary<string, RepositoryCommit>>(new Dictionary<string, RepositoryCommit> { { "", new ScheduleRepositoryCommit() } });
        }

        public override RichDescription GetDescription()
        {
            return new RichDescription("Scheduled Job");
        }
    }

    [SlimSerializable]
    public sealed class ScheduleRepositoryCommit : RepositoryCommit
    {
        /// <summary>
        /// Two commits are equal only when they are the same object, so commits from separate polls
        /// always differ.
        /// </summary>
        public override bool Equals(RepositoryCommit other) => ReferenceEquals(this, other);

        public override string GetFriendlyDescription() => "Scheduled task";

        /// <summary>
        /// Uses the runtime identity hash so that hashing agrees with the reference-based Equals
        /// above.
        /// </summary>
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        public override string ToString() => "Scheduled task";
    }
}
