// Plain stand-in of the host's console library (Privobex.ConsoleUtilities): a console program of named actions, each with
// its arguments: PROGRAM ACTION [--name=value ...]. Not the real server.
namespace Privobex.ConsoleUtilities
{
    public abstract partial class ConsoleApplicationBase
    {
        private readonly Dictionary<string, ConsoleArgument> arguments = new(StringComparer.OrdinalIgnoreCase);

        protected abstract ConsoleAction[] GetActions();
        protected abstract void WriteHeader();
        /// <summary>The arguments that every action takes.</summary>
        protected abstract ConsoleArgument[] GetArguments();

        protected ConsoleArgument Args(string name) => this.arguments[name];

        /// <summary>Runs the action the first argument names; its exit code, or -1 for a wrong command line (usage is printed).</summary>
        public int Run(string[] args)
        {
            this.WriteHeader();
            var action = this.GetActions().FirstOrDefault(a => string.Equals(a.Name, args.FirstOrDefault(), StringComparison.OrdinalIgnoreCase));
            if (action == null)
                return this.Usage("Unknown action: " + args.FirstOrDefault());

            foreach (var argument in this.GetArguments().Concat(action.Arguments))
                this.arguments[argument.Name] = argument;
            foreach (var arg in args.Skip(1))
            {
                var pair = arg.TrimStart('-', '/').Split(new[] { '=' }, 2);
                if (!this.arguments.TryGetValue(pair[0], out var argument) || pair.Length < 2)
                    return this.Usage("Unknown argument: " + arg);
                argument.Value = pair[1];
            }

            var missing = this.arguments.Values.FirstOrDefault(a => a.Required && string.IsNullOrEmpty(a.Value));
            return missing != null ? this.Usage("Missing argument: " + missing.Name) : action.Run();
        }

        private int Usage(string error)
        {
            Console.Error.WriteLine(error);
            foreach (var action in this.GetActions())
            {
                Console.Error.WriteLine("  {0}: {1}", action.Name, action.Description);
                foreach (var argument in this.GetArguments().Concat(action.Arguments))
                    Console.Error.WriteLine("    --{0}=...  {1}{2}", argument.Name, argument.Description, argument.Required ? " (required)" : string.Empty);
            }
            return -1;
        }
    }

    public sealed partial class ConsoleAction
    {
        public ConsoleAction(string name, string description, Func<int> run, ConsoleArgument[] arguments)
        {
            this.Name = name;
            this.Description = description;
            this.Run = run;
            this.Arguments = arguments;
        }
        public string Name { get; }
        public string Description { get; }
        public Func<int> Run { get; }
        public ConsoleArgument[] Arguments { get; }
    }

    public sealed partial class ConsoleArgument
    {
        public ConsoleArgument(string name, string description, string defaultValue, bool required)
        {
            this.Name = name;
            this.Description = description;
            this.Value = defaultValue;
            this.Required = required;
        }
        public string Name { get; }
        public string Description { get; }
        /// <summary>The value given on the command line, else the default.</summary>
        public string Value { get; set; }
        public bool Required { get; }
    }
}
