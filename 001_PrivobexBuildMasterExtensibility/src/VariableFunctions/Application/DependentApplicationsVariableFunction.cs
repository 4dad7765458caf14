/*
 * Lists the distinct names of applications that depend on a given application, found by the
 * appName argument or else by the context's application. An unknown name or a missing context
 * application throws instead of returning an empty list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Serialization;
using static Privobex.BuildMaster.Data.DB;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Application
{
    /// <summary>
    /// Returns a list of applications that import at least one deployable from the specified application.
    /// </summary>
    [ScriptAlias("DependentApplications")]
    [Description("list of applications which import at least one deployable from the specified application")]
    [Tag("deployables")]
    public sealed class DependentApplicationsVariableFunction : VectorVariableFunction
    {
        /// <summary>
        /// If not specified, the application in the current context is used.
        /// </summary>
        [ScriptAlias("appName")]
        [Description("The name of the application to return dependents for. If not specified, the application in the current context is used.")]
        [VariableFunctionParameter(0, Optional = true)]
        public string ApplicationName { get; set; }

        protected override IEnumerable EvaluateVector(IVariableFunctionContext context)
        {
            var bmContext = context as IBuildMasterContext;
            if (bmContext == null)
                throw new NotSupportedException("An instance of IBuildMasterContext is required for this variable function");

            using (var db = new Context())
            {
                // Names and IDs are resolved from the cache; the database is queried only for the
                // dependents.
                var applications = ApplicationCache.GetApplications(true).ToList();
                Applications_Extended application;

                if (string.IsNullOrWhiteSpace(this.ApplicationName))
                {
                    // When the context has no application ID, the comparison with a null int? is
                    // false for every application, so the lookup yields null and the method
                    // throws.
                    application = applications.FirstOrDefault(a => a.Application_Id == bmContext.ApplicationId);
                    if (application == null)
                        throw new InvalidOperationException("An application was not specified and there is no application in the current context.");
                }
                else
                {
                    // The name match ignores case, and the first match wins.
                    application = applications.FirstOrDefault(a => string.Equals(a.Application_Name, this.ApplicationName, StringComparison.OrdinalIgnoreCase));
                    if (application == null)
                        throw new InvalidOperationException("The specified application (" + this.ApplicationName + ") was not found.");
                }

                // ToArray runs inside the using block, so the query completes before the database
                // context is disposed; names that differ only in case appear once.
                return db.Applications_GetDependentApplications(application.Application_Id)
                    .Select(a => a.Application_Name)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();
            }
        }
    }
}
