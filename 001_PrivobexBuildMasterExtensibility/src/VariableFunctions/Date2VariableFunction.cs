/*
 * Date2 is a script variable function that returns the server's local current date and time as
 * fourteen digits, from year down to seconds.
 */
using Privobex.Extensibility.VariableFunctions;
using System;
using System.ComponentModel;
using Privobex.Extensibility;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions
{
    [Description("Returns the current date in yyyyMMddHHmmss format.")]
    [ScriptAlias("Date2")]
    [LegacyAlias("DATE2")]
    [Undisclosed]
    public sealed class Date2VariableFunction : ScalarVariableFunction
    {
        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // HH is the 24-hour clock, so the digits sort in time order within one day.
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }
    }
}
