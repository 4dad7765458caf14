// Plain stand-in of the host's security export (Privobex.BuildMaster.Web.Security): the JSON forms of the users and
// groups and of the privileges, as the server's security pages export them and the import executions read them.
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Web.Security
{
    public sealed partial class AllUsersJsonModel
    {
        public AllUsersJsonModel() { }

        /// <summary>The built-in users and groups; with <paramref name="verifyAllUsersAreInGroups"/>, a user in no group is an error.</summary>
        public AllUsersJsonModel(DB.UsersAndGroups data, bool verifyAllUsersAreInGroups)
        {
            this.Groups = data.Groups.Select(g => g.Group_Name).ToArray();
            this.Users = data.Users.Select(u => new UserJsonModel
            {
                UserName = u.User_Name,
                DisplayName = u.Display_Name,
                EmailAddress = u.Email_Address,
                Groups = data.UserGroups.Where(g => string.Equals(g.User_Name, u.User_Name, StringComparison.OrdinalIgnoreCase)).Select(g => g.Group_Name).ToArray(),
                PasswordBytes = u.Password_Bytes,
                SaltBytes = u.Salt_Bytes
            }).ToArray();
            var alone = this.Users.FirstOrDefault(u => u.Groups.Length == 0);
            if (verifyAllUsersAreInGroups && alone != null)
                throw new InvalidOperationException($"User {alone.UserName} is in no group.");
        }

        public string[] Groups { get; set; } = new string[0];
        public UserJsonModel[] Users { get; set; } = new UserJsonModel[0];

        /// <summary>Throws <see cref="InvalidOperationException"/> when a name is missing or given twice.</summary>
        public void ValidateForImport()
        {
            JsonModelRules.CheckNames("group", this.Groups);
            JsonModelRules.CheckNames("user", this.Users.Select(u => u.UserName));
        }

        public sealed partial class UserJsonModel
        {
            public string UserName { get; set; }
            public string DisplayName { get; set; }
            public string EmailAddress { get; set; }
            public string[] Groups { get; set; } = new string[0];
            /// <summary>A password in clear, hashed on import; else the hash and salt below are kept as they are.</summary>
            public string Password { get; set; }
            public byte[] PasswordBytes { get; set; }
            public byte[] SaltBytes { get; set; }
        }
    }

    public sealed partial class AllPrivilegesJsonModel
    {
        /// <summary>The roles ("tasks" in the export), each with its task names ("attributes") and privileges.</summary>
        public TaskJsonModel[] Tasks { get; set; } = new TaskJsonModel[0];

        /// <summary>Throws <see cref="InvalidOperationException"/> when a role name is missing or given twice, or a privilege has no principal.</summary>
        public void ValidateForImport()
        {
            JsonModelRules.CheckNames("task", this.Tasks.Select(t => t.Name));
            foreach (var task in this.Tasks)
                JsonModelRules.CheckNames(task.Name + " principal", task.Permissions.Select(p => p.PrincipalName), unique: false);
        }

        public sealed partial class TaskJsonModel
        {
            public string Name { get; set; }
            public string Description { get; set; }
            public string[] Attributes { get; set; } = new string[0];
            public PermissionJsonModel[] Permissions { get; set; } = new PermissionJsonModel[0];
        }
    }

    /// <summary>One privilege; two are equal when all their fields are (names ignoring case).</summary>
    public sealed partial class PermissionJsonModel : IEquatable<PermissionJsonModel>
    {
        public PermissionJsonModel() { }

        public PermissionJsonModel(Privileges_Extended privilege)
        {
            this.ApplicationName = privilege.Application_Name;
            this.ApplicationGroupName = privilege.ApplicationGroup_Name;
            this.EnvironmentName = privilege.Environment_Name;
            this.Restrict = privilege.PrivilegeType_Code == "D";
            this.IsUser = privilege.PrincipalType_Code == "U";
            this.PrincipalName = privilege.Principal_Name;
        }

        public string ApplicationName { get; set; }
        public string ApplicationGroupName { get; set; }
        public string EnvironmentName { get; set; }
        public bool Restrict { get; set; }
        public bool IsUser { get; set; }
        public string PrincipalName { get; set; }

        private string Key => string.Join("\n", this.ApplicationName, this.ApplicationGroupName, this.EnvironmentName, this.Restrict, this.IsUser, this.PrincipalName).ToUpperInvariant();
        public bool Equals(PermissionJsonModel other) => other != null && this.Key == other.Key;
        public override bool Equals(object obj) => this.Equals(obj as PermissionJsonModel);
        public override int GetHashCode() => this.Key.GetHashCode();
    }

    internal static class JsonModelRules
    {
        public static void CheckNames(string what, IEnumerable<string> names, bool unique = true)
        {
            if (names.Any(string.IsNullOrWhiteSpace))
                throw new InvalidOperationException($"A {what} has no name.");
            var twice = names.GroupBy(n => n, StringComparer.OrdinalIgnoreCase).FirstOrDefault(g => g.Count() > 1);
            if (unique && twice != null)
                throw new InvalidOperationException($"The {what} {twice.Key} is given more than once.");
        }
    }
}
