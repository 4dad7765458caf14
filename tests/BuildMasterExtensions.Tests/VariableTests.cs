/*
 * Exercises list variable types, suggestion providers and variable editors through the host's list
 * and edit verbs against one JSON store. Bm writes the store after replacing the text PROGET with
 * the URL of a local feed server, then runs the host with space-separated arguments. A list prints
 * one value per line. An edit prints rendered HTML followed by the settings it read back from the
 * form as Name=Value lines. The feed server is an HttpListener started on first use and kept for
 * the rest of the process.
 */
using System.Net;
using Xunit;
using static BuildMasterExtensions.Tests.HostRun;

namespace BuildMasterExtensions.Tests;

/// <summary>Variable types (editors and value setters), list variable types and suggestion providers, through bmhost's list and edit verbs.</summary>
public class VariableTests
{
    /// <summary>
    /// The rows are chosen to exercise the filters: Legacy is inactive, Old is deleted, retired is
    /// inactive, and webfarm is a server group (type G). spare belongs only to the deleted
    /// environment, and one server link is marked deleted. ann can modify deployment settings only
    /// for applications 1 and 3, while bob's privilege has no application, so it covers all of
    /// them. Build 2 is Rejected. Package names "site" and "Site" differ only in case.
    /// Configuration file 2 has a path but no name.
    /// </summary>
    private const string Json = """
    {
      "ApplicationGroups": [ { "ApplicationGroup_Id": 1, "ApplicationGroup_Name": "Web" }, { "ApplicationGroup_Id": 2, "ApplicationGroup_Name": "Tools" } ],
      "Applications": [
        { "Application_Id": 1, "Application_Name": "Accounts", "ApplicationGroup_Id": 1, "Active_Indicator": true },
        { "Application_Id": 2, "Application_Name": "Billing", "ApplicationGroup_Id": 1, "Active_Indicator": true },
        { "Application_Id": 3, "Application_Name": "Builder", "ApplicationGroup_Id": 2, "Active_Indicator": true },
        { "Application_Id": 4, "Application_Name": "Legacy", "ApplicationGroup_Id": 1, "Active_Indicator": false }
      ],
      "Privileges": [
        { "User_Name": "ann", "Task_Name": "ManageDeployments_ModifyDeploymentSettings", "Application_Id": 1 },
        { "User_Name": "ann", "Task_Name": "ManageDeployments_ModifyDeploymentSettings", "Application_Id": 3 },
        { "User_Name": "ann", "Task_Name": "ViewApplication", "Application_Id": 2 },
        { "User_Name": "bob", "Task_Name": "ManageDeployments_ModifyDeploymentSettings" }
      ],
      "Environments": [ { "Environment_Id": 1, "Environment_Name": "Integration" }, { "Environment_Id": 2, "Environment_Name": "Production" },
                        { "Environment_Id": 3, "Environment_Name": "Old", "Deleted_Indicator": true } ],
      "Servers": [
        { "Server_Id": 1, "Server_Name": "web01", "ServerType_Code": "S", "Active_Indicator": true },
        { "Server_Id": 2, "Server_Name": "web02", "ServerType_Code": "S", "Active_Indicator": true },
        { "Server_Id": 3, "Server_Name": "webfarm", "ServerType_Code": "G", "Active_Indicator": true },
        { "Server_Id": 4, "Server_Name": "retired", "ServerType_Code": "S", "Active_Indicator": false },
        { "Server_Id": 5, "Server_Name": "spare", "ServerType_Code": "S", "Active_Indicator": true }
      ],
      "EnvironmentServers": [
        { "Environment_Id": 1, "Server_Id": 1 }, { "Environment_Id": 2, "Server_Id": 1 }, { "Environment_Id": 2, "Server_Id": 2 },
        { "Environment_Id": 2, "Server_Id": 3 }, { "Environment_Id": 2, "Server_Id": 4 }, { "Environment_Id": 3, "Server_Id": 5 },
        { "Environment_Id": 1, "Server_Id": 2, "Deleted_Indicator": true }
      ],
      "ServerRoles": [ { "ServerRole_Id": 1, "ServerRole_Name": "web" }, { "ServerRole_Id": 2, "ServerRole_Name": "db" } ],
      "Pipelines": [
        { "Application_Id": 1, "Pipeline_Name": "Accounts", "Stages": [ { "Name": "Build" }, { "Name": "Production" } ] },
        { "Pipeline_Name": "Standard", "Stages": [ { "Name": "Integration" }, { "Name": "Production" } ] }
      ],
      "ConfigurationFiles": [ { "ConfigurationFile_Id": 1, "Application_Id": 1, "ConfigurationFile_Name": "web.config", "FilePath_Text": "web.config" },
                              { "ConfigurationFile_Id": 2, "Application_Id": 1, "FilePath_Text": "conf/app.ini" },
                              { "ConfigurationFile_Id": 3, "Application_Id": 2, "ConfigurationFile_Name": "billing.config" } ],
      "ConfigurationFileInstances": [ { "ConfigurationFile_Id": 1, "Instance_Name": "Integration" }, { "ConfigurationFile_Id": 1, "Instance_Name": "Production" },
                                      { "ConfigurationFile_Id": 1, "Instance_Name": "Gone", "Active_Indicator": false }, { "ConfigurationFile_Id": 2, "Instance_Name": "Default" } ],
      "DatabaseConnections": [ { "DatabaseConnection_Id": 1, "DatabaseConnection_Name": "AccountsDb", "Application_Id": 1 },
                               { "DatabaseConnection_Id": 2, "DatabaseConnection_Name": "BillingDb", "Application_Id": 2 } ],
      "Releases": [ { "Release_Id": 1, "Application_Id": 1, "Release_Number": "1.0", "Release_Sequence": 1 } ],
      "Builds": [
        { "Build_Id": 1, "Release_Id": 1, "Build_Number": "1", "BuildStatus_Name": "Active" },
        { "Build_Id": 2, "Release_Id": 1, "Build_Number": "2", "BuildStatus_Name": "Rejected" },
        { "Build_Id": 3, "Release_Id": 1, "Build_Number": "3", "BuildStatus_Name": "Active" }
      ],
      "Packages": [ { "Build_Id": 1, "Package_Name": "site" }, { "Build_Id": 2, "Package_Name": "broken" },
                    { "Build_Id": 3, "Package_Name": "Site" }, { "Build_Id": 3, "Package_Name": "api" } ],
      "PackageSources": [ { "Name": "internal" }, { "Name": "nuget.org" } ],
      "Credentials": [
        { "Credential_Id": 1, "Credential_Name": "feeds", "LegacyResourceCredentialType_Name": "ProGet", "Configuration": { "ServiceUrl": "PROGET", "ApiKey": "k3y" } },
        { "Credential_Id": 2, "Credential_Name": "Deploy", "LegacyResourceCredentialType_Name": "UsernamePassword", "Configuration": { "UserName": "u", "Password": "p" } }
      ]
    }
    """;

