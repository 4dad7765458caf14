// Plain stand-in of the host's web sign-in (Privobex.BuildMaster.Web.Security): the server's one user directory, the
// built-in one (id 1).
using Privobex.BuildMaster.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Web.Security
{
    public static partial class WebUserContext
    {
        public static UserDirectory GetUserDirectory(int userDirectoryId) => userDirectoryId == 1 ? new UserDirectory() : throw new ArgumentException("No user directory " + userDirectoryId);
    }
}
