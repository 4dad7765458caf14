// Plain stand-in of the host's BuildMaster SDK (user directory providers and the built-in directory): not the real server.
using System.Security.Cryptography;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Extensibility.Providers
{
    /// <summary>Name and description of a provider.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class ProviderPropertiesAttribute : Attribute
    {
        public ProviderPropertiesAttribute(string name, string description)
        {
            this.Name = name;
            this.Description = description;
        }

        public string Name { get; }
        public string Description { get; }
    }

    /// <summary>Where the server finds its users and groups.</summary>
    public abstract partial class UserDirectoryProviderBase
    {
        public abstract UserInfo GetUser(string userName);
        /// <summary>The user when the password is right; otherwise null.</summary>
        public abstract UserInfo GetUser(string userName, string password);
        public abstract GroupInfo GetGroup(string groupName);
        public abstract IEnumerable<UserInfo> FindUsers(string searchText);
        public abstract IEnumerable<GroupInfo> FindGroups(string searchText);
        public abstract IEnumerable<UserInfo> GetUsersInGroup(string groupName);
        public virtual bool IsAvailable() => true;
        public virtual void ValidateConnection() { }
    }

    public partial class UserInfo
    {
        public UserInfo(string userName, string displayName, string emailAddress)
        {
            this.UserName = userName;
            this.DisplayName = displayName;
            this.EmailAddress = emailAddress;
        }

        public string UserName { get; }
        public string DisplayName { get; }
        public string EmailAddress { get; }
        public virtual IEnumerable<string> Groups => Enumerable.Empty<string>();
    }

    public partial class GroupInfo
    {
        public GroupInfo(string name) => this.Name = name;
        public string Name { get; }
    }
}

namespace Privobex.BuildMaster.Extensibility.UserDirectories
{
    /// <summary>The server's own users: passwords are kept as a salted PBKDF2 hash.</summary>
    public static partial class BuiltInDirectory
    {
        public static void SetPassword(string userName, string password, bool a, DB.Context db)
        {
            var salt = new byte[16];
            using (var random = RandomNumberGenerator.Create())
                random.GetBytes(salt);
            db.Users_SetPassword(userName, Hash(password, salt), salt);
        }

        internal static byte[] Hash(string password, byte[] salt)
        {
            using var pbkdf2 = new Rfc2898DeriveBytes(password ?? string.Empty, salt, 10000);
            return pbkdf2.GetBytes(20);
        }
    }
}
