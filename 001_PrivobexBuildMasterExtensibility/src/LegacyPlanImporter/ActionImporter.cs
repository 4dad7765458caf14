using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.Variables;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.Extensibility;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.LegacyPlanImporter
{
    /// <summary>
    /// Turns one action of a legacy plan into a statement: a Set Variable action into an assignment, any other action into
    /// the operation that the converter of its type (IActionOperationConverter) makes of it, through OperationFormatter.
    /// An action with no converter is logged as a warning and stays in the script only as a comment.
    /// </summary>
    internal static class ActionImporter
    {
        private static readonly Regex LegacyReference = new Regex(@"%([A-Za-z_]\w*)(\([^%]*\))?%");

        public static Statement ImportAction(ActionGroupActions_Extended action, DeploymentPlanActionGroups_Extended group, ILogSink log)
        {
            var legacy = (ActionBase)Persistence.DeserializeFromPersistedObjectXml(action.Action_Configuration);
            string description = legacy.GetActionDescription().ShortDescription.ToString();
            var context = new ConverterContext();
            if (legacy is SetVariableAction setVariable)
                return new AssignVariableStatement(setVariable.VariableName, context.ConvertLegacyExpression(setVariable.VariableValue));

            var converter = (
                from t in typeof(ActionImporter).Assembly.GetTypes()
                from i in t.GetInterfaces()
                where i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IActionOperationConverter<,>) && i.GetGenericArguments()[0] == legacy.GetType()
                select new { Type = t, Interface = i }
            ).FirstOrDefault();
            if (converter == null)
            {
                log.LogWarning($"\"{description}\" ({legacy.GetType().Name}) in action group \"{group.ActionGroup_Name}\" has no operation to convert to; left out of the script.");
                return new AnonymousBlockStatement(new ScopedStatementBlock()) { Description = "Not converted: " + description };
            }

            var converted = (IConvertedOperation)converter.Interface.GetMethod("ConvertActionToOperation").Invoke(Activator.CreateInstance(converter.Type), new object[] { legacy, context });
            log.LogInformation($"\"{description}\" in action group \"{group.ActionGroup_Name}\" imported as {converted.OperationType.Name}.");
            return OperationFormatter.GetOperationStatement(converted);
        }

        /// <summary>
        /// Legacy references (%NAME% or %NAME(args)%) become $NAME, or the script alias of the function whose legacy alias is NAME;
        /// a legacy mask that searched subdirectories (recursive) becomes **/MASK.
        /// </summary>
        private sealed class ConverterContext : IActionConverterContext
        {
            public string ConvertLegacyExpression(string expression) => expression == null ? null : LegacyReference.Replace(expression, m =>
            {
                var function = typeof(ActionImporter).Assembly.GetTypes()
                    .FirstOrDefault(t => t.GetCustomAttributes<LegacyAliasAttribute>().Any(a => string.Equals(a.Alias, m.Groups[1].Value, StringComparison.OrdinalIgnoreCase)));
                return "$" + (function?.GetCustomAttributes<ScriptAliasAttribute>().First().Alias ?? m.Groups[1].Value) + m.Groups[2].Value;
            });

            public MaskingContext ConvertLegacyMask(IEnumerable<string> masks, bool recursive)
            {
                string convert(string mask) => recursive && mask.IndexOfAny(new[] { '/', '\\' }) < 0 && !mask.StartsWith("**") ? "**/" + mask : mask;
                var list = masks.Where(m => !string.IsNullOrEmpty(m)).ToList();
                return new MaskingContext(list.Where(m => !m.StartsWith("!")).Select(convert), list.Where(m => m.StartsWith("!")).Select(m => convert(m.Substring(1))));
            }
        }
    }
}
