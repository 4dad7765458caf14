/*
 * Lists the names of applications whose group is the named group or descends from it. All groups
 * are loaded to build the group hierarchy, then every cached application is tested against it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Application
{
    /// <summary>
    /// Returns a list of applications in the application group.
    /// </summary>
    [ScriptAlias("ApplicationsInGroup")]
    [Description("list of applications which belong to the specified application group")]
    [Tag("applications")]
    public sealed class ApplicationsInGroupVariableFunction : VectorVariableFunction
    {
        [ScriptAlias("groupName")]
        [VariableFunctionParameter(0)]
        public string ApplicationGroupName { get; set; }

        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            Privobex.BuildMaster.Data.Tables.ApplicationGroups group = null;
            ApplicationGroupChain groupChain;
            List<Privobex.BuildMaster.Data.Tables.Applications_Extended> applications;

            using (var ctx = new Context())
            {
                var list = new SortedList<int, Privobex.BuildMaster.Data.Tables.ApplicationGroups>();

                // One pass both finds the named group and indexes every group by ID for the chain.
                foreach (var g in ctx.ApplicationGroups_GetApplicationGroups())
                {
                    // The name match ignores case; if several groups match, the last one read
                    // wins.
                    if (string.Equals(g.ApplicationGroup_Name, ApplicationGroupName, StringComparison.OrdinalIgnoreCase))
                        group = g;

                    // SortedList.Add throws if two groups share an ID.
                    list.Add(g.ApplicationGroup_Id, g);
                }

                if (group == null)
                    throw new InvalidOperationException("Invalid application group: " + ApplicationGroupName);

                groupChain = new ApplicationGroupChain(list);
                applications = ApplicationCache.GetApplications(false).ToList();
            }

            var apps = new List<string>();
            foreach (var app in applications)
            {
                // Applications with no group can never match and are skipped.
                if (!app.ApplicationGroup_Id.HasValue)
                    continue;

                // Tests the application's group against the named group's ID through the group
                // chain built from all groups.
                if (groupChain.IsDescendantOfGroup(group.ApplicationGroup_Id, app.ApplicationGroup_Id.Value))
                    apps.Add(app.Application_Name);
            }

            return apps;
        }
    }
}
