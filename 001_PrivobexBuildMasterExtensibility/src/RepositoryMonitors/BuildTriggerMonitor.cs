/*
 * Defines a scheduled build trigger as a repository monitor with no real repository behind it.
 * Each poll reports one entry under an empty branch name, holding a new schedule commit. The file
 * also declares the attribute that both scheduled monitors carry, with schedule UI turned on and
 * branches turned off.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Documentation;
using Privobex.Extensibility.RepositoryMonitors;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.RepositoryMonitors
{
    [DisplayName("Scheduled Build Trigger")]
    [Description("Creates a build on a recurring basis at specified regular interval daily, weekly, or monthly.")]
    [Serialization.PersistFrom("Privobex.BuildMaster.Extensibility.RepositoryMonitors.ScheduleRepositoryMonitor,BuildMasterExtensions")]
    [RepositoryMonitorProperties(UseScheduleUI = true, HasBranches = false)]
    [SlimSerializable]
    public sealed class BuildTriggerMonitor : RepositoryMonitor
    {
        public override Task<IReadOnlyDictionary<string, RepositoryCommit>> GetCurrentCommitsAsync(IRepositoryMonitorContext context)
        {
            // ScheduleRepositoryCommit compares by reference, so the new instance made on each
            // call never equals the one from an earlier call.
            return Task.FromResult<IReadOnlyDictionary<string, RepositoryCommit>>(new Dictionary<string, RepositoryCommit> { { "", new ScheduleRepositoryCommit() } });
        }

        public override RichDescription GetDescription()
        {
            return new RichDescription("Build Trigger");
        }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RepositoryMonitorPropertiesAttribute : Attribute
    {
        public bool UseScheduleUI { get; set; }
        /// <summary>
        /// Branches default to on unless a monitor turns them off, as both monitors here do.
        /// </summary>
        public bool HasBranches { get; set; } = true;
        public bool SystemOnly { get; set; }
    }
}
