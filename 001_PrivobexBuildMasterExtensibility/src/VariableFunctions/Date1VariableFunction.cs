/*
 * Date1 is a script variable function that returns the server's local current date as eight
 * digits: year, month, day.
 */
using Privobex.Extensibility.VariableFunctions;
using System;
using System.ComponentModel;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    [Description("Returns the current date in yyyyMMdd format.")]
    [ScriptAlias("Date1")]
    [LegacyAlias("DATE1")]
    [Undisclosed]
    public sealed class Date1VariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // DateTime.Now is local time, so the result depends on the server's time zone.
            return DateTime.Now.ToString("yyyyMMdd");
        }
    }
}
