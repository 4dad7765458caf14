/*
 * Scans the database and the loaded extensions for features of an older configuration model, logs
 * each item it finds, and records one boolean flag per feature category on the static Legacy
 * settings. ExecuteAsync runs the detectors in a fixed order through ExecAsync or Exec. Each of
 * these opens a named child log scope for one detector and turns any exception into a logged
 * error, so the later detectors still run. A detector sets its own flag on both the found and the
 * not-found path. The last step ORs every flag into NoLegacyFeaturesDetected, so it must run after
 * all detectors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using Privobex.BuildMaster.Extensibility.Agents.Soap;
using Privobex.BuildMaster.Extensibility.BuildImporters;
using Privobex.BuildMaster.ManualExecutions;
using Privobex.BuildMaster.Pipelines;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Legacy = Privobex.BuildMaster.BuildMasterConfig.Legacy;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// Manual execution whose only outputs are the Legacy flags and the execution log; nothing is
    /// returned to the caller.
    /// </summary>
    public sealed class LegacyFeatureDetectionExecution : ManualExecution
    {
        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            // Stored before any detection starts, so the id is recorded even if every detector
            // later logs an error.
            Legacy.LastExecutionId = context.ExecutionId;

            context.Log.LogInformation("Beginning legacy feature detection...");

            await ExecAsync(context, this.DetectLegacyDeploymentPlans, "Plans");

            await ExecAsync(context, this.DetectAgents, "Agents");

            await ExecAsync(context, this.DetectScmTriggers, "SCM Triggers");

            await ExecAsync(context, this.DetectUrlTriggers, "URL Triggers");

            await ExecAsync(context, this.DetectRecurringBuilds, "Recurring Builds");

            await ExecAsync(context, this.DetectProviders, "Providers");

            await ExecAsync(context, this.DetectServerGroups, "Server Groups");

            await ExecAsync(context, this.DetectExtensionConfigurations, "Extension Configurations");

            await ExecAsync(context, this.DetectVariables, "Variables");

            await ExecAsync(context, this.DetectTemplateVariables, "Template Variables");

            await ExecAsync(context, this.DetectScripts, "Scripts");

            await ExecAsync(context, this.DetectBuildImporters, "Build Importers");

            await ExecAsync(context, this.DetectChangeControls, "Change Controls");

            // The extension check awaits nothing, so it goes through the synchronous Exec wrapper
            // instead of ExecAsync.
            Exec(context, DetectExtensions, "Extensions");

            // Reads the flags the detectors just wrote. A detector that threw before assigning its
            // flag leaves the value from an earlier run, and that stale value still counts here.
            Legacy.NoLegacyFeaturesDetected = !this.AnyLegacyFeaturesDetected();

            context.Log.LogInformation("Legacy feature detection complete.");
        }

        private async Task DetectLegacyDeploymentPlans(ScopedExecutionLog scope)
        {
            var plans = await new DB.Context(false).Plans_GetDeploymentPlansAsync(YNIndicator.Yes);
            // Only the DeploymentPlans result set decides whether anything is found; the
            // application rows are used only to label each plan.
            if (!plans.DeploymentPlans.Any())
            {
                Legacy.DeploymentPlans = false;
                scope.LogInformation("No legacy deployment plans found.");

                return;
            }

            // Group join: each plan gets the sequence of its matching application rows. A plan
            // with no match is shown as "(global)", and a plan linked to several applications
            // shows only the first name. For example, plan 7 with no rows logs "Application:
            // (global)".
            var detectedPlans = from p in plans.DeploymentPlans
                                join a in plans.ApplicationDeploymentPlans on p.DeploymentPlan_Id equals a.DeploymentPlan_Id into app
                                select new
                                {
                                    p.DeploymentPlan_Id,
                                    p.DeploymentPlan_Name,
                                    AppName = app.FirstOrDefault()?.Application_Name ?? "(global)"
                                };
            Legacy.DeploymentPlans = true;
            scope.LogWarning("Legacy deployment plans exist:");
            foreach (var plan in detectedPlans)
                scope.LogWarning($"ID: {plan.DeploymentPlan_Id};\tName: {plan.DeploymentPlan_Name};\tApplication: {plan.AppName}");
        }

        private async Task DetectAgents(ScopedExecutionLog scope)
        {
            // Keeps only records of the plain server type and deserializes each agent
            // configuration through TryDeserialize. Malformed XML then becomes an error value on
            // that row instead of aborting the whole query.
            var agents = (from server in (await new DB.Context(false).Servers_GetServersAsync(YNIndicator.Yes))
                          where server.ServerType_Code == ServerTypeCodes.Server
                          select new
                          {
                              server,
                              agent = TryDeserialize<BuildMasterAgent>(server.Agent_Configuration)
                          }
                    into a
                          where a.agent.error != null || a.agent.obj is LegacyTcpAgent || a.agent.obj is SoapAgent
                          select new
                          {
                              a.server.Server_Id,
                              a.server.Server_Name,
                              Agent = a.agent.obj,
                              Error = a.agent.error
                          }).ToList();

            if (!agents.Any())
            {
                Legacy.Agents = false;
                scope.LogInformation("No legacy agents found.");

                return;
            }
            Legacy.Agents = true;
            scope.LogWarning("Legacy agents found:");
            // For a server whose configuration deserialized cleanly, Error is null and "N/A" is
            // logged in its place.
            foreach (var agent in agents)
                scope.LogWarning($"ID: {agent.Server_Id};\tName: {agent.Server_Name};\tError(s): {agent.Error?.Message ?? "N/A"}");
        }

        private async Task DetectScmTriggers(ScopedExecutionLog scope)
        {
            // The SCM, recurring and URL detectors each fetch the full schedule list and filter by
            // their own Schedule_Type. That is three separate queries, and each category's flag is
            // independent of the others.
            var legacyScm = (from b in (await new DB.Context(false).BuildSchedules_GetBuildSchedulesAsync())
                             where b.Schedule_Type == BuildScheduleTypes.ScmTriggered
                             select b).ToList();

            if (!legacyScm.Any())
            {
                Legacy.ScmTriggers = false;
                scope.LogInformation("No legacy SCM triggers found.");

                return;
            }

            Legacy.ScmTriggers = true;
            scope.LogWarning("Legacy SCM triggers found:");
            foreach (var schedule in legacyScm)
                scope.LogWarning($"ID: {schedule.Schedule_Id};\tApplication: {schedule.Application_Name};\tName: {schedule.Schedule_Name}");
        }

        private async Task DetectRecurringBuilds(ScopedExecutionLog scope)
        {
            var legacyRecurring = (from b in (await new DB.Context(false).BuildSchedules_GetBuildSchedulesAsync())
                                   where b.Schedule_Type == BuildScheduleTypes.Recurring
                                   select b).ToList();

            if (!legacyRecurring.Any())
            {
                Legacy.RecurringBuilds = false;
                scope.LogInformation("No legacy automated recurring builds found.");

                return;
            }

            Legacy.RecurringBuilds = true;
            scope.LogWarning("Legacy automated recurring builds found:");
            foreach (var schedule in legacyRecurring)
                scope.LogWarning($"ID: {schedule.Schedule_Id};\tApplication: {schedule.Application_Name};\tName: {schedule.Schedule_Name}");
        }

        private async Task DetectUrlTriggers(ScopedExecutionLog scope)
        {
            var urlTriggers = (from b in (await new DB.Context(false).BuildSchedules_GetBuildSchedulesAsync())
                               where b.Schedule_Type == BuildScheduleTypes.UrlTriggered
                               select b).ToList();

            if (!urlTriggers.Any())
            {
                Legacy.UrlTriggers = false;
                scope.LogInformation("No legacy URL build triggers found.");

                return;
            }

            Legacy.UrlTriggers = true;
            scope.LogWarning("Legacy URL build triggers found:");
            foreach (var schedule in urlTriggers)
                scope.LogWarning($"ID: {schedule.Schedule_Id};\tApplication: {schedule.Application_Name};\tName: {schedule.Schedule_Name};");
        }

        private async Task DetectProviders(ScopedExecutionLog scope)
        {
            var providers = await new DB.Context(false).Providers_GetProvidersAsync();
            // Both lists come from one provider query. The two flags are set in separate branches
            // with no early return, so an empty SCM list never skips the issue tracking check.
            var scmProviders = providers.Where(p => p.ProviderType_Code == ProviderTypes.SourceControl).ToList();
            var ticketProviders = providers.Where(p => p.ProviderType_Code == ProviderTypes.IssueTracking).ToList();

            if (!scmProviders.Any())
            {
                Legacy.SourceControlProviders = false;
                scope.LogInformation("No legacy SCM providers found.");
            }
            else
            {
                Legacy.SourceControlProviders = true;
                scope.LogWarning("Legacy SCM providers found:");
                foreach (var provider in scmProviders)
                    scope.LogWarning($"ID: {provider.Provider_Id};Name: {provider.Provider_Name}");
            }

            if (!ticketProviders.Any())
            {
                Legacy.IssueTrackingProviders = false;
                scope.LogInformation("No legacy issue tracking providers found.");
            }
            else
            {
                Legacy.IssueTrackingProviders = true;
                scope.LogWarning("Legacy issue tracking  providers found:");
                foreach (var provider in ticketProviders)
                    scope.LogWarning($"ID: {provider.Provider_Id};Name: {provider.Provider_Name}");
            }
        }

        private async Task DetectServerGroups(ScopedExecutionLog scope)
        {
            // The complement of the filter in DetectAgents: every record whose type code is not a
            // plain server is reported as a group or pool.
            var serverGroups = (from s in (await new DB.Context(false).Servers_GetServersAsync(YNIndicator.Yes))
                                where s.ServerType_Code != ServerTypeCodes.Server
                                select s).ToList();

            if (!serverGroups.Any())
            {
                Legacy.ServerGroups = false;
                scope.LogInformation("No legacy server groups or pools found.");

                return;
            }

            Legacy.ServerGroups = true;
            scope.LogWarning("Legacy server groups or pools found:");
            foreach (var server in serverGroups)
                scope.LogWarning($"ID: {server.Server_Id};\tName: {server.Server_Name};\tType: {ServerTypeCodes.GetName(server.ServerType_Code)}");
        }

        private async Task DetectExtensionConfigurations(ScopedExecutionLog scope)
        {
            var configs = await new DB.Context(false).ExtensionConfiguration_GetConfigurationsAsync();
            if (!configs.Any())
            {
                Legacy.ExtensionConfigurations = false;
                scope.LogInformation("No legacy configuration profiles found.");

                return;
            }

            Legacy.ExtensionConfigurations = true;
            scope.LogWarning("Legacy configuration profiles found:");
            foreach (var config in configs)
                scope.LogWarning($"ID: {config.ExtensionConfiguration_Id};\tType Name: {config.QualifiedType_Name};\tProfile Name: {config.Profile_Name}");
        }

        private async Task DetectVariables(ScopedExecutionLog scope)
        {
            // Infrastructure and application scopes only. The template scopes are handled by
            // DetectTemplateVariables, and the two sets share no member, so no declaration is
            // reported by both detectors.
            var nonTemplateScopes = new HashSet<string>(new[]
            {
                VariableScope.Global,
                VariableScope.Environment,
                VariableScope.Server,
                VariableScope.ApplicationGroup,
                VariableScope.Application,
                VariableScope.Deployable
            });

            var declarations = await new DB.Context(false).Variables_GetVariableDeclarationsAsync();
            var legacyDeclarations = declarations.Where(v => nonTemplateScopes.Contains(v.Scope_Code)).ToList();

            // Definitions are filtered with the same scope set as the declarations, so both lists
            // cover exactly the same scopes.
            var definitions = (await new DB.Context(false).Variables_GetAllVariableDefinitionsAsync(YNIndicator.No)).Where(v => nonTemplateScopes.Contains(v.Scope_Code)).ToList();

            // The flag is set if either list has entries. When only one does, the header for the
            // other is still logged with nothing under it.
            if (!definitions.Any() && !legacyDeclarations.Any())
            {
                Legacy.Variables = false;
                scope.LogInformation("No legacy variables found.");

                return;
            }

            Legacy.Variables = true;
            scope.LogWarning("Legacy variable declarations found:");
            foreach (var declaration in legacyDeclarations)
                scope.LogWarning($"ID: {declaration.VariableDeclaration_Id};\tName: {declaration.Variable_Name};\tScope: {VariableScope.GetName(declaration.Scope_Code)}");

            scope.LogWarning("Legacy variable definitions found:");
            foreach (var definition in definitions)
                scope.LogWarning($"ID: {definition.VariableDefinition_Id};\tName: {definition.Variable_Name};\tScope: {VariableScope.GetName(definition.Scope_Code)};\tApplication: {definition.Application_Name}");
        }

        private async Task DetectTemplateVariables(ScopedExecutionLog scope)
        {
            var templateScopes = new HashSet<string>(new[]
            {
                VariableScope.Execution,
                VariableScope.Promotion,
                VariableScope.Build,
                VariableScope.Release
            });

            // Only declarations are checked for template scopes; no definitions are queried here.
            var declarations = (await new DB.Context(false).Variables_GetVariableDeclarationsAsync()).Where(v => templateScopes.Contains(v.Scope_Code)).ToList();

            if (!declarations.Any())
            {
                Legacy.TemplateVariables = false;
                scope.LogInformation("No legacy template variables found.");

                return;
            }

            Legacy.TemplateVariables = true;
            scope.LogWarning("Legacy template variable declarations found:");
            foreach (var declaration in declarations)
                scope.LogWarning($"ID: {declaration.VariableDeclaration_Id};\tName: {declaration.Variable_Name};\tScope: {VariableScope.GetName(declaration.Scope_Code)}");
        }

        private async Task DetectScripts(ScopedExecutionLog scope)
        {
            var scripts = await new DB.Context(false).Scripts_GetScriptsAsync(null, YNIndicator.Yes);

            if (!scripts.Any())
            {
                Legacy.Scripts = false;
                scope.LogInformation("No legacy scripts found.");

                return;
            }

            Legacy.Scripts = true;
            scope.LogWarning("Legacy scripts found:");
            foreach (var script in scripts)
                scope.LogWarning($"ID: {script.Script_Id};\tType: {script.ScriptType_Code};\tProfile Name: {script.Script_Name}");
        }

        private async Task DetectBuildImporters(ScopedExecutionLog scope)
        {
            // Each pipeline row is parsed with CreateFromTable so it can be asked for a build
            // importer template. If parsing throws, ExecAsync logs the error and this detector's
            // flag keeps its previous value.
            var plansWithImporters = (await new DB.Context(false).Pipelines_GetPipelinesAsync())
                                        .Select(p => new
                                        {
                                            p,
                                            pipeline = Pipeline.CreateFromTable(p)
                                        })
                                        .Select(a => new
                                        {
                                            a.p,
                                            importer = a.pipeline.GetBuildImporterTemplate()
                                        })
                                        .Where(a => a.importer != null)
                                        .Select(a => a.p)
                                        .ToList();
            // The application lookup is fetched before the empty check, so this query runs even
            // when no pipeline has an importer.
            var applicationsById = (await new DB.Context(false).Applications_GetApplicationsAsync(null, YNIndicator.Yes))
                .ToDictionary(a => a.Application_Id, a => a.Application_Name);

            if (!plansWithImporters.Any())
            {
                Legacy.BuildImporters = false;
                scope.LogInformation("No legacy build importers found.");

                return;
            }

            Legacy.BuildImporters = true;
            scope.LogWarning("Legacy build importers found in pipelines:");
            // A null Application_Id becomes 0 through GetValueOrDefault. That key normally misses,
            // and the missing lookup falls back to "(global)".
            foreach (var plan in plansWithImporters)
                scope.LogWarning($"ID: {plan.Pipeline_Id};\tName: {plan.Pipeline_Name};\tApplication: {applicationsById.GetValueOrDefault(plan.Application_Id.GetValueOrDefault()) ?? "(global)"}");
        }

        private async Task DetectChangeControls(ScopedExecutionLog scope)
        {
            // Only the ChangeControls_Extended result set is examined to decide whether change
            // controls exist.
            var changeControls = await new DB.Context(false).ChangeControls_GetChangeControlsAsync(applicationDisplay: YNIndicator.Yes);
            if (!changeControls.ChangeControls_Extended.Any())
            {
                Legacy.ChangeControls = false;
                scope.LogInformation("No legacy change controls found.");

                return;
            }

            Legacy.ChangeControls = true;
            scope.LogWarning("Legacy change controls found:");
            // The release column shows the release name and falls back to the release number when
            // the name is null.
            foreach (var control in changeControls.ChangeControls_Extended)
                scope.LogWarning($"ID: {control.ChangeControl_Id};\tApplication: {control.Application_Name}\tRelease: {control.Release_Name ?? control.Release_Number}\tName: {control.ChangeControl_Name};\t");
        }

        private static void DetectExtensions(ScopedExecutionLog scope)
        {
            // Names in this set are skipped before any other check, matched ignoring case. A core
            // extension is never flagged, even if its path ends in .bmx.
            var coreExts = new HashSet<string>(new[]
                {
                    "BuildMaster Core Library",
                    "BuildMaster Core Extensions",
                    "Privobex.BuildMaster",
                    "Privobex SDK"
                },
                StringComparer.OrdinalIgnoreCase);
            bool foundLegacy = false;
            // Unlike the other detectors, this one reads the loaded extension list rather than
            // querying the database.
            foreach (var ext in ExtensionsManager.GetExtensions())
            {
                // A null name is compared as an empty string, which is not in the set, so unnamed
                // extensions still go through the legacy checks.
                if (coreExts.Contains(ext.Name ?? ""))
                {
                    scope.LogDebug("Ignoring " + ext.Name + "...");
                    continue;
                }

                // The three tests are independent. An extension named "FooLegacy" at a path ending
                // ".bmx" logs two warnings but still sets foundLegacy only once.
                bool extIsLegacy = false;
                // The null-conditional call with ?? false treats a null Name, or a null Path
                // below, as not matching.
                if (ext.Name?.EndsWith("Legacy", StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    extIsLegacy = true;
                    scope.LogWarning("Extension " + ext.Name + " is a legacy extension.");
                }
                if (ext.Path?.EndsWith(".inedox", StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    extIsLegacy = true;
                    scope.LogWarning("Extension " + ext.Name + " is an .inedox extension and will no longer be supported.");
                }
                if (ext.Path?.EndsWith(".bmx", StringComparison.OrdinalIgnoreCase) ?? false)
                {
                    extIsLegacy = true;
                    scope.LogWarning("Extension " + ext.Name + " is a .bmx extension and will no longer be supported.");
                }

                if (extIsLegacy)
                {
                    foundLegacy = true;
                }
                else
                {
                    scope.LogDebug("Extension " + ext.Name + " is not legacy.");
                }
            }

            if (foundLegacy)
            {
                scope.LogWarning("Legacy extensions were detected.");
            }
            else
            {
                scope.LogInformation("No legacy extensions were detected.");
            }

            // Assigned only after the loop. If enumeration or a log call throws, Exec logs the
            // error and the flag keeps its earlier value.
            Legacy.Extensions = foundLegacy;
        }

        /// <summary>
        /// Wraps one async detector. The scope is disposed after the detector finishes or fails, so
        /// each category's messages stay grouped under its own name.
        /// </summary>
        private static async Task ExecAsync(IManualExecutionContext context, Func<ScopedExecutionLog, Task> method, string scopeName)
        {
            using (var scope = context.Log.CreateChildScope(scopeName))
            {
                try
                {
                    await method(scope);
                }
                catch (Exception ex)
                {
                    // The exception's full ToString text goes into the log, and the exception is
                    // not rethrown, so ExecuteAsync moves on to the next detector.
                    scope.LogError("Error detecting legacy features: " + ex);
                }
            }
        }

        /// <summary>
        /// Synchronous twin of ExecAsync for detectors that take an Action. It follows the same
        /// scope and catch-all rules.
        /// </summary>
        private static void Exec(IManualExecutionContext context, Action<ScopedExecutionLog> method, string scopeName)
        {
            using (var scope = context.Log.CreateChildScope(scopeName))
            {
                try
                {
                    method(scope);
                }
                catch (Exception ex)
                {
                    scope.LogError("Error detecting legacy features: " + ex);
                }
            }
        }

        /// <summary>
        /// Returns the object with a null error on success, or null with the caught exception on
        /// failure. A persisted value of another type makes the cast throw, and that exception is
        /// returned as the error. A null result gives null and null.
        /// </summary>
        private static (T obj, Exception error) TryDeserialize<T>(string value)
            where T : class
        {
            try
            {
                return ((T)Persistence.DeserializeFromPersistedObjectXml(value), null);
            }
            catch (Exception ex)
            {
                return (null, ex);
            }
        }

        /// <summary>
        /// Any single true flag makes the result true. A flag that was not assigned during this run
        /// contributes whatever value it already held.
        /// </summary>
        private bool AnyLegacyFeaturesDetected()
        {
            return
                Legacy.Agents ||
                Legacy.BuildImporters ||
                Legacy.ChangeControls ||
                Legacy.DeploymentPlans ||
                Legacy.ExtensionConfigurations ||
                Legacy.Extensions ||
                Legacy.IssueTrackingProviders ||
                Legacy.RecurringBuilds ||
                Legacy.ScmTriggers ||
                Legacy.Scripts ||
                Legacy.ServerGroups ||
                Legacy.SourceControlProviders ||
                Legacy.TemplateVariables ||
                Legacy.UrlTriggers ||
                Legacy.Variables;
        }
    }
}
