// Plain stand-in of the host's data layer: the procedures of the built-in users and groups (tables Users, Groups, UserGroups).
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public sealed partial class UsersAndGroups
        {
            /// <summary>
            /// Keeps the built-in users, their groups and their memberships in the store's rows,
            /// matching names with Eq. A login is valid only for a user who exists, is not locked
            /// out and has both a stored hash and a salt, and whose password, hashed by
            /// BuiltInDirectory.Hash with that salt, equals the stored bytes. Saving a user
            /// replaces all its memberships with the group elements in the XML, and deleting a user
            /// or a group also removes its membership rows. The Context forms run each change at
            /// once and return a completed task, and StoredProcs wraps the same calls in StoredProc
            /// objects.
            /// </summary>
            public Users[] Users { get; set; }
            public Groups[] Groups { get; set; }
            public UserGroups[] UserGroups { get; set; }
        }

        public static UsersAndGroups Users_GetUsersAndGroups() => new UsersAndGroups
        {
            Users = Rows<Users>("Users").ToArray(),
            Groups = Users_GetGroups(),
            UserGroups = Rows<UserGroups>("UserGroups").ToArray()
        };

        public static UsersAndGroups Users_GetUser(string userName) => new UsersAndGroups
        {
            Users = Rows<Users>("Users").Where(u => Eq(u.User_Name, userName)).ToArray(),
            UserGroups = Rows<UserGroups>("UserGroups").Where(g => Eq(g.User_Name, userName)).ToArray()
        };

        public static Groups[] Users_GetGroups() => Rows<Groups>("Groups").ToArray();

        public static Users[] Users_GetUsersInGroup(string groupName)
        {
            var members = Rows<UserGroups>("UserGroups").Where(g => Eq(g.Group_Name, groupName)).Select(g => g.User_Name).ToList();
            return Rows<Users>("Users").Where(u => members.Any(m => Eq(m, u.User_Name))).ToArray();
        }

        /// <summary>Y when the user exists, is not locked out and the password matches the stored hash.</summary>
        public static YNIndicator Users_ValidateLogin(string userName, string password, string a)
        {
            var user = Rows<Users>("Users").FirstOrDefault(u => Eq(u.User_Name, userName));
            return user != null && !user.LockedOut_Indicator && user.Password_Bytes != null && user.Salt_Bytes != null
                && BuiltInDirectory.Hash(password, user.Salt_Bytes).SequenceEqual(user.Password_Bytes);
        }

        public static void Users_CreateOrUpdateGroup(string groupName)
        {
            if (!Rows<Groups>("Groups").Any(g => Eq(g.Group_Name, groupName)))
                Table("Groups").Add(JObject.FromObject(new Groups { Group_Name = groupName }));
        }

        /// <summary>Adds or updates the user; its groups (&lt;groups&gt;&lt;group&gt;NAME&lt;/group&gt;...) replace the ones it had.</summary>
        public static void Users_CreateOrUpdateUser(string userName, string displayName, string emailAddress, string groupsXml, bool LockedOut)
        {
            var row = (JObject)Table("Users").FirstOrDefault(r => Eq((string)r["User_Name"], userName));
            if (row == null)
                Table("Users").Add(row = JObject.FromObject(new Users { User_Name = userName }));
            row["Display_Name"] = displayName;
            row["Email_Address"] = emailAddress;
            row["LockedOut_Indicator"] = LockedOut;
            RemoveRows("UserGroups", r => Eq((string)r["User_Name"], userName));
            foreach (var group in XElement.Parse(groupsXml).Elements("group"))
                Table("UserGroups").Add(JObject.FromObject(new UserGroups { User_Name = userName, Group_Name = group.Value }));
        }

        public static void Users_SetPassword(string userName, byte[] passwordBytes, byte[] saltBytes)
        {
            var row = Table("Users").FirstOrDefault(r => Eq((string)r["User_Name"], userName));
            if (row != null)
            {
                row["Password_Bytes"] = passwordBytes;
                row["Salt_Bytes"] = saltBytes;
            }
        }

        public static void Users_DeleteGroup(string groupName)
        {
            RemoveRows("Groups", r => Eq((string)r["Group_Name"], groupName));
            RemoveRows("UserGroups", r => Eq((string)r["Group_Name"], groupName));
        }

        public static void Users_DeleteUser(string userName)
        {
            RemoveRows("Users", r => Eq((string)r["User_Name"], userName));
            RemoveRows("UserGroups", r => Eq((string)r["User_Name"], userName));
        }

        private static void RemoveRows(string table, Func<JToken, bool> match)
        {
            foreach (var row in Table(table).Where(match).ToList())
                row.Remove();
        }

        public sealed partial class Context
        {
            public Task<UsersAndGroups> Users_GetUsersAndGroupsAsync() => Task.FromResult(DB.Users_GetUsersAndGroups());
            public Task Users_CreateOrUpdateGroupAsync(string groupName) => Completed(() => DB.Users_CreateOrUpdateGroup(groupName));
            public Task Users_CreateOrUpdateUserAsync(string userName, string displayName, string emailAddress, string groupsXml, bool LockedOut) =>
                Completed(() => DB.Users_CreateOrUpdateUser(userName, displayName, emailAddress, groupsXml, LockedOut));
            public void Users_SetPassword(string userName, byte[] passwordBytes, byte[] saltBytes) => DB.Users_SetPassword(userName, passwordBytes, saltBytes);
            public Task Users_SetPasswordAsync(string userName, byte[] passwordBytes, byte[] saltBytes) => Completed(() => DB.Users_SetPassword(userName, passwordBytes, saltBytes));
            public Task Users_DeleteGroupAsync(string groupName) => Completed(() => DB.Users_DeleteGroup(groupName));
            public Task Users_DeleteUserAsync(string userName) => Completed(() => DB.Users_DeleteUser(userName));

            private static Task Completed(Action action)
            {
                action();
                return Task.CompletedTask;
            }
        }
    }

    /// <summary>The built-in users' procedures in the older builder form.</summary>
    public static partial class StoredProcs
    {
        public static StoredProc<DB.UsersAndGroups> Users_GetUser(string userName) => new(() => DB.Users_GetUser(userName));
        public static StoredProc<DB.UsersAndGroups> Users_GetUsers() => new(DB.Users_GetUsersAndGroups);
        public static StoredProc<Groups[]> Users_GetGroups() => new(DB.Users_GetGroups);
        public static StoredProc<Users[]> Users_GetUsersInGroup(string groupName) => new(() => DB.Users_GetUsersInGroup(groupName));
        public static StoredProc<YNIndicator> Users_ValidateLogin(string userName, string password, string a) => new(() => DB.Users_ValidateLogin(userName, password, a));
    }
}
