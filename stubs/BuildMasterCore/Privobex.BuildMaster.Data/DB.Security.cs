// Plain stand-in of the host's data layer: the security procedures (tables Roles, Tasks, RoleTasks, Privileges).
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        /// <summary>Result sets of procedures that return more than one.</summary>
        public static partial class Outputs
        {
            public sealed partial class PrivilegesAndRoles
            {
                /// <summary>
                /// Keeps roles, their tasks and privileges in the store's rows.
                /// Security_GetPrivilegesAndRoles copies names onto the role-task and privilege
                /// rows by looking up their ids, and leaves a name null when no row matches. A new
                /// role's row is inserted empty and then filled in. Saving a role replaces all its
                /// task rows with the ids in the comma list, and deleting a role also removes its
                /// task and privilege rows. Security_AddPrivilege returns the id of an identical
                /// privilege rather than adding a second one.
                /// </summary>
                public RoleTasks_Extended[] RoleTasks_Extended { get; set; }
                public Tasks[] Tasks { get; set; }
                public Privileges_Extended[] Privileges_Extended { get; set; }
            }
        }

        /// <summary>One row per task of a role, the privileges with the names of their role and scope, and all tasks.</summary>
        public static Outputs.PrivilegesAndRoles Security_GetPrivilegesAndRoles()
        {
            var roles = Rows<Roles>("Roles");
            var tasks = Rows<Tasks>("Tasks");
            var apps = Rows<Tables.Applications>("Applications");
            var groups = Rows<ApplicationGroups>("ApplicationGroups");
            var environments = Rows<Environments_Extended>("Environments");
            return new Outputs.PrivilegesAndRoles
            {
                RoleTasks_Extended = Rows<RoleTasks_Extended>("RoleTasks").Select(r =>
                {
                    r.Role_Name = roles.FirstOrDefault(x => x.Role_Id == r.Role_Id)?.Role_Name;
                    r.Task_Name = tasks.FirstOrDefault(x => x.Task_Id == r.Task_Id)?.Task_Name;
                    return r;
                }).ToArray(),
                Tasks = tasks.ToArray(),
                Privileges_Extended = Rows<Privileges_Extended>("Privileges").Select(p =>
                {
                    p.Role_Name = roles.FirstOrDefault(x => x.Role_Id == p.Role_Id)?.Role_Name;
                    p.ApplicationGroup_Name = groups.FirstOrDefault(x => x.ApplicationGroup_Id == p.ApplicationGroup_Id)?.ApplicationGroup_Name;
                    p.Application_Name = apps.FirstOrDefault(x => x.Application_Id == p.Application_Id)?.Application_Name;
                    p.Environment_Name = environments.FirstOrDefault(x => x.Environment_Id == p.Environment_Id)?.Environment_Name;
                    return p;
                }).ToArray()
            };
        }

        /// <summary>Creates the role when <paramref name="roleId"/> is null, else updates it; its tasks become the ids in the comma list.</summary>
        public static int Security_CreateOrUpdateRole(int? roleId, string roleName, string roleDescription, string taskIds)
        {
            var row = roleId == null ? null : Table("Roles").FirstOrDefault(r => (int)r["Role_Id"] == roleId);
            int id = row == null ? Insert("Roles", "Role_Id", new Roles()) : roleId.Value;
            row ??= Table("Roles").First(r => (int)r["Role_Id"] == id);
            row["Role_Name"] = roleName;
            row["Role_Description"] = roleDescription;
            RemoveRows("RoleTasks", r => (int)r["Role_Id"] == id);
            foreach (var taskId in (taskIds ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                Table("RoleTasks").Add(JObject.FromObject(new RoleTasks { Role_Id = id, Task_Id = int.Parse(taskId) }));
            return id;
        }

        /// <summary>Adds the privilege unless the same one is there; gives its id.</summary>
        public static int Security_AddPrivilege(int? a, string principalName, string principalTypeCode, int? roleId, int? applicationGroupId, int? applicationId, int? environmentId, string privilegeTypeCode, bool b)
        {
            var same = Rows<Privileges>("Privileges").FirstOrDefault(p => Eq(p.Principal_Name, principalName) && p.PrincipalType_Code == principalTypeCode && p.Role_Id == roleId
                && p.ApplicationGroup_Id == applicationGroupId && p.Application_Id == applicationId && p.Environment_Id == environmentId && p.PrivilegeType_Code == privilegeTypeCode);
            return same?.Privilege_Id ?? Insert("Privileges", "Privilege_Id", new Privileges
            {
                Principal_Name = principalName,
                PrincipalType_Code = principalTypeCode,
                Role_Id = roleId.Value,
                ApplicationGroup_Id = applicationGroupId,
                Application_Id = applicationId,
                Environment_Id = environmentId,
                PrivilegeType_Code = privilegeTypeCode
            });
        }

        public static void Security_RemovePrivilege(int privilegeId) => RemoveRows("Privileges", r => (int)r["Privilege_Id"] == privilegeId);

        public static void Security_DeleteRole(int roleId)
        {
            RemoveRows("Roles", r => (int)r["Role_Id"] == roleId);
            RemoveRows("RoleTasks", r => (int)r["Role_Id"] == roleId);
            RemoveRows("Privileges", r => (int)r["Role_Id"] == roleId);
        }

        public sealed partial class Context
        {
            public Task<Outputs.PrivilegesAndRoles> Security_GetPrivilegesAndRolesAsync() => Task.FromResult(DB.Security_GetPrivilegesAndRoles());
            public Task<int> Security_CreateOrUpdateRoleAsync(int? roleId, string roleName, string roleDescription, string taskIds) =>
                Task.FromResult(DB.Security_CreateOrUpdateRole(roleId, roleName, roleDescription, taskIds));
            public Task<int> Security_AddPrivilegeAsync(int? a, string principalName, string principalTypeCode, int? roleId, int? applicationGroupId, int? applicationId, int? environmentId, string privilegeTypeCode, bool b) =>
                Task.FromResult(DB.Security_AddPrivilege(a, principalName, principalTypeCode, roleId, applicationGroupId, applicationId, environmentId, privilegeTypeCode, b));
            public Task Security_RemovePrivilegeAsync(int privilegeId) => Completed(() => DB.Security_RemovePrivilege(privilegeId));
            public Task Security_DeleteRoleAsync(int roleId) => Completed(() => DB.Security_DeleteRole(roleId));
        }
    }
}
