/*
 * Returns the name of the environment whose ID is in the variable context, or an empty string when
 * the context has no environment.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.VariableFunctions;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Environment
{
    [Tag("environments")]
    [ScriptAlias("EnvironmentName")]
    [Description("name of the environment in context")]
    public sealed class EnvironmentNameVariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            if (!context.EnvironmentId.HasValue)
                return string.Empty;

            // Only the first extended environment row is read; when there is none the result is
            // null, not empty.
            return DB.Environments_GetEnvironment(context.EnvironmentId).Environments_Extended.FirstOrDefault()?.Environment_Name;
        }
    }
}
