using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Providers;

namespace Privobex.BuildMaster.Extensibility.Providers.UserDirectory
{
    /// <summary>
    /// Integrates users and groups defined within BuildMaster.
    /// </summary>
    [ProviderProperties(
        "BuildMaster Directory",
        "A directory provider that connects to the users/groups defined within BuildMaster.")]
    public sealed class BuildMasterUserDirectoryProvider : UserDirectoryProviderBase
    {
        /// <summary>
        /// Returns the user specified by username.
        /// </summary>
        /// <param name="userName">The username to retrieve.</param>
        /// <returns>The specified user, or null if it does not exist.</returns>
        /// <exception cref="ArgumentNullException">userName is null.</exception>
        public override UserInfo GetUser(string userName)
        {
            if (userName == null)
                throw new ArgumentNullException("userName");

            var data = StoredProcs.Users_GetUser(userName).Execute();
            // An empty Users result means the user does not exist.
            if (!data.Users.Any())
                return null;
            var user = data.Users.First();
            // Group names come from the same query result, so this instance never looks groups up
            // again.
            return new BuildMasterUserInfo(user.User_Name, user.Display_Name, user.Email_Address, data.UserGroups.Select(ug => ug.Group_Name));
        }
        /// <summary>
        /// Returns the user specified by username and validates the password.
        /// </summary>
        /// <param name="userName">The username to retrieve.</param>
        /// <param name="password">The user's password.</param>
        /// <returns>The specified user, or null if it the user does not exist or the provided password was invalid.</returns>
        /// <exception cref="ArgumentNullException">userName is null.</exception>
        public override UserInfo GetUser(string userName, string password)
        {
            if (userName == null)
                throw new ArgumentNullException("userName");

            // A rejected password returns null just like an unknown user, so callers cannot tell
            // the two cases apart.
            if (StoredProcs.Users_ValidateLogin(userName, password, null).Execute() == YN.No)
                return null;

            return this.GetUser(userName);
        }
        /// <summary>
        /// Returns the group specified by group name.
        /// </summary>
        /// <param name="groupName">The group name to retrieve.</param>
        /// <returns>The specified group, or null if it does not exist.</returns>
        /// <exception cref="ArgumentNullException">groupName is null.</exception>
        public override GroupInfo GetGroup(string groupName)
        {
            if (groupName == null)
                throw new ArgumentNullException("groupName");

            // Group names match case-insensitively under the current culture; the first match wins
            // if several differ only by case.
            var group = StoredProcs.Users_GetGroups().Execute().Where(g => String.Equals(g.Group_Name, groupName, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault();
            if(group == null)
                return null;
            
            return new GroupInfo(group.Group_Name);
        }
        /// <summary>
        /// Returns a list of users whose username or real name match the specified search text.
        /// </summary>
        /// <param name="searchText">The search text to match.</param>
        /// <returns>A list of users that match the search criteria.</returns>
        public override IEnumerable<UserInfo> FindUsers(string searchText)
        {
            IEnumerable<Users> users = StoredProcs.Users_GetUsers().Execute().Users;

            // A null or empty search returns every user; otherwise user name or display name must
            // contain the text, ignoring case.
            if (!String.IsNullOrEmpty(searchText))
                users = users.Where(u => u.User_Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0 || u.Display_Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);

            return users.Select(u => new BuildMasterUserInfo(u.User_Name, u.Display_Name, u.Email_Address));
        }
        /// <summary>
        /// Returns a list of groups whose group name match the specified search text.
        /// </summary>
        /// <param name="searchText">The search text to match.</param>
        /// <returns>A list of groups that match the search criteria.</returns>
        public override IEnumerable<GroupInfo> FindGroups(string searchText)
        {
            IEnumerable<Groups> groups = StoredProcs.Users_GetGroups().Execute();

            // A null or empty search returns every group.
            if (!String.IsNullOrEmpty(searchText))
                groups = groups.Where(g => g.Group_Name.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0);

            return groups.Select(g => new GroupInfo(g.Group_Name));
        }
        /// <summary>
        /// Returns a list of users that belong in the specified group.
        /// </summary>
        /// <param name="groupName">The group for which to retrieve users.</param>
        /// <returns>A list of users in the specified group.</returns>
        public override IEnumerable<UserInfo> GetUsersInGroup(string groupName)
        {
            var usersAndGroups = StoredProcs.Users_GetUsers().Execute();
            var usersInGroup = StoredProcs.Users_GetUsersInGroup(groupName).Execute();

            // Users are kept when their name matches a group member ignoring case, then paired
            // with their group rows by exact user name.
            return usersAndGroups.Users
                .Intersect(usersInGroup, UserNameComparer.NameOrdinalIgnoreCase)
                .GroupJoin(
                    usersAndGroups.UserGroups, 
                    u => u.User_Name, 
                    g => g.User_Name, 
                    (u, g) => new BuildMasterUserInfo(u.User_Name, u.Display_Name, u.Email_Address, g.Select(n => n.Group_Name))
                );
        }

        private sealed class BuildMasterUserInfo : UserInfo
        {
            private Lazy<IEnumerable<string>> groups;

            /// <summary>
            /// The group list is copied once at construction, so later changes to the source
            /// sequence are not seen.
            /// </summary>
            public BuildMasterUserInfo(string userName, string displayName, string emailAddress, IEnumerable<string> groups)
                :base(userName, displayName, emailAddress)
            {
                if (groups == null)
                    throw new ArgumentNullException("groups");

                var groupNames = groups.ToList().AsReadOnly();
                this.groups = new Lazy<IEnumerable<string>>(() => groupNames);
            }

            /// <summary>
            /// Without a group list, groups are loaded from the store on first access and then
            /// cached.
            /// </summary>
            public BuildMasterUserInfo(string userName, string displayName, string emailAddress)
                : base(userName, displayName, emailAddress)
            {
                this.groups = new Lazy<IEnumerable<string>>(this.GetAllGroups);
            }

            public override IEnumerable<string> Groups
            {
                get { return this.groups.Value; }
            }

            private IEnumerable<string> GetAllGroups()
            {
                return
                    (from ug in StoredProcs.Users_GetUser(this.UserName).Execute().UserGroups
                     select ug.Group_Name).ToList().AsReadOnly();
            }
        }

        private abstract class UserNameComparer : IEqualityComparer<Users>
        {
            public static readonly UserNameComparer NameOrdinalIgnoreCase = new OrdinalIgnoreCaseComparer();

            public abstract bool Equals(Users x, Users y);
            public abstract int GetHashCode(Users obj);

            private sealed class OrdinalIgnoreCaseComparer : UserNameComparer
            {
                public override bool Equals(Users x, Users y)
                {
                    if ((object)x == (object)y) 
                        return true;
                    if ((object)x == null || (object)y == null) 
                        return false;

                    return string.Equals(x.User_Name, y.User_Name, StringComparison.OrdinalIgnoreCase);
                }

                public override int GetHashCode(Users obj)
                {
                    // The hash uses the upper-invariant name so names equal ignoring case give the
                    // same hash, as Equals requires; a null name throws here.
                    return obj.User_Name.ToUpperInvariant().GetHashCode();
                }
            }
        }
    }
}
