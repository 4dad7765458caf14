/*
 * Supplies plan-name suggestions for an operation editor: the static helper reads the project ID
 * from the editor context, loads plans of the given type code for it, and returns
 * application-specific plans before global ones, each group sorted by name. Global plans, those
 * with no application ID, are returned with a "global::" prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Web.Controls.Plans;
using Privobex.Extensibility;
using Privobex.Web;
using Privobex.Web.Plans;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    internal abstract class SuggestionProviderBase : ISuggestionProvider
    {
        public abstract Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config);

        protected static async Task<IEnumerable<string>> GetSuggestionsAsync(IComponentConfiguration config, string planTypeCode)
        {
            // Returns no suggestions when config is not an editor context or carries no project
            // ID.
            var applicationId = (config as IOperationEditorContext)?.ProjectId;

            if (!applicationId.HasValue)
                return Enumerable.Empty<string>();

            var allPlans = await new DB.Context(false).Plans_GetPlansAsync(applicationId, planTypeCode);
            var plans = allPlans
                .OrderByDescending(p => p.Application_Id != null)
                .ThenBy(p => p.Plan_Name)
                .Select(p => GetPlanName(p));
            return plans;
        }

        internal static string GetPlanName(Plans_Extended plan)
        {
            return plan.Application_Id == null ? "global::" + plan.Plan_Name : plan.Plan_Name;
        }
    }
}
