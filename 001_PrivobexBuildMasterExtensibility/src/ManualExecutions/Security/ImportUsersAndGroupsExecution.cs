/*
 * Imports users and groups from a UTF-8 JSON document inside one database transaction. The
 * document is deserialized and validated, and the existing users and groups are loaded. Missing
 * groups are created, then every listed user is created or updated with its groups and password.
 * With Mirror set, groups and users absent from the document are then deleted. DryRun makes all
 * the same calls but rolls the transaction back at the end, so the log shows what would have
 * changed.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.BuildMaster.Extensibility.ManualExecutions;
using Privobex.BuildMaster.Extensibility.UserDirectories;
using Privobex.BuildMaster.GeneralExecutions;
using Privobex.BuildMaster.Web.Security;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Newtonsoft.Json;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions.Security;

public sealed class ImportUsersAndGroupsExecution : GeneralExecution
{
    [Persistent]
    public byte[] UsersJson { get; set; }

    [Persistent]
    public bool Mirror { get; set; }

    [Persistent]
    public bool DryRun { get; set; }

    public override async Task ExecuteAsync(IGeneralExecutionContext context)
    {
        using var stream = new MemoryStream(this.UsersJson, writable: false);
        using var reader = new StreamReader(stream, PrivobexLib.UTF8Encoding);
        using var jsonReader = new JsonTextReader(reader);

        var serializer = new JsonSerializer();
        var model = serializer.Deserialize<AllUsersJsonModel>(jsonReader);
        // A validation failure is logged and ends the run before any database work.
        try
        {
            model.ValidateForImport();
        }
        catch (InvalidOperationException ex)
        {
            context.Log.LogError("Imported configuration failed validation: " + ex.Message);
            return;
        }


        using var db = new BuildMaster.Data.DB.Context();
        db.BeginTransaction();

        if (this.DryRun)
        {
            context.Log.LogWarning("Dry run mode is enabled; user changes will not be saved.");
        }

        if (this.Mirror)
        {
            context.Log.LogInformation("Mirror enabled; missing groups and users will be removed.");
        }

        var existingUsersAndGroups = new AllUsersJsonModel(await db.Users_GetUsersAndGroupsAsync(), verifyAllUsersAreInGroups: false);
        // Case-insensitive sets make "Admins" and "admins" the same group, and likewise for user
        // names, throughout the import.
        var existingGroups = existingUsersAndGroups.Groups.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
        var existingUsers = existingUsersAndGroups.Users.Select(u => u.UserName).ToHashSet(StringComparer.InvariantCultureIgnoreCase);


        using (var scope = context.Log.CreateChildScope("Import Groups"))
        {
            foreach (var group in model.Groups.Where(g => !existingGroups.Contains(g)))
            {
                scope.LogInformation("Creating group " + group);
                await db.Users_CreateOrUpdateGroupAsync(group);
                // Recording the new group lets the casing lookup below find it for users listed
                // afterwards.
                existingGroups.Add(group);
            }
        }

        using (var scope = context.Log.CreateChildScope("Import Users"))
        {
            foreach (var user in model.Users)
            {
                if (existingUsers.Contains(user.UserName))
                {
                    scope.LogInformation("Updating user " + user.UserName);
                }
                else
                {
                    scope.LogInformation("Creating user " + user.UserName);
                }

                // Each user's group name takes the stored casing of a case-insensitive match, or
                // stays as written; "admins" with a stored "Admins" becomes <group>Admins</group>.
                // The XML is serialized without formatting.
                var userGroups = new XElement("groups", from l in user.Groups select new XElement("group", existingGroups.FirstOrDefault(g => g.Equals(l, StringComparison.InvariantCultureIgnoreCase)) ?? l)).ToString(SaveOptions.DisableFormatting);

                // LockedOut is passed as false for every imported user, whether new or existing.
                await db.Users_CreateOrUpdateUserAsync(user.UserName, user.DisplayName, user.EmailAddress, userGroups, LockedOut: false);

                // A plain-text password goes through the built-in directory on this same context;
                // otherwise the hash and salt bytes from the document are written as given.
                if (!string.IsNullOrWhiteSpace(user.Password))
                {
                    scope.LogDebug("Setting password for " + user.UserName);
                    BuiltInDirectory.SetPassword(user.UserName, user.Password, true, db);
                }
                else
                {
                    scope.LogDebug("Setting password bytes for " + user.UserName);
                    await db.Users_SetPasswordAsync(
                        user.UserName,
                        user.PasswordBytes,
                        user.SaltBytes
                    );
                }
            }
        }

        // Runs after creation, against the sets as they were loaded plus the newly created groups.
        // As a result, only entries that are not listed in the document are removed.
        if (this.Mirror)
        {
            using (var scope = context.Log.CreateChildScope("Removing Groups"))
            {
                var newGroups = model.Groups.ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                foreach (var group in existingGroups.Where(g => !newGroups.Contains(g)))
                {
                    scope.LogInformation("Deleting group " + group);
                    await db.Users_DeleteGroupAsync(group);
                }
            }

            using (var scope = context.Log.CreateChildScope("Removing Users"))
            {
                var newUsers = model.Users.Select(u => u.UserName).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
                foreach (var user in existingUsers.Where(u => !newUsers.Contains(u)))
                {
                    scope.LogInformation("Deleting user " + user);
                    await db.Users_DeleteUserAsync(user);
                }
            }
        }

        // In dry-run mode every logged create, update and delete is undone here.
        if (this.DryRun)
        {
            db.RollbackTransaction();
        }
        else
        {
            db.CommitTransaction();
        }
    }
}
