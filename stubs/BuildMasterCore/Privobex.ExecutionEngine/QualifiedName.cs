// Plain stand-in of the host's execution engine (Privobex.ExecutionEngine): a script name with an optional namespace.
namespace Privobex.ExecutionEngine
{
    public sealed partial class QualifiedName
    {
        public QualifiedName(string name, string ns = null)
        {
            this.Name = name;
            this.Namespace = ns;
        }

        public string Name { get; }
        public string Namespace { get; }

        /// <summary>Namespace::Name, or Name alone.</summary>
        public override string ToString() => string.IsNullOrEmpty(this.Namespace) ? this.Name : this.Namespace + "::" + this.Name;
    }
}
