/*
 * Blocks an execution until the current release's change controls that target the execution's
 * environment, optionally limited to one group, are marked performed. Execute finds the
 * unperformed controls tied to that environment and checks each once through getperf. It then
 * polls every two seconds until every pending id has a performed record, checking cancellation and
 * timeout on each pass.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Web;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Tables = Privobex.BuildMaster.Data.Tables;
using Domains = Privobex.BuildMaster.Data.Domains;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    [DisplayName("Wait for Change Controls")]
    [Description("Halts execution until specified Change Controls have been performed.")]
    [CustomEditor(typeof(WaitForChangeControlsActionEditor))]
    [Tag("change-controls"), Tag("buildmaster")]
    public sealed class WaitForChangeControlsAction : ActionBase
    {
        /// <summary>
        /// When blank, controls of every group are waited on; otherwise group names must match,
        /// ignoring case.
        /// </summary>
        [Persistent]
        public string ChangeControlGroupName { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription(
                    "Wait for ",
                    new Hilite(this.ChangeControlGroupName),
                    " Change Controls"
                )
            );
        }

        /// <summary>
        /// Returns the first performed record for the control in the given environment, or null
        /// while none exists; both the first check and the poll loop rely on this null test.
        /// </summary>
        private static Tables.ChangeControlPerformances_Extended getperf(Tables.ChangeControls_Extended cc, int envid)
        {
            return DB.ChangeControls_GetChangeControlPerformances(
                applicationId: cc.Application_Id,
                changeControlId: cc.ChangeControl_Id,
                releaseNumber: cc.Release_Number,
                performed_Indicator: (YNIndicator)Domains.YN.Yes,
                environmentId: envid
            ).FirstOrDefault();
        }

        protected override void Execute()
        {
            // The execution is read to learn which environment it runs in.
            var exec = DB.Builds_GetExecution(this.Context.ExecutionId);

            LogDebug("Retrieving Change Controls controls for Release {0} in group: {1}...", this.Context.ReleaseNumber, AH.CoalesceStr(this.ChangeControlGroupName, "(any)"));
            // The single query result is wrapped in an array so SelectMany can flatten its control
            // rows, keeping only controls linked to the execution's environment.
            var liveChangeControls = new DB.Outputs.ChangeControls_GetChangeControls[]
            {
                DB.ChangeControls_GetChangeControls(
                    applicationId: this.Context.ApplicationId,
                    releaseNumber: this.Context.ReleaseNumber,
                    performedInd: (YNIndicator)Domains.YN.No
                )
            }
            .SelectMany(
                ds => ds.ChangeControls_Extended.Where(
                    cc => ds.ChangeControlEnvironments_Extended.Any(
                        cce => cce.ChangeControl_Id == cc.ChangeControl_Id
                            && cce.Environment_Id == exec.Environment_Id
                    )
                )
            );

            liveChangeControls = liveChangeControls.Where(
                cc => string.IsNullOrEmpty(this.ChangeControlGroupName) ||
                string.Equals(cc.Group_Name, this.ChangeControlGroupName, StringComparison.OrdinalIgnoreCase)
            );

            // The list is materialized once, so later passes do not query the database for the
            // controls again.
            liveChangeControls = liveChangeControls.ToList();

            if (!liveChangeControls.Any())
            {
                LogInformation("No Change Controls are associated with this release and environment.");
                return;
            }

            var unperfed = new System.Collections.Generic.List<int>();
            foreach (var cc in liveChangeControls)
            {
                // A null environment id becomes 0 here.
                var perf = getperf(cc, exec.Environment_Id.GetValueOrDefault());
                if (perf == null)
                {
                    LogInformation("Waiting on {0} to be performed by {1}...", cc.ChangeControl_Name, cc.Principal_Name);
                    unperfed.Add(cc.ChangeControl_Id);
                }
                else
                {
                    LogDebug("{0} has already been performed.", cc.ChangeControl_Name);
                }
            }

            // This filter is lazy and reads unperfed each time it is enumerated, so ids removed
            // below drop out of later passes.
            liveChangeControls = liveChangeControls.Where(cc => unperfed.Contains(cc.ChangeControl_Id));

            // The body runs at least once, so even when all controls are already performed there
            // is one pass and a wait of up to two seconds.
            do
            {
                var perfed = new System.Collections.Generic.List<int>();

                foreach (var cc in liveChangeControls)
                {
                    var perf = getperf(cc, exec.Environment_Id.GetValueOrDefault());
                    if (perf != null)
                    {
                        this.LogDebug("{0} has been been performed.", cc.ChangeControl_Name);
                        perfed.Add(cc.ChangeControl_Id);
                    }
                }

                unperfed.RemoveAll(i => perfed.Contains(i));

                // Waiting on the cancellation handle lets a cancel end the pause early; the next
                // line then throws on cancel or an expired timeout.
                this.Context.CancellationToken.WaitHandle.WaitOne(2000);
                this.ThrowIfCanceledOrTimeoutExpired();
            }
            while (unperfed.Any());

            this.LogInformation("Change Controls have been performed.");
        }
    }
}
