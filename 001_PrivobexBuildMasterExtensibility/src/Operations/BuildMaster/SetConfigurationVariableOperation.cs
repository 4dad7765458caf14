/*
 * Defines a script operation that creates or updates a configuration variable scoped to any mix of
 * environment, server role, server, application group, application and deployable. GetDescription
 * turns the raw configuration into a one-line summary plus a scope line. ExecuteAsync needs a
 * BuildMaster context and turns the value into a type code and UTF-8 bytes. It then resolves each
 * given scope name to its database id in a fixed order and stops at the first name it cannot
 * resolve. Only when every given name resolves does it make one create-or-update call, passing
 * null for each scope left blank.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Variables;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    [DisplayName("Set Configuration Variable")]
    [Description("Creates or updates a variable in BuildMaster.")]
    [ScriptAlias("Set-ConfigurationVariable")]
    [DefaultProperty(nameof(VariableName))]
    [Tag("buildmaster")]
    [Tag("servers")]
    [Tag("applications")]
    public sealed class SetConfigurationVariableOperation : ExecuteOperation
    {
        /// <summary>
        /// Name of the variable to create or update; the description shows it with a leading $.
        /// </summary>
        [Required]
        [ScriptAlias("Variable")]
        [DisplayName("Variable name")]
        public string VariableName { get; set; }
        /// <summary>
        /// Value to store; its runtime type picks the stored type code, and its text form becomes
        /// the stored bytes.
        /// </summary>
        [Required]
        [ScriptAlias("Value")]
        [DisplayName("Variable value")]
        public RuntimeValue VariableValue { get; set; }

        /// <summary>
        /// Application scope, resolved by name through ApplicationCache; when this is blank but
        /// Deployable is set, the application in the execution context is used instead.
        /// </summary>
        [ScriptAlias("Application")]
        [DisplayName("Application")]
        [SuggestableValue(typeof(ApplicationNameSuggestionProvider))]
        public string Application { get; set; }
        [ScriptAlias("ApplicationGroup")]
        [DisplayName("Application group")]
        [SuggestableValue(typeof(ApplicationGroupNameSuggestionProvider))]
        public string ApplicationGroup { get; set; }
        /// <summary>
        /// Deployable scope, looked up only among the deployables of the resolved application.
        /// </summary>
        [ScriptAlias("Deployable")]
        [DisplayName("Deployable")]
        public string Deployable { get; set; }
        [ScriptAlias("Server")]
        [DisplayName("Server")]
        [SuggestableValue(typeof(ServerNameSuggestionProvider))]
        public string Server { get; set; }
        [ScriptAlias("ServerRole")]
        [DisplayName("Server role")]
        [SuggestableValue(typeof(ServerRoleNameSuggestionProvider))]
        public string ServerRole { get; set; }
        /// <summary>
        /// Environment scope; like the other scope names, it is matched against the database
        /// without regard to case.
        /// </summary>
        [ScriptAlias("Environment")]
        [DisplayName("Environment")]
        public string Environment { get; set; }

        /// <summary>
        /// Reads the raw configuration values, not the properties, and appends one phrase per
        /// non-empty scope in a fixed order. For example, Server web01 with Environment Prod gives
        /// " on server web01 on environment Prod"; with no scope set, the second line is just
        /// "globally".
        /// </summary>
        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
        {
            var targeting = new List<object>();
            // The application phrase also appears when only Deployable is set, because a
            // deployable belongs to an application; in that case the name shows as "?".
            if (!string.IsNullOrEmpty((string)config[nameof(Application)]) || !string.IsNullOrEmpty((string)config[nameof(Deployable)]))
            {
                targeting.Add(" on application ");
                targeting.Add(new ApplicationHilite(AH.CoalesceString(config[nameof(Application)], "?")));
            }

            if (!string.IsNullOrEmpty((string)config[nameof(Deployable)]))
            {
                targeting.Add(" deployable ");
                targeting.Add(new Hilite((string)config[nameof(Deployable)]));
            }

            if (!string.IsNullOrEmpty((string)config[nameof(ApplicationGroup)]))
            {
                targeting.Add(" on application group ");
                targeting.Add(new Hilite((string)config[nameof(ApplicationGroup)]));
            }

            if (!string.IsNullOrEmpty((string)config[nameof(Server)]))
            {
                targeting.Add(" on server ");
                targeting.Add(new Hilite((string)config[nameof(Server)]));
            }

            if (!string.IsNullOrEmpty((string)config[nameof(ServerRole)]))
            {
                targeting.Add(" on server role ");
                targeting.Add(new Hilite((string)config[nameof(ServerRole)]));
            }

            if (!string.IsNullOrEmpty((string)config[nameof(Environment)]))
            {
                targeting.Add(" on environment ");
                targeting.Add(new Hilite((string)config[nameof(Environment)]));
            }

            // DefaultIfEmpty supplies the single "globally" element only when no scope phrase was
            // added.
            return new ExtendedRichDescription(
                new RichDescription(
                    "Set ",
                    new Hilite("$" + (string)config[nameof(VariableName)]),
                    " = ",
                    new Hilite((string)config[nameof(VariableValue)])
                ),
                new RichDescription(targeting.DefaultIfEmpty("globally").ToArray())
            );
        }

        public override async Task ExecuteAsync(IOperationExecutionContext context)
        {
            // Any other kind of context fails here with NotSupportedException, before any logging
            // or database work.
            var bmContext = context as IBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this operation");

            this.LogInformation($"Setting {this.VariableName} variable...");
            this.LogDebug("Application: " + AH.CoalesceString(this.Application, "(any)"));
            this.LogDebug("Application group: " + AH.CoalesceString(this.ApplicationGroup, "(any)"));
            this.LogDebug("Deployable: " + AH.CoalesceString(this.Deployable, "(any)"));
            this.LogDebug("Server: " + AH.CoalesceString(this.Server, "(any)"));
            this.LogDebug("Server role: " + AH.CoalesceString(this.ServerRole, "(any)"));
            this.LogDebug("Environment: " + AH.CoalesceString(this.Environment, "(any)"));

            // Maps scalar, vector and map values to the one-letter type codes S, V and M that are
            // passed to the database.
            string variableType = AH.Switch<RuntimeValueType, string>(this.VariableValue.ValueType)
                .Case(RuntimeValueType.Scalar, "S")
                .Case(RuntimeValueType.Vector, "V")
                .Case(RuntimeValueType.Map, "M")
                .End();

            // The value is stored as the UTF-8 bytes of its processed string form.
            var value = ProcessedString.FromRuntimeValue(this.VariableValue).ToString();
            byte[] valueBytes = Encoding.UTF8.GetBytes(value);

            // The data context lives until the method ends, so it covers every lookup and the
            // final write.
            using var db = new Context();
            int? environmentId = null;
            // Each scope lookup loads the full list and takes the first case-insensitive name
            // match. An unknown name logs an error and returns without writing, so a misspelled
            // scope name never turns into a null id in the write.
            if (!string.IsNullOrEmpty(this.Environment))
            {
                var environments = await db.Environments_GetEnvironmentsAsync();
                environmentId = environments.FirstOrDefault(e => string.Equals(e.Environment_Name, this.Environment, StringComparison.OrdinalIgnoreCase))?.Environment_Id;
                if (environmentId == null)
                {
                    this.LogError($"Unknown environment: {this.Environment}");
                    return;
                }
            }

            int? serverRoleId = null;
            if (!string.IsNullOrEmpty(this.ServerRole))
            {
                var serverRoles = await db.ServerRoles_GetServerRolesAsync();
                serverRoleId = serverRoles.FirstOrDefault(r => string.Equals(r.ServerRole_Name, this.ServerRole, StringComparison.OrdinalIgnoreCase))?.ServerRole_Id;
                if (serverRoleId == null)
                {
                    this.LogError($"Unknown server role: {this.ServerRole}");
                    return;
                }
            }

            int? serverId = null;
            if (!string.IsNullOrEmpty(this.Server))
            {
                var servers = await db.Servers_GetServersAsync();
                serverId = servers.FirstOrDefault(s => string.Equals(s.Server_Name, this.Server, StringComparison.OrdinalIgnoreCase))?.Server_Id;
                if (serverId == null)
                {
                    this.LogError($"Unknown server: {this.Server}");
                    return;
                }
            }

            int? applicationGroupId = null;
            if (!string.IsNullOrEmpty(this.ApplicationGroup))
            {
                var groups = await db.ApplicationGroups_GetApplicationGroupsAsync();
                applicationGroupId = groups.FirstOrDefault(g => string.Equals(g.ApplicationGroup_Name, this.ApplicationGroup, StringComparison.OrdinalIgnoreCase))?.ApplicationGroup_Id;
                if (applicationGroupId == null)
                {
                    this.LogError($"Unknown application group: {this.ApplicationGroup}");
                    return;
                }
            }

            int? applicationId = null;
            if (!string.IsNullOrEmpty(this.Application))
            {
                // Applications come from ApplicationCache rather than from a query on this data
                // context.
                applicationId = ApplicationCache.GetApplication(this.Application)?.Application_Id;
                if (applicationId == null)
                {
                    this.LogError($"Unknown application: {this.Application}");
                    return;
                }
            }

            int? deployableId = null;
            if (!string.IsNullOrEmpty(this.Deployable))
            {
                // A deployable needs an application to search in, so the context's application is
                // used here; it then also becomes the application scope of the written variable.
                if (applicationId == null)
                {
                    this.LogWarning("Deployable is set, but Application is not. Assuming the current application. Use $ApplicationName or specify an application name to silence this warning.");
                    applicationId = bmContext.ApplicationId;
                }

                // Only this application's deployables are searched, so a deployable with the same
                // name under another application is not matched.
                var deployables = await db.Applications_GetDeployablesAsync(applicationId);
                deployableId = deployables.FirstOrDefault(d => string.Equals(d.Deployable_Name, this.Deployable, StringComparison.OrdinalIgnoreCase))?.Deployable_Id;
                if (deployableId == null)
                {
                    this.LogError($"Unknown deployable: {this.Deployable}");
                    return;
                }
            }

            // One call creates or updates the variable; each scope id is null where its name was
            // blank.
            await db.Variables_CreateOrUpdateVariableAsync(
                this.VariableName,
                variableType,
                valueBytes,
                environmentId,
                serverRoleId,
                serverId,
                applicationGroupId,
                applicationId,
                deployableId);

            this.LogInformation("Variable set.");
        }
    }
}