    /// <summary>
    /// Each call writes a fresh store through Data, so an edit in one call never affects another.
    /// Because the arguments are split on spaces, values cannot contain spaces, although other
    /// characters such as newlines pass through. Reading ProGetUrl here starts the feed server on
    /// the first call.
    /// </summary>
    private static string Bm(string args) =>
        Run(new[] { "--data", Data(Json.Replace("PROGET", ProGetUrl)) }.Concat(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)).ToArray());

    /// <summary>
    /// Joins expected values with the platform newline to match host output. With no values it
    /// yields an empty string, so a row listing nothing expects empty output.
    /// </summary>
    private static string Lines(params string[] lines) => string.Join(Environment.NewLine, lines);

    /// <summary>
    /// ann sees Accounts and Builder, where she may modify settings, but not Billing (view only) or
    /// inactive Legacy. The server list omits retired and spare, while the server-name provider
    /// keeps spare. Instance names match the file name regardless of case and skip inactive Gone. A
    /// file without a name is listed by its path. The global pipeline is prefixed global::.
    /// Type.Property lists the suggestions for that property.
    /// </summary>
    [Theory]
    [InlineData("list ApplicationGroupListVariableType", "Web", "Tools")]
    [InlineData("--user ann list ApplicationListVariableType", "Accounts", "Builder")]
    [InlineData("list EnvironmentListVariableSource", "Integration", "Production")]
    [InlineData("list ServerListVariableSource", "web01", "web02", "webfarm")]
    [InlineData("list ServerRoleListVariableSource", "web", "db")]
    [InlineData("list ProGetFeedListVariableType", "main", "npmjs")]
    [InlineData("list ApplicationGroupNameSuggestionProvider", "Web", "Tools")]
    [InlineData("list ApplicationNameSuggestionProvider", "Accounts", "Billing", "Builder")]
    [InlineData("--app Accounts list ConfigurationFileNameSuggestionProvider", "web.config", "conf/app.ini")]
    [InlineData("--app Accounts list InstanceNameSuggestionProvider ConfigurationFileName=WEB.CONFIG", "Integration", "Production")]
    [InlineData("--app Accounts list DatabaseConnectionNameSuggestionProvider", "AccountsDb")]
    [InlineData("--app Accounts list PackageNameSuggestionProvider", "api", "Site")]
    [InlineData("list PackageSourceSuggestionProvider", "internal", "nuget.org")]
    [InlineData("list PipelineNameSuggestionProvider ApplicationName=Accounts", "Accounts", "global::Standard")]
    [InlineData("list PipelineStageSuggestionProvider ApplicationName=Accounts PipelineName=Accounts", "Build", "Production")]
    [InlineData("list ServerNameSuggestionProvider", "web01", "web02", "webfarm", "spare")]
    [InlineData("list ServerRoleNameSuggestionProvider", "web", "db")]
    [InlineData("list ServerListVariableSource.EnvironmentsFilter", "Integration", "Production")]
    public void Lists(string args, params string[] expected) => Assert.Equal(Lines(expected), Bm(args));

    [Fact]
    public void ListsFeedTypesAndComponentsOfTheLoadedExtensions()
    {
        // The feed-type list variable type and the FeedTypeFilter property of the feed list must
        // offer identical values.
        Assert.Equal(Bm("list ProGetFeedTypeListVariableType"), Bm("list ProGetFeedListVariableType.FeedTypeFilter"));
        Assert.Contains(Lines("npm", "nuget"), Bm("list ProGetFeedTypeListVariableType"));
        // Operations by their current alias (not an obsolete one), qualified unless their namespace prefers not; the one
        // database connection class is the PostgreSQL stand-in.
        var operations = Bm("list OperationNameSuggestionProvider");
        // Operations are listed by their current alias and without the obsolete
        // Create-ReleasePackage; those in the Git namespace are qualified with it.
        Assert.Contains(Lines("Create-Artifact", "Create-Build", "Create-Release"), operations);
        Assert.Contains(Lines("Git::Merge-PullRequest", "Git::Set-CommitStatus"), operations);
        Assert.DoesNotContain("Create-ReleasePackage", operations);
        // Exactly one database connection class is offered, so the output is that single name.
        Assert.Equal("PostgreSqlDatabaseProvider", Bm("list DatabaseTypeSuggestionProvider"));
    }

    /// <summary>
    /// Without --user no application is listed. The group filter ignores case ("web") and accepts a
    /// comma-separated list. FeedTypeFilter is case-sensitive, since NPM matches nothing. Providers
    /// that need an application list nothing without --app, and the instance provider lists nothing
    /// without a file name. An unknown pipeline yields the distinct stage names of all candidate
    /// pipelines. Full type names are accepted. Unknown types and properties print errors.
    /// </summary>
    [Theory]
    [InlineData("list ApplicationListVariableType")]
    [InlineData("--user bob list ApplicationListVariableType ApplicationGroupFilter=web", "Accounts", "Billing")]
    [InlineData("--user ann list ApplicationListVariableType ApplicationGroupFilter=Web,Tools", "Accounts", "Builder")]
    [InlineData("list ServerListVariableSource EnvironmentsFilter=integration", "web01")]
    [InlineData("list ProGetFeedListVariableType FeedTypeFilter=npm", "npmjs")]
    [InlineData("list ProGetFeedListVariableType FeedTypeFilter=NPM")]
    [InlineData("list ConfigurationFileNameSuggestionProvider")]
    [InlineData("list DatabaseConnectionNameSuggestionProvider")]
    [InlineData("list PackageNameSuggestionProvider")]
    [InlineData("--app Accounts list InstanceNameSuggestionProvider ConfigurationFileName=conf/app.ini", "Default")]
    [InlineData("--app Accounts list InstanceNameSuggestionProvider ConfigurationFileName=nope")]
    [InlineData("--app Accounts list InstanceNameSuggestionProvider")]
    [InlineData("list PipelineNameSuggestionProvider", "global::Standard")]
    [InlineData("list PipelineStageSuggestionProvider ApplicationName=Accounts PipelineName=Nope", "Build", "Production", "Integration")]
    [InlineData("list PipelineStageSuggestionProvider", "Integration", "Production")]
    [InlineData("list Privobex.BuildMaster.Extensibility.ListeVariableSources.ServerPrivobexListVariableSource", "web01", "web02", "webfarm")]
    [InlineData("list Nope", "error: No list variable type or suggestion provider named Nope in BuildMasterExtensions.")]
    [InlineData("list ServerListVariableSource.Nope", "error: No list variable type or suggestion provider named ServerListVariableSource.Nope in BuildMasterExtensions.")]
    [InlineData("list ServerListVariableSource Nope=1", "error: ServerListVariableSource has no property Nope.")]
    public void ListsFollowTheirRules(string args, params string[] expected) => Assert.Equal(Lines(expected), Bm(args));

    /// <summary>
    /// The edit output ends with the settings read back from the rendered form, sorted by property
    /// name, with booleans printed as True or False. List settings render inside a textarea, one
    /// value per line.
    /// </summary>
    [Theory]
    [InlineData("CheckBoxVariable CheckedValue=yes UncheckedValue=no DescriptionText=Deploy", "value=\"yes\"", "CheckedValue=yes", "DescriptionText=Deploy", "UncheckedValue=no")]
    [InlineData("CsvMultiSelectVariable Tags=a,b AllowTagCreation=true", "a\nb</textarea>", "AllowTagCreation=True", "Tags=a,b")]
    [InlineData("DiscreteDomainVariable DiscreteDomain=red,green", "red\ngreen</textarea>", "DiscreteDomain=red,green")]
    [InlineData("RegExVariable RegexString=^[a-z]+$", "value=\"^[a-z]+$\"", "RegexString=^[a-z]+$")]
    [InlineData("ServerVariable IncludeServerGroups=true EnvironmentsFilter=Production", "value=\"Production\" placeholder=\"All environments\" data-tags=\"Integration,Production\"", "EnvironmentsFilter=Production", "IncludeServerGroups=True")]
    public void EditorsRenderAndReadBackTheirSettings(string args, string html, params string[] readBack)
    {
        var output = Bm("edit " + args);
        // Newlines are normalized only for the HTML check; the read-back is compared with Lines,
        // which uses the platform newline.
        Assert.Contains(html, output.Replace(Environment.NewLine, "\n"));
        Assert.EndsWith(Lines(readBack), output);
    }

    /// <summary>
    /// --default gives the setter its current value, which the HTML must show, and --post ctl00=...
    /// submits the user's choice. The chosen value is printed last as VariableValue=. Posting an
    /// empty checkbox field yields the unchecked value "no".
    /// </summary>
    [Theory]
    [InlineData("CheckBoxVariable CheckedValue=yes UncheckedValue=no --setter --default yes --post ctl00=", "checked=\"checked\"", "no")]
    [InlineData("CsvMultiSelectVariable Tags=a,b,c --setter --default a --post ctl00=a,c", "value=\"a\" data-tags=\"a,b,c\"", "a,c")]
    [InlineData("DiscreteDomainVariable DiscreteDomain=red,green --setter --default green --post ctl00=red", "<option selected=\"selected\" value=\"green\">", "red")]
    [InlineData("NumericVariable --setter --default 5 --post ctl00=42", "placeholder=\"5\" data-type=\"Integer\"", "42")]
    [InlineData("RegExVariable RegexString=^[a-z]+$ --setter --post ctl00=abc", "required=\"required\" pattern=\"^[a-z]+$\"", "abc")]
    [InlineData("ServerVariable --setter --default web01 --post ctl00=web02", "<option selected=\"selected\" value=\"web01\">", "web02")]
    public void SettersRenderTheDefaultAndReadTheChosenValue(string args, string html, string value)
    {
        var output = Bm("edit " + args);
        Assert.Contains(html, output);
        Assert.EndsWith("VariableValue=" + value, output);
    }

    /// <summary>
    /// The checkbox default "YES" does not match the checked value "yes", so it reads back as
    /// unchecked. A discrete-domain setter with nothing posted, or with a value outside its domain,
    /// reads (null). A server outside the filtered environment reads as empty.
    /// </summary>
    [Theory]
    [InlineData("CheckBoxVariable CheckedValue=yes UncheckedValue=no --setter --default YES", "no")]
    [InlineData("CsvMultiSelectVariable Tags=a,b --setter --default b,a --post ctl00=a,b", "(null)")]
    [InlineData("DiscreteDomainVariable DiscreteDomain=red,green --setter --default green", "(null)")]
    [InlineData("DiscreteDomainVariable DiscreteDomain=red,green --setter --default blue --post ctl00=blue", "(null)")]
    [InlineData("ServerVariable EnvironmentsFilter=Integration --setter --default web02", "")]
    public void SettersFollowTheirRules(string args, string value) => Assert.EndsWith("VariableValue=" + value, Bm("edit " + args));

    [Fact]
    public void SettersListWhatTheVariableAllows()
    {
        // A default outside the domain is still listed first as the selected option, ahead of the
        // domain values.
        Assert.Contains("<option selected=\"selected\" value=\"blue\">blue</option>\n<option value=\"red\">", Bm("edit DiscreteDomainVariable DiscreteDomain=red,green --setter --default blue").Replace(Environment.NewLine, "\n"));
        // The environment filter ignores case. The production list starts with an empty option and
        // holds only the active, non-group servers. webfarm appears only once IncludeServerGroups
        // is set.
        var servers = Bm("edit ServerVariable EnvironmentsFilter=production --setter");
        Assert.Contains("<option value=\"\"></option>\n<option value=\"web01\">web01</option>\n<option value=\"web02\">web02</option>\n\n</select>", servers.Replace(Environment.NewLine, "\n"));
        Assert.Contains("value=\"webfarm\"", Bm("edit ServerVariable IncludeServerGroups=true --setter"));
        // A numeric setter that has a default renders no required attribute.
        Assert.DoesNotContain("required", Bm("edit NumericVariable --setter --default 5"));
    }

    [Fact]
    public void EditorsTakePostedFieldsAndWriteTheFormToAFile()
    {
        // --html writes the rendered form to this file, so standard output holds only the
        // read-back lines.
        var html = Path.GetTempFileName();
        Assert.Equal(Lines("EnvironmentsFilter=Integration,Production", "IncludeServerGroups=False"),
            Bm($"edit ServerVariable EnvironmentsFilter=Production --html {html} --post txtEnvironmentsFilter=Integration,Production"));
        // The file shows the form as first rendered from the initial setting, while the read-back
        // above reflects the posted field.
        Assert.Contains("name=\"txtEnvironmentsFilter\" value=\"Production\"", File.ReadAllText(html));
        // A field can be posted by its control path. The blank line in the posted text becomes an
        // empty entry, giving "blue,,red".
        Assert.EndsWith("DiscreteDomain=blue,,red", Bm("edit DiscreteDomainVariable --post ctl00$ctl01=blue\n\nred"));
    }

    [Theory]
    [InlineData("edit FreeTextVariable", "error: FreeTextVariable has no editor.")]
    [InlineData("edit NumericVariable", "error: NumericVariable has no editor.")]
    [InlineData("edit FreeTextVariable --setter", "error: FreeTextVariable has no setter.")]
    [InlineData("edit RegExVariable --post nope=1", "error: The form has no field nope.")]
    public void EditFailsWithoutEditorOrField(string args, string error) => Assert.EndsWith(error, Bm(args));

    /// <summary>
    /// Cached URL of the feed server; once set, the listener it belongs to keeps running until the
    /// test process exits.
    /// </summary>
    private static string proGetUrl;

    /// <summary>A ProGet feed list on 127.0.0.1 (port PRIVOBEX_TEST_PROGET_PORT, default 18624) that wants the API key k3y.</summary>
    private static string ProGetUrl
    {
        // The first access picks the URL, starts the listener and its serving loop; later accesses
        // return the cached URL without starting another.
        get
        {
            if (proGetUrl != null)
                return proGetUrl;
            // The trailing slash is required because HttpListener prefixes must end in "/". The
            // port comes from the environment variable or defaults to 18624.
            proGetUrl = $"http://127.0.0.1:{Environment.GetEnvironmentVariable("PRIVOBEX_TEST_PROGET_PORT") ?? "18624"}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(proGetUrl);
            listener.Start();
            // Serves one request at a time in an endless background loop.
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // Only the feed-list path with the key matching the ApiKey of the store's
                    // "feeds" credential succeeds; anything else gets 403 and an empty body.
                    bool ok = context.Request.Url.AbsolutePath == "/api/management/feeds/list" && context.Request.Headers["X-ApiKey"] == "k3y";
                    context.Response.StatusCode = ok ? 200 : 403;
                    // The two feeds, one universal and one npm, back both the feed-list rows and
                    // the FeedTypeFilter=npm row.
                    var body = System.Text.Encoding.UTF8.GetBytes(ok ? "[{\"name\":\"main\",\"feedType\":\"universal\"},{\"name\":\"npmjs\",\"feedType\":\"npm\"}]" : "");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return proGetUrl;
        }
    }
}
