// Plain stand-in of the host's web sign-in (Privobex.BuildMaster.Web.Security): the signed-in user is the one the host
// program names (--user), and the privileges are rows of the store's Privileges table
// (User_Name, Task_Name, Application_Id: null for every application).
using Privobex.BuildMaster.Data;
using Privobex.Security;

namespace Privobex.BuildMaster.Web.Security
{
    public static partial class WebUserContext
    {
        /// <summary>The signed-in user; null when nobody is signed in.</summary>
        public static string UserName { get; set; }

        /// <summary>For each task, in order: whether the signed-in user holds a privilege for it.</summary>
        public static bool[] CanPerformTasks(IEnumerable<ScopedTask> tasks)
        {
            var privileges = DB.Table("Privileges");
            return tasks.Select(t => privileges.Any(p =>
                string.Equals((string)p["User_Name"], UserName, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)p["Task_Name"], t.Task, StringComparison.OrdinalIgnoreCase)
                && ((int?)p["Application_Id"] == null || (int?)p["Application_Id"] == t.ApplicationId))).ToArray();
        }
    }
}
