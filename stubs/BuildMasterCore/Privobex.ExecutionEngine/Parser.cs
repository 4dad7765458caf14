// Plain stand-in of the host's OtterScript compiler (Privobex.ExecutionEngine.Parser): a script is a list of
// statements ended by ';': operation calls, Name(Arg: value, ...), Namespace::Name(...) or Name value (the default
// argument), and assignments, set $Name = value. "##AH:" lines are headers; other lines starting with '#' are comments.
// Values are script literals: text with $variables, "text", 'verbatim text', @(a, b) and %(k: v).
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensibility.Operations;

namespace Privobex.ExecutionEngine.Parser
{
    public static partial class Compiler
    {
        private static readonly Regex Assignment = new(@"^set\s+[$@%]([\w-]+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex Call = new(@"^([\w-]+(?:::[\w-]+)?)\s*(?:\((.*)\)|(.*))$", RegexOptions.Singleline);

        /// <summary>Reads a script; a statement that is neither form fails with a FormatException.</summary>
        public static ScriptProcessorOutput Compile(TextReader reader)
        {
            var headers = new List<string>();
            var body = new StringBuilder();
            for (string line; (line = reader.ReadLine()) != null;)
            {
                string trimmed = line.Trim();
                if (trimmed.StartsWith("##AH:"))
                    headers.Add(trimmed.Substring("##AH:".Length).Trim());
                else if (!trimmed.StartsWith("#"))
                    body.AppendLine(line);
            }

            var statements = ScriptText.Split(body.ToString(), ';').Where(s => s.Trim() != string.Empty).Select(ParseStatement).ToList();
            return new ScriptProcessorOutput(headers, statements);
        }

        private static ScriptStatement ParseStatement(string text)
        {
            text = text.Trim();
            var set = Assignment.Match(text);
            if (set.Success)
                return new ScriptStatement { VariableName = set.Groups[1].Value, Value = set.Groups[2].Value.Trim() };

            var call = Call.Match(text);
            if (!call.Success)
                throw new FormatException("Invalid statement: " + text);
            var arguments = new List<KeyValuePair<string, string>>();
            if (call.Groups[2].Success)
            {
                foreach (var argument in ScriptText.Split(call.Groups[2].Value, ',').Where(a => a.Trim() != string.Empty))
                {
                    int colon = argument.IndexOf(':');
                    if (colon < 0)
                        throw new FormatException($"Invalid argument of {call.Groups[1].Value}: {argument.Trim()}");
                    arguments.Add(new(argument.Substring(0, colon).Trim(), argument.Substring(colon + 1).Trim()));
                }
            }
            else if (call.Groups[3].Value.Trim() != string.Empty)
            {
                arguments.Add(new(null, call.Groups[3].Value.Trim()));
            }

            return new ScriptStatement { OperationName = call.Groups[1].Value, Arguments = arguments };
        }
    }

    /// <summary>Splitting and evaluating script text.</summary>
    public static partial class ScriptText
    {
        /// <summary>Splits at <paramref name="separator"/> outside quotes and parentheses.</summary>
        public static List<string> Split(string text, char separator)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quote != '\0')
                    quote = c == quote ? '\0' : quote;
                else if (c == '"' || c == '\'')
                    quote = c;
                else if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (c == separator && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }

            parts.Add(text.Substring(start));
            return parts;
        }

        /// <summary>The value of a literal, its variables expanded in <paramref name="context"/>.</summary>
        public static RuntimeValue Evaluate(string text, IOperationExecutionContext context)
        {
            text = text.Trim();
            bool enclosed(string open, string close) => text.Length >= open.Length + close.Length && text.StartsWith(open) && text.EndsWith(close);
            string inner(int open) => text.Substring(open, text.Length - open - 1);

            if (enclosed("@(", ")"))
                return new RuntimeValue(Split(inner(2), ',').Where(s => s.Trim() != string.Empty).Select(s => Evaluate(s, context)));
            if (enclosed("%(", ")"))
            {
                var map = new Dictionary<string, RuntimeValue>(StringComparer.OrdinalIgnoreCase);
                foreach (var entry in Split(inner(2), ',').Where(s => s.Trim() != string.Empty))
                {
                    int colon = entry.IndexOf(':');
                    if (colon < 0)
                        throw new FormatException("Invalid map entry: " + entry.Trim());
                    map[entry.Substring(0, colon).Trim()] = Evaluate(entry.Substring(colon + 1), context);
                }
                return new RuntimeValue(map);
            }
            if (enclosed("'", "'"))
                return inner(1);
            return context.ExpandVariables(enclosed("\"", "\"") ? inner(1) : text);
        }
    }
}

namespace Privobex.ExecutionEngine.Parser.Processor
{
    /// <summary>A compiled script: its header lines (without "##AH:") and its statements.</summary>
    public sealed partial class ScriptProcessorOutput
    {
        public ScriptProcessorOutput(IReadOnlyList<string> additionalHeaders, IReadOnlyList<ScriptStatement> statements)
        {
            this.AdditionalHeaders = additionalHeaders;
            this.Statements = statements;
        }

        public IReadOnlyList<string> AdditionalHeaders { get; }
        public IReadOnlyList<ScriptStatement> Statements { get; }
    }

    /// <summary>An operation call (OperationName, Arguments by name; a null name is the default argument) or an
    /// assignment (VariableName, Value).</summary>
    public sealed partial class ScriptStatement
    {
        public string OperationName { get; set; }
        public IReadOnlyList<KeyValuePair<string, string>> Arguments { get; set; }
        public string VariableName { get; set; }
        public string Value { get; set; }
    }
}
