/*
 * Lists the build numbers in a release, optionally narrowed by build status and by the furthest
 * pipeline stage each build reached. Application and release come from the parameters or the
 * context, and a missing one throws. A status other than empty or "any" is validated with
 * BuildStatus.TryParseName and passed to the database query. The stage filter, by contrast, is
 * applied in memory to the rows that come back.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Build
{
    [ScriptAlias("BuildsInRelease")]
    [ScriptAlias("PackagesInRelease", Obsolete = true)]
    [Description("Gets a list of builds in a release, optionally filtered by status and pipeline stage.")]
    [Tag("packages")]
    [Tag("releases")]
    public sealed class PackagesInReleaseVariableFunction : VectorVariableFunction
    {
        [VariableFunctionParameter(0, Optional = true)]
        public string ReleaseNumber { get; set; }

        [VariableFunctionParameter(1, Optional = true)]
        public string ApplicationName { get; set; }

        [VariableFunctionParameter(2, Optional = true)]
        [Description("active, deployed, rejected, or any")]
        public string Status { get; set; }

        [VariableFunctionParameter(3, Optional = true)]
        public string PipelineStage { get; set; }

        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            // A non-BuildMaster context is not rejected here. The ?. accesses make the context
            // optional when application and release are given as parameters.
            var bmContext = context as IGenericBuildMasterContext;

            var applicationId = string.IsNullOrEmpty(this.ApplicationName)
                ? bmContext?.ApplicationId
                : DB.Applications_GetApplications(null, null).FirstOrDefault(a => string.Equals(this.ApplicationName, a.Application_Name, StringComparison.OrdinalIgnoreCase))?.Application_Id;
            // An application name that matches nothing also lands here and is reported as a
            // missing argument.
            if (applicationId == null)
                throw new VariableFunctionArgumentMissingException(nameof(this.ApplicationName));

            var release = AH.CoalesceString(this.ReleaseNumber, bmContext?.ReleaseNumber);
            if (string.IsNullOrEmpty(release))
                throw new VariableFunctionArgumentMissingException(nameof(this.ReleaseNumber));

            // Status stays null when the parameter is empty or "any" in any casing, so those two
            // cases reach the query identically.
            string status = null;
            if (!string.IsNullOrEmpty(this.Status) && !string.Equals(this.Status, "any", StringComparison.OrdinalIgnoreCase))
            {
                status = Status;
                // The original text is passed on, not a parsed value. Validation only rejects
                // names that TryParseName cannot read.
                if (BuildStatus.TryParseName(status) == null)
                    throw new VariableFunctionArgumentException("Invalid build status", nameof(this.Status));
            }

            // Builds_GetBuildsSlim is called immediately. The where and select, however, run
            // lazily when the caller enumerates the result, reading PipelineStage at that time.
            // Stage names are compared case-insensitively with Furthest_PipelineStage_Name.
            return from b in DB.Builds_GetBuildsSlim(applicationId, release, status, null)
                   where string.IsNullOrEmpty(this.PipelineStage) || string.Equals(this.PipelineStage, b.Furthest_PipelineStage_Name, StringComparison.OrdinalIgnoreCase)
                   select b.Build_Number;
        }
    }
}
