// Plain stand-in of the host's SDK: converters of legacy plan actions into operations, which the plan importer looks up
// by the action's type. Not the real server.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.IO;

namespace Privobex.BuildMaster.Extensibility.Operations
{
    /// <summary>What a converter may ask while it converts.</summary>
    public partial interface IActionConverterContext
    {
        /// <summary>The text with its legacy variable references (%NAME%) in the newer syntax.</summary>
        string ConvertLegacyExpression(string expression);
        /// <summary>Legacy masks (a leading ! excludes) as include and exclude masks; recursive ones match at every level.</summary>
        MaskingContext ConvertLegacyMask(IEnumerable<string> masks, bool recursive);
    }

    /// <summary>Converts a legacy action into an operation with the same job.</summary>
    public partial interface IActionOperationConverter<TAction, TOperation>
    {
        ConvertedOperation<TOperation> ConvertActionToOperation(TAction action, IActionConverterContext context);
    }

    /// <summary>An operation made from an action, as the arguments of its statement.</summary>
    public partial interface IConvertedOperation
    {
        Type OperationType { get; }
        /// <summary>The server the statement runs on, when not the one in context.</summary>
        int? ServerId { get; }
        /// <summary>The positional argument (script text), or null.</summary>
        string DefaultArgument { get; }
        IEnumerable<KeyValuePair<string, string>> GetNamedArguments();
        IEnumerable<KeyValuePair<string, string>> GetOutputArguments();
    }

    public sealed partial class ConvertedOperation<TOperation> : IConvertedOperation
    {
        public ConvertedOperation(TOperation operation) => this.Operation = operation;
        public static implicit operator ConvertedOperation<TOperation>(TOperation operation) => new(operation);

        public TOperation Operation { get; }
        public Type OperationType => typeof(TOperation);
        public int? ServerId { get; set; }
        public string DefaultArgument { get; set; }

        /// <summary>Each property with a script alias whose value is set (a list not empty) and is not its default ([DefaultValue],
        /// else the type's), by its first current alias, as script text: text quoted, lists as @(...), flags true/false.</summary>
        public IEnumerable<KeyValuePair<string, string>> GetNamedArguments()
        {
            foreach (var p in typeof(TOperation).GetProperties())
            {
                var alias = p.GetCustomAttributes<ScriptAliasAttribute>().FirstOrDefault(a => !a.Obsolete);
                var value = p.GetValue(this.Operation);
                var defaultValue = p.GetCustomAttribute<DefaultValueAttribute>() is { } d ? d.Value : p.PropertyType.IsValueType ? Activator.CreateInstance(p.PropertyType) : null;
                if (alias != null && value != null && !value.Equals(defaultValue) && !(value is IEnumerable<string> list && !list.Any()))
                    yield return new(alias.Alias, Format(value));
            }
        }

        /// <summary>A converted operation binds no output variables.</summary>
        public IEnumerable<KeyValuePair<string, string>> GetOutputArguments() => Enumerable.Empty<KeyValuePair<string, string>>();

        private static string Format(object value) => value switch
        {
            string s => ScriptWriter.Literal(s),
            bool b => b ? "true" : "false",
            Enum e => e.ToString(),
            IEnumerable<string> list => "@(" + string.Join(", ", list.Select(ScriptWriter.Literal)) + ")",
            _ => ScriptWriter.Literal(Convert.ToString(value, CultureInfo.InvariantCulture)),
        };
    }
}
