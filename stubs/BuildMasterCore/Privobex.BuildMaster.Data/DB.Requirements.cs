// Plain stand-in of the host's data layer: procedures that promotion requirements call (tables Issues, ChangeControls,
// ChangeControlEnvironments, ChangeControlPerformances, Executions, BuildTestResults, Variables, DatabaseChangeScripts,
// DatabaseChangeScriptExecutions).
using Privobex.BuildMaster.Data.Tables;
using Newtonsoft.Json.Linq;
using Privobex.Data;

namespace Privobex.BuildMaster.Data
{
    public static partial class DB
    {
        public static partial class Outputs
        {
            public sealed partial class ChangeControls_GetChangeControls
            {
                /// <summary>
                /// Answers the queries that promotion requirements make by filtering the store's
                /// rows on application and release number, matched with Eq. Each optional argument
                /// narrows the result only when it is not null, and a performedInd of No filters
                /// nothing. A change control counts as performed when each of its environment rows
                /// has a performance row for that environment, so a control with no environments
                /// also counts as performed. The queries for performances, executions and script
                /// runs first collect the ids of the matching controls, build or scripts, then keep
                /// only the rows that point to them. A build that is not found gives no executions,
                /// and the Context forms return the same results in completed tasks.
                /// </summary>
                public ChangeControls_Extended[] ChangeControls_Extended { get; set; }
                public ChangeControlEnvironments_Extended[] ChangeControlEnvironments_Extended { get; set; }
            }
        }

        public sealed partial class ApplicationData
        {
            public Applications_Extended[] Applications_Extended { get; set; }
        }

        public static ApplicationData Applications_GetApplication(int? applicationId, string applicationName = null) => new ApplicationData
        {
            Applications_Extended = Applications_GetApplications().Where(a => a.Application_Id == applicationId || Eq(a.Application_Name, applicationName)).ToArray()
        };

        /// <summary>The issues of a release; closedInd, when given, keeps the closed (Yes) or open (No) ones.</summary>
        public static List<Issues_Extended> Issues_GetIssues(int? applicationId, string releaseNumber, YNIndicator? closedInd = null) =>
            Rows<Issues_Extended>("Issues").Where(i => i.Application_Id == applicationId && Eq(i.Release_Number, releaseNumber) && (closedInd == null || i.Closed_Indicator == closedInd.Value)).ToList();

        /// <summary>The change controls of a release (with performedInd Yes only those performed in each of their
        /// environments), and the environments they must be performed in (only environmentId's, when given).</summary>
        public static Outputs.ChangeControls_GetChangeControls ChangeControls_GetChangeControls(int? applicationId, string releaseNumber, YNIndicator? performedInd = null, int? environmentId = null)
        {
            var environments = Rows<ChangeControlEnvironments_Extended>("ChangeControlEnvironments");
            var performances = Rows<ChangeControlPerformances_Extended>("ChangeControlPerformances");
            bool performed(ChangeControls_Extended c) => environments.Where(e => e.ChangeControl_Id == c.ChangeControl_Id)
                .All(e => performances.Any(p => p.ChangeControl_Id == c.ChangeControl_Id && p.Environment_Id == e.Environment_Id));
            var controls = Rows<ChangeControls_Extended>("ChangeControls")
                .Where(c => c.Application_Id == applicationId && Eq(c.Release_Number, releaseNumber) && (performedInd == null || !performedInd.Value || performed(c)))
                .ToArray();
            return new Outputs.ChangeControls_GetChangeControls
            {
                ChangeControls_Extended = controls,
                ChangeControlEnvironments_Extended = environments.Where(e => controls.Any(c => c.ChangeControl_Id == e.ChangeControl_Id) && (environmentId == null || e.Environment_Id == environmentId)).ToArray()
            };
        }

        /// <summary>Where the change controls of a release were performed; a row is a performance, so each is a performed one.</summary>
        public static ChangeControlPerformances_Extended[] ChangeControls_GetChangeControlPerformances(int? applicationId, int? changeControlId, string releaseNumber, YNIndicator? performed_Indicator = null, int? environmentId = null, int? a = null)
        {
            var controls = ChangeControls_GetChangeControls(applicationId, releaseNumber).ChangeControls_Extended.Select(c => c.ChangeControl_Id).ToList();
            return Rows<ChangeControlPerformances_Extended>("ChangeControlPerformances")
                .Where(p => controls.Contains(p.ChangeControl_Id) && (changeControlId == null || p.ChangeControl_Id == changeControlId) && (environmentId == null || p.Environment_Id == environmentId))
                .ToArray();
        }

