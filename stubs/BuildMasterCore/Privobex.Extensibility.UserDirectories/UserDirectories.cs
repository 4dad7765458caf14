// Plain stand-in of the host's user directories (Privobex.Extensibility.UserDirectories): the built-in directory, the
// users, groups and memberships of the store. Not the real server.
using Privobex.BuildMaster.Data;
using Privobex.Extensibility.UserDirectories;

namespace Privobex.Extensibility.UserDirectories
{
    public partial interface IUserDirectoryPrincipal
    {
        string Name { get; }
    }

    public partial interface IUserDirectoryUser : IUserDirectoryPrincipal
    {
        string EmailAddress { get; }
    }

    public partial interface IUserDirectoryGroup : IUserDirectoryPrincipal
    {
    }

    /// <summary>The users and groups of the store (tables Users, Groups, UserGroups).</summary>
    public partial class UserDirectory
    {
        /// <summary>The user of that name, else the group, else null.</summary>
        public IUserDirectoryPrincipal TryGetPrincipal(string name)
        {
            var user = DB.Users_GetUser(name).Users.FirstOrDefault();
            if (user != null)
                return new User(user.User_Name, user.Email_Address);
            var group = DB.Users_GetGroups().FirstOrDefault(g => string.Equals(g.Group_Name, name, StringComparison.OrdinalIgnoreCase));
            return group == null ? null : new Group(group.Group_Name);
        }

        public IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName) => DB.Users_GetUsersInGroup(groupName).Select(u => new User(u.User_Name, u.Email_Address));

        private sealed class User : IUserDirectoryUser
        {
            public User(string name, string emailAddress)
            {
                this.Name = name;
                this.EmailAddress = emailAddress;
            }
            public string Name { get; }
            public string EmailAddress { get; }
        }

        private sealed class Group : IUserDirectoryGroup
        {
            public Group(string name) => this.Name = name;
            public string Name { get; }
        }
    }
}

namespace Privobex.BuildMaster.Extensibility
{
    public static partial class Factory
    {
        /// <summary>The user directory of that id: the stand-in has the built-in one only.</summary>
        public static UserDirectory CreateUserDirectory(int userDirectoryId) => new();
    }
}
