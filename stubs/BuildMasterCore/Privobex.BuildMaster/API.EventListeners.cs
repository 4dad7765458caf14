// Plain stand-in of the host's API (Privobex.BuildMaster): runs a plan (the OtterScript of a row of the store's Plans
// table) with the execution engine, for an event's application, release, build and environment, on this machine.
using System.IO;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Host;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;

namespace Privobex.BuildMaster
{
    public static partial class API
    {
        public static partial class Plans
        {
            /// <summary>Runs the plan of that name (the application's own, else a global one); its log goes to <paramref name="log"/>.</summary>
            public static ExecutionStatus RunPlan(string planName, BuildMasterEvent eventDetails, ILogSink log)
            {
                object detail(string name) => eventDetails.Details.TryGetValue(name, out var value) ? value : null;
                var applicationId = (int?)detail("Application_Id");
                var plan = DB.Plans_GetPlans(applicationId, null).Where(p => string.Equals(p.Plan_Name, planName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.Application_Id == null).FirstOrDefault() ?? throw new ArgumentException("No plan " + planName);
                var context = new StandardContext
                {
                    Agent = BuildMasterAgent.CreateLocalAgent(),
                    ApplicationId = applicationId,
                    ReleaseId = DB.Releases_GetReleaseSlim(applicationId, (string)detail("Release_Number"))?.Release_Id,
                    BuildId = DB.Builds_GetBuild(applicationId, (string)detail("Release_Number"), (string)detail("Build_Number"))?.Build_Id,
                    EnvironmentId = (int?)detail("Environment_Id"),
                };

                // The engine's log lines are "Level: message".
                var text = new StringWriter();
                var parent = new OperationExecutionContext(context, new ExecutionLog(text), CancellationToken.None);
                var status = new NestedOtterScript(parent, Compiler.Compile(new StringReader(plan.Plan_Text ?? string.Empty))).ExecuteAsync(CancellationToken.None).GetAwaiter().GetResult();
                foreach (Match line in Regex.Matches(text.ToString(), @"^(\w+): (.*?)\r?$", RegexOptions.Multiline))
                    log.Log((MessageLevel)Enum.Parse(typeof(MessageLevel), line.Groups[1].Value), line.Groups[2].Value);
                return status;
            }
        }
    }
}
