// Plain stand-in of the host's task checks (Privobex.BuildMaster.Web.Security): a user may do a task when a row of the
// store's Privileges table (User_Name, Task_Name; Application_Id and Environment_Id null for every one) grants it.
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.UserDirectories;

namespace Privobex.BuildMaster.Web.Security
{
    public static partial class SecuredTask
    {
        public const string Execution_Debug = "Execution_Debug";
    }

    public sealed partial class TaskChecker
    {
        public static TaskChecker Create(int userDirectoryId) => new TaskChecker();

        public bool IsAuthorizedForTask(IUserDirectoryUser user, string task, int? applicationGroupId, int? applicationId, int? environmentId, int? serverId) =>
            DB.Table("Privileges").Any(p => string.Equals((string)p["User_Name"], user.Name, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)p["Task_Name"], task, StringComparison.OrdinalIgnoreCase)
                && ((int?)p["Application_Id"] == null || (int?)p["Application_Id"] == applicationId)
                && ((int?)p["Environment_Id"] == null || (int?)p["Environment_Id"] == environmentId));
    }
}
