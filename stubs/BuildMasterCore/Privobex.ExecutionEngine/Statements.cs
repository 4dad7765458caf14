// Plain stand-in of the host's execution engine (Privobex.ExecutionEngine): the statements and predicates of an OtterScript
// plan as a tree, written back as OtterScript text (four spaces a level; a statement's description as "# " lines before it).
using System.IO;
using System.Text.RegularExpressions;

namespace Privobex.ExecutionEngine
{
    /// <summary>Writes script text, indented by level.</summary>
    public sealed partial class ScriptWriter
    {
        private static readonly Regex Reference = new(@"^(?:[$@%][\w-]+(?:\(.*\))?|\$\{[\w-]+\})$", RegexOptions.Singleline);
        private readonly TextWriter writer;
        private int level;

        public ScriptWriter(TextWriter writer) => this.writer = writer;

        public void WriteLine(string text) => this.writer.WriteLine(new string(' ', 4 * this.level) + text);

        /// <summary>The block in braces, one level in.</summary>
        public void WriteBlock(ScopedStatementBlock block)
        {
            this.WriteLine("{");
            this.level++;
            block.Write(this);
            this.level--;
            this.WriteLine("}");
        }

        /// <summary>A text as a script value: a lone variable or function reference as is, else a quoted string (` escapes).</summary>
        public static string Literal(string text) => text != null && Reference.IsMatch(text) ? text : "\"" + Regex.Replace(text ?? string.Empty, "[\"`]", "`$0") + "\"";
    }

    public abstract partial class Statement
    {
        /// <summary>Written as comment lines before the statement.</summary>
        public string Description { get; set; }

        public void Write(ScriptWriter writer)
        {
            foreach (var line in (this.Description ?? string.Empty).Split('\n').Select(l => l.TrimEnd()).Where(l => l != string.Empty))
                writer.WriteLine("# " + line);
            this.WriteStatement(writer);
        }

        protected abstract void WriteStatement(ScriptWriter writer);
    }

    /// <summary>Statements that run in one scope.</summary>
    public sealed partial class ScopedStatementBlock
    {
        public ScopedStatementBlock(IEnumerable<Statement> statements) => this.Statements = statements.ToList();
        public ScopedStatementBlock(params Statement[] statements) : this((IEnumerable<Statement>)statements) { }

        public IReadOnlyList<Statement> Statements { get; }

        public void Write(ScriptWriter writer)
        {
            foreach (var statement in this.Statements)
                statement.Write(writer);
        }
    }

    /// <summary>A call of an operation: Name pos (Arg: value, Out => $Var); values are script text.</summary>
    public sealed partial class ActionStatement : Statement
    {
        public ActionStatement(QualifiedName actionName, IEnumerable<KeyValuePair<string, string>> namedArguments, IEnumerable<string> positionalArguments, IEnumerable<KeyValuePair<string, string>> outputArguments)
        {
            this.ActionName = actionName;
            this.NamedArguments = namedArguments?.ToList() ?? new();
            this.PositionalArguments = positionalArguments?.ToList() ?? new();
            this.OutputArguments = outputArguments?.ToList() ?? new();
        }

        public QualifiedName ActionName { get; }
        public List<KeyValuePair<string, string>> NamedArguments { get; }
        public List<string> PositionalArguments { get; }
        public List<KeyValuePair<string, string>> OutputArguments { get; }

        protected override void WriteStatement(ScriptWriter writer)
        {
            var named = this.NamedArguments.Select(a => a.Key + ": " + a.Value).Concat(this.OutputArguments.Select(a => a.Key + " => " + a.Value)).ToList();
            writer.WriteLine(this.ActionName + string.Concat(this.PositionalArguments.Select(a => " " + a)) + (named.Count > 0 ? "(" + string.Join(", ", named) + ")" : null) + ";");
        }
    }

    public sealed partial class AssignVariableStatement : Statement
    {
        public AssignVariableStatement(string variableName, string value)
        {
            this.VariableName = variableName;
            this.Value = value;
        }

        public string VariableName { get; }
        public string Value { get; }

        protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("set $" + this.VariableName + " = " + ScriptWriter.Literal(this.Value) + ";");
    }

    /// <summary>for server NAME { ... }: the body runs with that context.</summary>
    public sealed partial class SetContextStatement : Statement
    {
        public SetContextStatement(string contextType, string contextValue, ScopedStatementBlock body)
        {
            this.ContextType = contextType;
            this.ContextValue = contextValue;
            this.Body = body;
        }

        public string ContextType { get; }
        public string ContextValue { get; }
        public ScopedStatementBlock Body { get; }

        protected override void WriteStatement(ScriptWriter writer)
        {
            writer.WriteLine("for " + this.ContextType + " " + ScriptWriter.Literal(this.ContextValue));
            writer.WriteBlock(this.Body);
        }
    }

    /// <summary>foreach server in @LIST { ... }: the body runs once in each context of the list.</summary>
    public sealed partial class ContextIterationStatement : Statement
    {
        public ContextIterationStatement(string contextType, string source, ScopedStatementBlock body)
        {
            this.ContextType = contextType;
            this.Source = source;
            this.Body = body;
        }

        public string ContextType { get; }
        public string Source { get; }
        public ScopedStatementBlock Body { get; }

