// Plain stand-in of the host's user directories (Privobex.BuildMaster.Extensibility.UserDirectories): the built-in
// directory, whose users and groups are rows of the store's Users (User_Name, Email_Address) and UserGroups
// (User_Name, Group_Name) tables.
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Extensibility.UserDirectories
{
    public partial interface IUserDirectoryUser
    {
        string Name { get; }
        string EmailAddress { get; }
    }

    public partial class UserDirectory
    {
        private sealed class User : IUserDirectoryUser
        {
            public User(JToken row)
            {
                this.Name = (string)row["User_Name"];
                this.EmailAddress = (string)row["Email_Address"];
            }

            public string Name { get; }
            public string EmailAddress { get; }
        }

        /// <summary>The user of that name, or null when there is none.</summary>
        public IUserDirectoryUser TryGetUser(string userName) =>
            DB.Table("Users").Where(u => string.Equals((string)u["User_Name"], userName, StringComparison.OrdinalIgnoreCase)).Select(u => new User(u)).FirstOrDefault();

        public IEnumerable<IUserDirectoryUser> GetGroupMembers(string groupName) => DB.Table("UserGroups")
            .Where(g => string.Equals((string)g["Group_Name"], groupName, StringComparison.OrdinalIgnoreCase))
            .Select(g => this.TryGetUser((string)g["User_Name"]))
            .Where(u => u != null)
            .ToList();
    }
}
