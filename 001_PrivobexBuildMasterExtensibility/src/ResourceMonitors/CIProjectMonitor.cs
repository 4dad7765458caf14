/*
 * Turns a CI project's stored builds into monitor states, one per build scope, and syncs builds
 * from the CI server into the database. GetCurrentStatesAsync reads stored builds, applies
 * optional status and build-variable filters, and keys the passing builds by scope, ignoring case.
 * SyncCIProjectAsync fetches builds from the server, saves them, and records the project's last
 * sync time and error. CILatestBuildState treats two states as equal when their build IDs match,
 * ignoring case.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.TableTypes;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.CIServers;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors
{
    [DisplayName("CI Project Monitor")]
    [Description("Monitors a CI project for new builds")]
    [CustomEditor(typeof(CIProjectMonitorEditor))]
    public sealed class CIProjectMonitor : ResourceMonitor<CILatestBuildState, CIProject>
    {
        /// <summary>
        /// When empty or null, builds of any status pass; otherwise the build's status must match
        /// one of these names, ignoring case.
        /// </summary>
        [Persistent]
        public string[] StatusNames { get; set; }
        /// <summary>
        /// Each entry is "name", "name=value" or "name=prefix*"; all entries must match for a build
        /// to pass.
        /// </summary>
        [Persistent]
        public string[] VariableFilters { get; set; }

        /// <summary>
        /// The context must be a BuildMasterResourceMonitorContext, or the cast throws; stored
        /// builds are read in the order the database returns them.
        /// </summary>
        public override async Task<IReadOnlyDictionary<string, ResourceMonitorState>> GetCurrentStatesAsync(IResourceMonitorContext _context, CancellationToken cancellationToken)
        {
            var context = (BuildMasterResourceMonitorContext)_context;
            var states = new Dictionary<string, ResourceMonitorState>(StringComparer.OrdinalIgnoreCase);
            foreach (var b in await DB.CIServerBuilds_GetBuildsAsync(context.Model.ResourceInfo.SecureResource_Id, 10))
            {
                var scope = b.Scope_Text;                
                var state = new CILatestBuildState(b);

                // Only the first build for a scope that passes the filters is kept. A build that
                // fails a filter is never added, so a later build with the same scope can still
                // take that slot.
                if (states.ContainsKey(scope))
                    continue;

                var latestState = (CILatestBuildState)state;
                if (latestState.BuildInfo == null)
                    throw new InvalidOperationException("BuildInfo is missing.");

                if (this.StatusNames?.Length > 0)
                {
                    context.LogDebug("Verifying required status (" + string.Join(", ", this.StatusNames) + ") ...");
                    if (!this.StatusNames.Contains(latestState.BuildInfo.Status_Text, StringComparer.OrdinalIgnoreCase))
                    {
                        context.LogDebug("Build's status (" + latestState.BuildInfo.Status_Text + ") does not meet the requirement.");
                        continue;
                    }
                }

                if (this.VariableFilters?.Length > 0)
                {
                    // Variables are fetched only when filters exist, because this queries the CI
                    // server once for each build checked.
                    var project = (CIProject)context.Model.Resource;
                    context.LogDebug("Querying for Build Variable Values...");
                    var variables = await project.GetBuildVariablesAsync(latestState.BuildId, context, cancellationToken)
                        .ToDictionaryAsync(k => k.Key, k => k.Value, StringComparer.OrdinalIgnoreCase, cancellationToken);

                    bool meetsRequirement = true;
                    foreach (var filter in this.VariableFilters)
                    {
                        // With a limit of two parts and empty parts removed, "Env=Prod" gives name
                        // Env and value Prod, while "Env" or "Env=" gives just the name, whose
                        // value then defaults to "*".
                        var parts = filter.Split('=', 2, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length == 0)
                            continue;

                        var name = parts[0];
                        var value = (parts.Length == 1) ? "*" : parts[1];

                        string actualValue;
                        if (!variables.TryGetValue(name, out actualValue))
                        {
                            this.LogDebug("A required variable named \"" + name + "\" was not found.");
                            meetsRequirement = false;
                            break;
                        }

                        // The filter value "*" accepts any value.
                        if (value == "*")
                            continue;

                        // A trailing "*" makes the filter a prefix match, ignoring case; for
                        // example "1.*" matches "1.4.2" because it starts with "1.".
                        if (value.EndsWith('*') && actualValue.StartsWith(value.TrimEnd('*'), StringComparison.OrdinalIgnoreCase))
                            continue;

                        // Any remaining filter value needs an exact match, ignoring case; one
                        // failed filter rejects the whole build.
                        if (!value.Equals(actualValue, StringComparison.OrdinalIgnoreCase))
                        {
                            this.LogDebug($"The required variable \"{name}\" does not have the required value (\"{value}\"). Value is \"{actualValue}\".");
                            meetsRequirement = false;
                            break;
                        }
                    }
                    if (!meetsRequirement)
                        continue;
                }
                states.Add(scope, state);
            }
            return states;
        }
        public override RichDescription GetDescription()
        {
            // With StatusNames ["Success"] and filter "Env=Prod", this reads: Monitoring builds
            // with Success status and variables matching filter "Env=Prod".
            var statusNames = this.StatusNames?.Length > 0 ? string.Join(", ", this.StatusNames) : "any";
            var variableFilters = this.VariableFilters?.Length > 0 ? " and variables matching filter \"" + string.Join(", ", this.VariableFilters) + "\"" : "";

            return new RichDescription("Monitoring builds with " + statusNames + " status" + variableFilters);
        }

        /// <summary>
        /// On fetch failure, the error message is saved on the project and the exception is
        /// rethrown. On success, the builds are stored and the error is cleared in one transaction.
        /// </summary>
        public static async Task SyncCIProjectAsync(CIProject project, SecureResources projectInfo, ILogSink log, CancellationToken cancellationToken)
        {
            using var db = new BuildMaster.Data.DB.Context();

            // Re-serializes the whole project with its new sync time and error, and writes it back
            // under the resource's existing name, description, application, type, credential and
            // ID.
            async Task WriteError(string lastError)
            {
                project.LastSyncError = lastError;
                project.LastSync = DateTime.UtcNow;
                await db.SecureResources_CreateOrUpdateSecureResourceAsync(
                    projectInfo.SecureResource_Name,
                    projectInfo.SecureResource_Description,
                    projectInfo.Application_Id,
                    projectInfo.ResourceType_Code,
                    Persistence.SerializeToPersistedObjectXml(project),
                    projectInfo.Credential_Name,
                    projectInfo.SecureResource_Id
                );
            }

            // New entries start with no imported build ID.
            static CIServerBuildEntry asEntry(CIBuildInfo b) => new()
            {
                CIBuild_Date = b.Date,
                CIBuild_Id = b.Id,
                CIBuild_Number = b.Number,
                CIBuild_Url = b.Url,
                Scope_Text = b.Scope,
                Status_Text = b.Status,
                LastImported_Build_Id = null
            };

            List<CIServerBuildEntry> builds = new();
            try
            {
                log?.LogDebug($"Getting latest builds from \"{project.ProjectId}\"...");
                await foreach (var b in project.GetBuildsAsync(new CredentialResolutionContext(projectInfo.Application_Id,null), cancellationToken).ConfigureAwait(false))
                {
                    log?.LogDebug($"{b.Id}: {b.Status}");
                    builds.Add(asEntry(b));
                }
            }
            catch (Exception ex)
            {
                await WriteError(ex.Message);
                throw;
            }

            // Storing builds and clearing the last error commit together, so the saved project
            // never shows success without the builds.
            db.BeginTransaction();
            await db.CIServerBuilds_EnsureBuildsAsync(projectInfo.SecureResource_Id, builds).ConfigureAwait(false);
            await WriteError(null);
            db.CommitTransaction();
        }
    }


    [DisplayName("Build")]
    public sealed class CILatestBuildState : ResourceMonitorState
    {
        /// <summary>
        /// A state made this way has a null BuildInfo; only the internal constructor sets it.
        /// </summary>
        public CILatestBuildState() { }
        internal CILatestBuildState(CIServerBuilds_Extended buildInfo) 
        { 
            this.BuildId = buildInfo.CIBuild_Id;
            BuildInfo = buildInfo;
        }

        [Persistent]
        public string BuildId { get; set; }

        /// <summary>
        /// Not persisted; only BuildId survives serialization.
        /// </summary>
        internal CIServerBuilds_Extended BuildInfo { get; }

        public override bool Equals(ResourceMonitorState other)
        {
            return other is CILatestBuildState buildState && string.Equals(this.BuildId, buildState.BuildId, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Uses the same case-insensitive comparer as Equals, so states that are equal get the same
        /// hash; a null ID hashes like an empty string.
        /// </summary>
        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(this.BuildId ?? string.Empty);
        }
        public override RichDescription GetDescription()
        {
            return new RichDescription(this.BuildId);
        }
    }
}