        /// <summary>The executions of a build.</summary>
        public static List<Executions_Extended> Builds_GetExecutions(int? applicationId, string releaseNumber, string buildNumber)
        {
            var build = Builds_GetBuild(applicationId, releaseNumber, buildNumber);
            return Rows<Executions_Extended>("Executions").Where(e => build != null && e.Build_Id == build.Build_Id).ToList();
        }

        /// <summary>The unit test results of an execution, of one group when given.</summary>
        public static BuildTestResults_Extended[] BuildTestResults_GetTestResults(int executionId, string groupName) =>
            Rows<BuildTestResults_Extended>("BuildTestResults").Where(t => t.Execution_Id == executionId && (groupName == null || Eq(t.Group_Name, groupName))).ToArray();

        /// <summary>The variables declared in the store, of the given application, environment and server scopes when given.</summary>
        public static Variables_Extended[] Variables_GetVariableDeclarations(int? applicationId, int? environmentId, int? serverId, int? a)
        {
            static bool fits(JToken column, int? value) => value == null || (int?)column == value;
            return Table("Variables").Where(v => fits(v["Application_Id"], applicationId) && fits(v["Environment_Id"], environmentId) && fits(v["Server_Id"], serverId))
                .Select(v => v.ToObject<Variables_Extended>()).ToArray();
        }

        /// <summary>The change scripts of an application, of one release when given.</summary>
        public static DatabaseChangeScripts_Extended[] DatabaseChangeScripts_GetChangeScripts(int? applicationId, string releaseNumber = null) =>
            Rows<DatabaseChangeScripts_Extended>("DatabaseChangeScripts").Where(s => s.Application_Id == applicationId && (releaseNumber == null || Eq(s.Release_Number, releaseNumber))).ToArray();

        /// <summary>The runs of the change scripts of an application, of one release when given.</summary>
        public static DatabaseChangeScriptExecutions_Extended[] DatabaseChangeScripts_GetExecutions(int? applicationId, string releaseNumber = null)
        {
            var scripts = DatabaseChangeScripts_GetChangeScripts(applicationId, releaseNumber).Select(s => s.Script_Id).ToList();
            return Rows<DatabaseChangeScriptExecutions_Extended>("DatabaseChangeScriptExecutions").Where(e => scripts.Contains(e.Script_Id)).ToArray();
        }

        public sealed partial class Context
        {
            public Task<ApplicationData> Applications_GetApplicationAsync(int? applicationId, string applicationName = null) => Task.FromResult(DB.Applications_GetApplication(applicationId, applicationName));
            public Task<List<Issues_Extended>> Issues_GetIssuesAsync(int? applicationId, string releaseNumber, YNIndicator? closedInd = null) => Task.FromResult(DB.Issues_GetIssues(applicationId, releaseNumber, closedInd));
            public Task<Outputs.ChangeControls_GetChangeControls> ChangeControls_GetChangeControlsAsync(int? applicationId, string releaseNumber, YNIndicator? performedInd = null, int? environmentId = null) =>
                Task.FromResult(DB.ChangeControls_GetChangeControls(applicationId, releaseNumber, performedInd, environmentId));
            public Task<ChangeControlPerformances_Extended[]> ChangeControls_GetChangeControlPerformancesAsync(int? applicationId, int? changeControlId, string releaseNumber, YNIndicator? performed_Indicator = null, int? environmentId = null, int? a = null) =>
                Task.FromResult(DB.ChangeControls_GetChangeControlPerformances(applicationId, changeControlId, releaseNumber, performed_Indicator, environmentId, a));
            public Task<List<Executions_Extended>> Builds_GetExecutionsAsync(int? applicationId, string releaseNumber, string buildNumber) => Task.FromResult(DB.Builds_GetExecutions(applicationId, releaseNumber, buildNumber));
            public Task<BuildTestResults_Extended[]> BuildTestResults_GetTestResultsAsync(int executionId, string groupName) => Task.FromResult(DB.BuildTestResults_GetTestResults(executionId, groupName));
            public Task<DatabaseChangeScripts_Extended[]> DatabaseChangeScripts_GetChangeScriptsAsync(int? applicationId, string releaseNumber = null) => Task.FromResult(DB.DatabaseChangeScripts_GetChangeScripts(applicationId, releaseNumber));
            public Task<DatabaseChangeScriptExecutions_Extended[]> DatabaseChangeScripts_GetExecutionsAsync(int? applicationId, string releaseNumber = null) => Task.FromResult(DB.DatabaseChangeScripts_GetExecutions(applicationId, releaseNumber));
        }
    }
}
