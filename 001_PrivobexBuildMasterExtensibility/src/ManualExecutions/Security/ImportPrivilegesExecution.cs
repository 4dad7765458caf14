/*
 * Reads a stored JSON privileges export, validates it, and applies it to the security tables
 * inside one database transaction. Each imported task is created or updated with its selected task
 * ids, and each listed permission or restriction is then added for it. With Mirror set, privileges
 * and tasks that the import does not list are deleted. Existing roles and privileges are read once
 * before any change, so every mirror comparison works against the state before the import. DryRun
 * runs every step and logs it, then rolls the transaction back instead of committing.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using static Privobex.BuildMaster.Data.DB.Outputs;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Diagnostics;
using Privobex.Serialization;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions.Security;

public sealed class ImportPrivilegesExecution : GeneralExecution
{
    [Persistent]
    public byte[] PrivilegesJson { get; set; }
    [Persistent]
    public bool Mirror { get; set; }
    [Persistent]
    public bool DryRun { get; set; }

    public override async Task ExecuteAsync(IGeneralExecutionContext context)
    {
        using var stream = new MemoryStream(this.PrivilegesJson, false);
        using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);
        using var jReader = new Newtonsoft.Json.JsonTextReader(reader);
        var data = new Newtonsoft.Json.JsonSerializer().Deserialize<AllPrivilegesJsonModel>(jReader);
		// Only InvalidOperationException is caught here; it is logged and the method returns
		// before a database context exists, so nothing is written.
		try
		{
	        data.ValidateForImport();
		}
		catch(System.InvalidOperationException ex)
		{
			context.Log.LogError("Imported configuration failed validation: " + ex.Message);
			return;
		}
        

        using var db = new Context();

        db.BeginTransaction();
        if (this.DryRun)
            context.Log.LogWarning("Dry run mode is enabled; Task and permission changes will not be saved.");

        if (this.Mirror)
            context.Log.LogInformation("Mirror enabled; missing tasks and permissions will be removed.");


        // This snapshot is never refreshed, so privileges added below are not in
        // Privileges_Extended and cannot be picked for deletion by the mirror step.
        var privilegesAndRoles = await db.Security_GetPrivilegesAndRolesAsync();

        // Names compare without regard to case, so "Deploy" and "deploy" count as the same role.
        var existingRoles = privilegesAndRoles.RoleTasks_Extended
            .Select(r => r.Role_Name)
            .Distinct()
            .ToHashSet(System.StringComparer.InvariantCultureIgnoreCase);

        foreach (var role in data.Tasks)
        {
            // The id is null for a role not yet in the database; the create-or-update call then
            // returns the newly assigned id, which later steps use.
            var roleId = privilegesAndRoles.RoleTasks_Extended
                .Where(p => p.Role_Name.Equals(role.Name, System.StringComparison.InvariantCultureIgnoreCase))
                .FirstOrDefault()?.Role_Id;
            if (existingRoles.Contains(role.Name))
                context.Log.LogInformation("Updating task " + role.Name);
            else
                context.Log.LogInformation("Creating tasks " + role.Name);

            var selectedTasks = role.Attributes.ToHashSet(System.StringComparer.InvariantCultureIgnoreCase);
            // Attribute names matching no known task are dropped without a message; for example,
            // attributes ["Deploy","x"] with Deploy at id 4 give "4".
            var tasks = string.Join(",", privilegesAndRoles.Tasks.Where(t => selectedTasks.Contains(t.Task_Name)).Select(t => t.Task_Id));
            roleId = await db.Security_CreateOrUpdateRoleAsync(roleId, role.Name, role.Description, tasks);




            using var rLog = context.Log.CreateChildScope(role.Name + " Permissions");
            foreach (var privilege in role.Permissions)
            {
                // Each scope id stays null when its name is blank or no match is found, and the
                // log line then leaves that scope out.
                int? appGroupId = null, appId = null, envId = null;
                if (!string.IsNullOrWhiteSpace(privilege.ApplicationName))
                    appId = (await db.Applications_GetApplicationAsync(null, privilege.ApplicationName))?.Applications_Extended?.FirstOrDefault()?.Application_Id;

                // The full group and environment lists are fetched again for every privilege.
                if (!string.IsNullOrWhiteSpace(privilege.ApplicationGroupName))
                    appGroupId = (await db.ApplicationGroups_GetApplicationGroupsAsync()).Where(g => g.ApplicationGroup_Name.Equals(privilege.ApplicationGroupName, System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault()?.ApplicationGroup_Id;

                if (!string.IsNullOrWhiteSpace(privilege.EnvironmentName))
                    envId = (await db.Environments_GetEnvironmentsAsync()).Where(g => g.Environment_Name.Equals(privilege.EnvironmentName, System.StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault()?.Environment_Id;
				rLog.LogInformation($"Create {(privilege.Restrict ? "restriction" : "permission")} for {(privilege.IsUser ? "user" : "group")} {privilege.PrincipalName}{(appGroupId.HasValue ? " to " + privilege.ApplicationGroupName : string.Empty) } {(appId.HasValue ? " to " + privilege.ApplicationName : string.Empty)} {(envId.HasValue ? " to " + privilege.EnvironmentName : string.Empty)}");

                // "U" or "G" marks a user or group principal; a restriction is passed as "D" and a
                // permission as "G".
                await db.Security_AddPrivilegeAsync(null, privilege.PrincipalName, privilege.IsUser ? "U" : "G", roleId, appGroupId, appId, envId, privilege.Restrict ? "D" : "G", false);


            }
            if (this.Mirror)
            {
                // For a role created in this run no snapshot rows carry its id, so nothing is
                // deleted for it.
                var rolePrivileges = privilegesAndRoles.Privileges_Extended
                    .Where(p => p.Role_Id == roleId)
                    .Select(p => new { Privilege = p, Model = new PermissionJsonModel(p) })
                    .Where(p => !role.Permissions.Contains(p.Model));
                foreach (var privilege in rolePrivileges )
                {
                    // Only the environment scope is named in this log line, even when an
                    // application or group scope is set.
                    rLog.LogInformation($"Delete {(privilege.Model.Restrict ? "restriction" : "permission")} for {(privilege.Model.IsUser ? "user" : "group")} {privilege.Model.PrincipalName}{(privilege.Privilege.Environment_Id.HasValue ? " to " + privilege.Model.EnvironmentName : string.Empty) }");


                    await db.Security_RemovePrivilegeAsync(privilege.Privilege.Privilege_Id);
                }

            }

        }



        if (this.Mirror)
        {
            var importedRoles = data.Tasks.Select(t => t.Name).ToHashSet(System.StringComparer.InvariantCultureIgnoreCase);
            // Role id and name pairs come from the pre-import snapshot, so a role is deleted only
            // if it existed before and is absent from the import.
            var missingRoles = privilegesAndRoles.RoleTasks_Extended.Select(r => new { r.Role_Id, r.Role_Name }).Distinct().Where(r => !importedRoles.Contains(r.Role_Name));

            foreach (var id in missingRoles)
            {
                context.Log.LogInformation("Deleting task " + id.Role_Name);
                await db.Security_DeleteRoleAsync(id.Role_Id);
            }

        }


        // A dry run rolls back every create, add and delete that was logged above.
        if (this.DryRun)
            db.RollbackTransaction();
        else
            db.CommitTransaction();
    }

}