        protected override void WriteStatement(ScriptWriter writer)
        {
            writer.WriteLine("foreach " + this.ContextType + " in " + this.Source);
            writer.WriteBlock(this.Body);
        }
    }

    public sealed partial class PredicateStatement : Statement
    {
        public PredicateStatement(Predicate predicate, ScopedStatementBlock body)
        {
            this.Predicate = predicate;
            this.Body = body;
        }

        public Predicate Predicate { get; }
        public ScopedStatementBlock Body { get; }

        protected override void WriteStatement(ScriptWriter writer)
        {
            writer.WriteLine("if " + this.Predicate);
            writer.WriteBlock(this.Body);
        }
    }

    public sealed partial class AnonymousBlockStatement : Statement
    {
        public AnonymousBlockStatement(ScopedStatementBlock body) => this.Body = body;
        public ScopedStatementBlock Body { get; }
        protected override void WriteStatement(ScriptWriter writer) => writer.WriteBlock(this.Body);
    }

    public sealed partial class ExecutionDirective
    {
        public bool Asynchronous { get; set; }
    }

    /// <summary>with async { ... }: the body runs beside what follows, until an await.</summary>
    public sealed partial class ExecutionDirectiveStatement : Statement
    {
        public ExecutionDirectiveStatement(ScopedStatementBlock body, ExecutionDirective directive)
        {
            this.Body = body;
            this.Directive = directive;
        }

        public ScopedStatementBlock Body { get; }
        public ExecutionDirective Directive { get; }

        protected override void WriteStatement(ScriptWriter writer)
        {
            writer.WriteLine("with" + (this.Directive.Asynchronous ? " async" : null));
            writer.WriteBlock(this.Body);
        }
    }

    /// <summary>Waits for the asynchronous blocks before it.</summary>
    public sealed partial class AwaitStatement : Statement
    {
        protected override void WriteStatement(ScriptWriter writer) => writer.WriteLine("await;");
    }

    /// <summary>A condition of an if statement; ToString gives its script text.</summary>
    public abstract partial class Predicate
    {
        /// <summary>The text of a predicate inside another: an and/or group in parentheses.</summary>
        protected static string Operand(Predicate p) => p is AndPredicate or OrPredicate ? "(" + p + ")" : p.ToString();
    }

    /// <summary>True when the expression (a value or variable) is true.</summary>
    public sealed partial class TruePredicate : Predicate
    {
        private readonly string expression;
        public TruePredicate(string expression) => this.expression = expression;
        public override string ToString() => this.expression;
    }

    public sealed partial class EqualityPredicate : Predicate
    {
        private readonly string left, right;
        public EqualityPredicate(string left, string right) => (this.left, this.right) = (left, right);
        public override string ToString() => ScriptWriter.Literal(this.left) + " == " + ScriptWriter.Literal(this.right);
    }

    public sealed partial class InequalityPredicate : Predicate
    {
        private readonly string left, right;
        public InequalityPredicate(string left, string right) => (this.left, this.right) = (left, right);
        public override string ToString() => ScriptWriter.Literal(this.left) + " != " + ScriptWriter.Literal(this.right);
    }

    public sealed partial class NotPredicate : Predicate
    {
        private readonly Predicate predicate;
        public NotPredicate(Predicate predicate) => this.predicate = predicate;
        public override string ToString() => "!(" + this.predicate + ")";
    }

    public sealed partial class AndPredicate : Predicate
    {
        private readonly List<Predicate> predicates;
        public AndPredicate(IEnumerable<Predicate> predicates) => this.predicates = predicates.ToList();
        public override string ToString() => string.Join(" && ", this.predicates.Select(Operand));
    }

    public sealed partial class OrPredicate : Predicate
    {
        private readonly List<Predicate> predicates;
        public OrPredicate(IEnumerable<Predicate> predicates) => this.predicates = predicates.ToList();
        public override string ToString() => string.Join(" || ", this.predicates.Select(Operand));
    }
}

namespace Privobex.ExecutionEngine.Variables
{
    /// <summary>A part of a processed string.</summary>
    public abstract partial class TextValue
    {
    }

    public sealed partial class LiteralTextValue : TextValue
    {
        private readonly string text;
        public LiteralTextValue(string text) => this.text = text;
        public override string ToString() => this.text;
    }

    /// <summary>A function call: $F(args) for a scalar, @F(args) for a vector, %F(args) for a map.</summary>
    public sealed partial class FunctionTextValue : TextValue
    {
        private readonly RuntimeVariableName name;
        private readonly TextValue[] arguments;

        public FunctionTextValue(RuntimeVariableName name, params TextValue[] arguments) => (this.name, this.arguments) = (name, arguments);

        public override string ToString() => (this.name.Type == RuntimeValueType.Vector ? "@" : this.name.Type == RuntimeValueType.Map ? "%" : "$") + this.name.Name
            + (this.arguments.Length > 0 ? "(" + string.Join(", ", this.arguments.Select(a => a.ToString())) + ")" : null);
    }

    public sealed partial class ProcessedString
    {
        public ProcessedString(params TextValue[] parts) => this.value = string.Concat(parts.Select(p => p.ToString()));
    }
}
