/*
 * Runs the host's user-directory and execution verbs against a JSON store file, then checks both
 * the printed log and the store saved back to that file. Each test writes the store with Data and
 * passes an import document as a temporary file named in a Property=path argument. It then reads
 * the same data path back with Saved to see what was persisted. The LDAP tests share one slapd
 * process per test class through an xUnit class fixture, which writes a schema, config and seed
 * data, loads them, starts the server and waits until its port accepts connections.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>The built-in user directory and the security imports, on a store of two users, three roles' worth of
/// security rows, an application, its group and an environment.</summary>
public class UserDirectoryAndExecutionTests
{
    /// <summary>
    /// Two users share Admins, and only alice is also in Developers. Privilege 1 grants the Admins
    /// group role 1 in environment 1, and privilege 2 grants carol role 1 directly as a user with
    /// no scope. Roles 1 and 2 hold one task each. The mirror tests rely on these rows: carol,
    /// Admins, the Viewers role and carol's privilege appear in no import document, so Mirror=true
    /// deletes them.
    /// </summary>
    private const string Store = @"{
 ""Users"": [
   {""User_Name"": ""alice"", ""Display_Name"": ""Alice Smith"", ""Email_Address"": ""alice@example.test""},
   {""User_Name"": ""carol"", ""Display_Name"": ""Carol Jones"", ""Email_Address"": ""carol@example.test""}],
 ""Groups"": [{""Group_Name"": ""Developers""}, {""Group_Name"": ""Admins""}],
 ""UserGroups"": [{""User_Name"": ""alice"", ""Group_Name"": ""Developers""}, {""User_Name"": ""alice"", ""Group_Name"": ""Admins""}, {""User_Name"": ""carol"", ""Group_Name"": ""Admins""}],
 ""ApplicationGroups"": [{""ApplicationGroup_Id"": 1, ""ApplicationGroup_Name"": ""Web""}],
 ""Applications"": [{""Application_Id"": 1, ""Application_Name"": ""Accounts"", ""ApplicationGroup_Id"": 1, ""Active_Indicator"": true}],
 ""Environments"": [{""Environment_Id"": 1, ""Environment_Name"": ""Production""}],
 ""Roles"": [{""Role_Id"": 1, ""Role_Name"": ""Deployers""}, {""Role_Id"": 2, ""Role_Name"": ""Viewers""}],
 ""Tasks"": [{""Task_Id"": 1, ""Task_Name"": ""Deploy""}, {""Task_Id"": 2, ""Task_Name"": ""View""}],
 ""RoleTasks"": [{""Role_Id"": 1, ""Task_Id"": 1}, {""Role_Id"": 2, ""Task_Id"": 2}],
 ""Privileges"": [
   {""Privilege_Id"": 1, ""Principal_Name"": ""Admins"", ""PrincipalType_Code"": ""G"", ""Role_Id"": 1, ""Environment_Id"": 1, ""PrivilegeType_Code"": ""G""},
   {""Privilege_Id"": 2, ""Principal_Name"": ""carol"", ""PrincipalType_Code"": ""U"", ""Role_Id"": 1, ""PrivilegeType_Code"": ""G""}]
}";

    /// <summary>
    /// alice's group is written in lower case, so the import must match it to the stored Developers
    /// and keep that spelling. Testers and bob are new, so both are created. bob alone carries a
    /// password, which the login asserts then check.
    /// </summary>
    private const string UsersJson = @"{""Groups"": [""Developers"", ""Testers""], ""Users"": [
 {""UserName"": ""alice"", ""DisplayName"": ""Alice S."", ""EmailAddress"": ""alice@example.test"", ""Groups"": [""developers""]},
 {""UserName"": ""bob"", ""DisplayName"": ""Bob"", ""EmailAddress"": ""bob@example.test"", ""Groups"": [""Testers""], ""Password"": ""builder""}]}";

    /// <summary>
    /// Deployers already exists as role 1, so it is updated; Auditors does not, so it becomes role
    /// 3. "Nonexistent" names no stored task and is dropped. The Restrict permission for bob
    /// becomes a privilege scoped to the Web group and the Accounts application. Auditors'
    /// permission names an unknown application, so it gets no scope.
    /// </summary>
    private const string PrivilegesJson = @"{""Tasks"": [
 {""Name"": ""Deployers"", ""Description"": ""Deploy to production"", ""Attributes"": [""Deploy"", ""View"", ""Nonexistent""], ""Permissions"": [
   {""PrincipalName"": ""Admins"", ""IsUser"": false, ""EnvironmentName"": ""Production""},
   {""PrincipalName"": ""bob"", ""IsUser"": true, ""Restrict"": true, ""ApplicationName"": ""Accounts"", ""ApplicationGroupName"": ""Web""}]},
 {""Name"": ""Auditors"", ""Attributes"": [""View""], ""Permissions"": [{""PrincipalName"": ""Testers"", ""ApplicationName"": ""Unknown""}]}]}";

    /// <summary>
    /// Import documents reach the host by path, so each test writes its JSON to a new temporary
    /// file and passes that path.
    /// </summary>
    private static string TempFile(string text)
    {
        var path = Path.GetTempFileName();
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Users selects the built-in directory provider after the store path, and Execution selects
    /// the execution verb. The caller's arguments follow as the verb's own arguments.
    /// </summary>
    private static string Users(string data, params string[] args) => Run(new[] { "--data", data, "users", "BuildMasterUserDirectoryProvider" }.Concat(args).ToArray());
    private static string Execution(string data, params string[] args) => Run(new[] { "--data", data, "execution" }.Concat(args).ToArray());
    /// <summary>
    /// Rereads the data file on every call, so an assert made after a run sees what that run
    /// persisted.
    /// </summary>
    private static JObject Saved(string data) => JObject.Parse(System.IO.File.ReadAllText(data));

    /// <summary>
    /// Lookups ignore case: "group admins" finds Admins. "find min" matches no user but matches the
    /// group Admins. "find alice" lists alice under users and no group. Expected strings use \n,
    /// which is swapped for the platform newline before comparing.
    /// </summary>
    [Theory]
    [InlineData("find alice", "alice (Alice Smith, alice@example.test) groups: Developers, Admins\nUsers found: alice\nGroups found: ")]
    [InlineData("find min", "No user min.\nUsers found: \nGroups found: Admins")]
    [InlineData("group admins", "Group Admins:\n  alice (Alice Smith, alice@example.test) groups: Developers, Admins\n  carol (Carol Jones, carol@example.test) groups: Admins")]
    [InlineData("group Nobody", "No group Nobody.")]
    public void BuiltInDirectory(string call, string expected) =>
        Assert.Equal(expected.Replace("\n", Environment.NewLine), Users(Data(Store), call.Split(' ')));

    [Fact]
    public void ImportUsersAndGroups()
    {
        // The log lists groups before users; alice already exists so she is updated, while bob is
        // created.
        var data = Data(Store);
        Assert.Equal(@"Import Groups:
  INFO: Creating group Testers
Import Users:
  INFO: Updating user alice
  DEBUG: Setting password bytes for alice
  INFO: Creating user bob
  DEBUG: Setting password for bob", Execution(data, "ImportUsersAndGroupsExecution", "UsersJson=" + TempFile(UsersJson)));
        // The user's group takes the stored spelling; the imported password signs in, another one does not.
        Assert.StartsWith("alice (Alice S., alice@example.test) groups: Developers" + Environment.NewLine, Users(data, "find", "alice"));
        // Password checks are case-sensitive: "builder" signs bob in, "Builder" is refused. alice
        // was imported without a password, so an empty one is refused too.
        Assert.Equal("Login accepted: bob (Bob, bob@example.test) groups: Testers", Users(data, "login", "bob", "builder"));
        Assert.Equal("Login refused for bob.", Users(data, "login", "bob", "Builder"));
        Assert.Equal("Login refused for alice.", Users(data, "login", "alice", ""));
    }

    [Fact]
    public void ImportUsersAndGroupsMirrorRemovesTheOthers()
    {
        var data = Data(Store);
        // With Mirror=true, removal sections follow the import, deleting groups and users that the
        // document does not list.
        var log = Execution(data, "ImportUsersAndGroupsExecution", "UsersJson=" + TempFile(UsersJson), "Mirror=true");
        Assert.EndsWith(@"Removing Groups:
  INFO: Deleting group Admins
Removing Users:
  INFO: Deleting user carol", log);
        // Users keep their stored order. alice loses her Admins membership when that group is
        // deleted, and carol's membership goes with her, leaving one membership per user.
        Assert.Equal(new[] { "alice", "bob" }, Saved(data)["Users"].Select(u => (string)u["User_Name"]));
        Assert.Equal(new[] { "alice/Developers", "bob/Testers" }, Saved(data)["UserGroups"].Select(g => g["User_Name"] + "/" + g["Group_Name"]));
    }

    [Fact]
    public void ImportPrivileges()
    {
        // The mirror notice comes first. carol's direct privilege is deleted because no permission
        // in the document names her. The trailing and doubled spaces in the expected lines come
        // from empty scope parts and must be kept exactly.
        var data = Data(Store);
        Assert.Equal(@"INFO: Mirror enabled; missing tasks and permissions will be removed.
INFO: Updating task Deployers
Deployers Permissions:
  INFO: Create permission for group Admins   to Production
  INFO: Create restriction for user bob to Web  to Accounts 
  INFO: Delete permission for user carol
INFO: Creating tasks Auditors
Auditors Permissions:
  INFO: Create permission for group Testers  
INFO: Deleting task Viewers", Execution(data, "ImportPrivilegesExecution", "PrivilegesJson=" + TempFile(PrivilegesJson), "Mirror=true"));
        // The store is parsed once here so the role lookup and the privilege rows below read the
        // same snapshot.
        var saved = Saved(data);
        // Unknown task names are dropped; an unknown application leaves the privilege without that scope.
        Assert.Equal(new[] { "Deployers/1", "Deployers/2", "Auditors/2" }, saved["RoleTasks"].Select(t => saved["Roles"].First(r => (int)r["Role_Id"] == (int)t["Role_Id"])["Role_Name"] + "/" + t["Task_Id"]));
        // Each row prints the principal type code followed by the privilege type code. The
        // restricted permission gets D and the others G. Empty scope columns print as nothing.
        // Testers points at role 3, the newly created Auditors. Admins keeps environment 1 because
        // its permission names Production.
        Assert.Equal(new[] { "Admins GG role 1 app  group  env 1", "bob UD role 1 app 1 group 1 env ", "Testers GG role 3 app  group  env " },
            saved["Privileges"].Select(p => $"{p["Principal_Name"]} {p["PrincipalType_Code"]}{p["PrivilegeType_Code"]} role {p["Role_Id"]} app {p["Application_Id"]} group {p["ApplicationGroup_Id"]} env {p["Environment_Id"]}"));
    }

    /// <summary>
    /// A dry run still plans the mirror deletions, so "Deleting" appears in the log. It must leave
    /// the store deep-equal to the Store constant, with the dry-run warning as the first line.
    /// </summary>
    [Theory]
    [InlineData("ImportUsersAndGroupsExecution", "UsersJson", UsersJson, "WARN: Dry run mode is enabled; user changes will not be saved.")]
    [InlineData("ImportPrivilegesExecution", "PrivilegesJson", PrivilegesJson, "WARN: Dry run mode is enabled; Task and permission changes will not be saved.")]
    public void DryRunReportsAndKeepsTheStore(string execution, string property, string json, string warning)
    {
        var data = Data(Store);
        var log = Execution(data, execution, property + "=" + TempFile(json), "Mirror=true", "DryRun=true");
        Assert.StartsWith(warning, log);
        Assert.Contains("Deleting", log);
        // JToken.DeepEquals compares the whole tree, so any persisted change, including a
        // reordered array, fails the test.
        Assert.True(JToken.DeepEquals(JObject.Parse(Store), Saved(data)));
    }

    /// <summary>
    /// Duplicate user names clash regardless of case ("x" and "X"). An empty string counts as a
    /// missing group name. A permission without PrincipalName is reported under its task's name, T.
    /// </summary>
    [Theory]
    [InlineData("ImportUsersAndGroupsExecution", "UsersJson", @"{""Groups"": [""A""], ""Users"": [{""UserName"": ""x""}, {""UserName"": ""X""}]}", "The user x is given more than once.")]
    [InlineData("ImportUsersAndGroupsExecution", "UsersJson", @"{""Groups"": [""A"", """"], ""Users"": []}", "A group has no name.")]
    [InlineData("ImportPrivilegesExecution", "PrivilegesJson", @"{""Tasks"": [{""Name"": ""T"", ""Permissions"": [{""IsUser"": true}]}]}", "A T principal has no name.")]
    public void InvalidFileChangesNothing(string execution, string property, string json, string message)
    {
        var data = Data(Store);
        // The validation error is the whole output, and the store stays unchanged even with
        // Mirror=true, so nothing is applied before validation passes.
        Assert.Equal("ERROR: Imported configuration failed validation: " + message, Execution(data, execution, property + "=" + TempFile(json), "Mirror=true"));
        Assert.True(JToken.DeepEquals(JObject.Parse(Store), Saved(data)));
    }
}

/// <summary>The LDAP provider against a throwaway slapd on 127.0.0.1 (port PRIVOBEX_TEST_LDAP_PORT, default 3899),
/// with a group and a user carrying the Active Directory attributes the provider reads.</summary>
public class LdapDirectoryTests : IClassFixture<LdapDirectoryTests.Slapd>
{
    /// <summary>
    /// xUnit creates one Slapd for all tests in this class and disposes it after the last one.
    /// </summary>
    private readonly Slapd slapd;
    public LdapDirectoryTests(Slapd slapd) => this.slapd = slapd;

    /// <summary>
    /// "Dev*" is not found even though Developers exists, so the asterisk in a group name does not
    /// act as a wildcard in this lookup.
    /// </summary>
    [Theory]
    [InlineData("Developers", "Group Developers:")]
    [InlineData("Dev*", "No group Dev*.")]
    [InlineData("Nobody", "No group Nobody.")]
    public void GroupIsLookedUpInTheDirectory(string group, string expected)
    {
        // Listing the members goes on with a searcher without a search root, which Mono's System.DirectoryServices
        // cannot run (see README): only the lookup of the group is asserted.
        var output = Run("users", "LdapUserDirectoryProvider", "SearchRootPath=" + this.slapd.Root, "group", group);
        // Only the first output line is compared; member listing after it is not asserted.
        Assert.Equal(expected, output.Split(new[] { Environment.NewLine }, StringSplitOptions.None)[0]);
    }

    public sealed class Slapd : IDisposable
    {
        /// <summary>
        /// A GUID in the directory name keeps separate fixture runs from sharing files; Dispose
        /// deletes the whole directory.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "bmhost-slapd-" + Guid.NewGuid().ToString("N"));
        private readonly Process process;

        public Slapd()
        {
            // The same port feeds both the server's listen address below and Root, so the
            // provider's search root points at this server.
            string port = Environment.GetEnvironmentVariable("PRIVOBEX_TEST_LDAP_PORT") ?? "3899";
            this.Root = $"LDAP://127.0.0.1:{port}/dc=example,dc=test";
            Directory.CreateDirectory(Path.Combine(this.dir, "db"));
            // Declares the attributes and the user and group object classes the seed entries
            // carry. The stock schemas included by slapd.conf do not define them.
            System.IO.File.WriteAllText(Path.Combine(this.dir, "ad.schema"), @"
attributetype ( 2.25.1001.1 NAME 'sAMAccountName' EQUALITY caseIgnoreMatch SUBSTR caseIgnoreSubstringsMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )
attributetype ( 2.25.1001.2 NAME 'objectCategory' EQUALITY caseIgnoreMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.15 SINGLE-VALUE )
attributetype ( 2.25.1001.3 NAME 'memberOf' EQUALITY distinguishedNameMatch SYNTAX 1.3.6.1.4.1.1466.115.121.1.12 )
objectclass ( 2.25.1001.4 NAME 'user' SUP inetOrgPerson STRUCTURAL MAY ( sAMAccountName $ objectCategory $ memberOf $ name ) )
objectclass ( 2.25.1001.5 NAME 'group' SUP top STRUCTURAL MUST cn MAY ( sAMAccountName $ objectCategory $ member $ memberOf $ name ) )
");
            // The stock schemas are included before ad.schema because its user class derives from
            // inetOrgPerson. The suffix must equal the base DN in Root and in data.ldif.
            System.IO.File.WriteAllText(Path.Combine(this.dir, "slapd.conf"), $@"
include /etc/ldap/schema/core.schema
include /etc/ldap/schema/cosine.schema
include /etc/ldap/schema/inetorgperson.schema
include {this.dir}/ad.schema
modulepath /usr/lib/ldap
moduleload back_mdb
database mdb
suffix ""dc=example,dc=test""
rootdn ""cn=admin,dc=example,dc=test""
directory {this.dir}/db
");
            // The seed holds the base entry, one user and one group. The user-to-group link is
            // written in both directions: memberOf on the user and member on the group.
            System.IO.File.WriteAllText(Path.Combine(this.dir, "data.ldif"), @"dn: dc=example,dc=test
objectClass: dcObject
objectClass: organization
o: Example
dc: example

dn: cn=Alice Smith,dc=example,dc=test
objectClass: user
cn: Alice Smith
name: Alice Smith
sn: Smith
sAMAccountName: alice
objectCategory: user
displayName: Alice Smith
mail: alice@example.test
userPassword: wonderland
memberOf: cn=Developers,dc=example,dc=test

dn: cn=Developers,dc=example,dc=test
objectClass: group
cn: Developers
name: Developers
sAMAccountName: Developers
objectCategory: group
member: cn=Alice Smith,dc=example,dc=test
");
            // slapadd loads the LDIF into the database offline. Waiting for it to exit ensures
            // slapd opens an already populated database.
            var conf = Path.Combine(this.dir, "slapd.conf");
            using (var add = Process.Start(new ProcessStartInfo("/usr/sbin/slapadd", $"-f {conf} -l {Path.Combine(this.dir, "data.ldif")}") { UseShellExecute = false }))
                add.WaitForExit();
            // With -d the server stays in the foreground, so this Process is the server itself and
            // Dispose can kill it. The -h address binds the listener to loopback on the chosen
            // port.
            this.process = Process.Start(new ProcessStartInfo("/usr/sbin/slapd", $"-d 0 -f {conf} -h ldap://127.0.0.1:{port}/") { UseShellExecute = false });
            // Polls every 100 ms until a TCP connection succeeds. The exception filter swallows
            // failures only within 15 seconds and while slapd is still running. After that the
            // SocketException escapes and the fixture fails instead of waiting forever.
            for (var until = DateTime.Now.AddSeconds(15); ; Thread.Sleep(100))
            {
                try
                {
                    using (new TcpClient("127.0.0.1", int.Parse(port)))
                        break;
                }
                catch (SocketException) when (DateTime.Now < until && !this.process.HasExited)
                {
                }
            }
        }

        /// <summary>
        /// Full LDAP URL including the base DN, passed to the provider as SearchRootPath.
        /// </summary>
        public string Root { get; }

        /// <summary>
        /// Waiting for exit after Kill lets slapd release its database files before the directory
        /// is deleted recursively.
        /// </summary>
        public void Dispose()
        {
            this.process.Kill();
            this.process.WaitForExit();
            Directory.Delete(this.dir, true);
        }
    }
}
