// Plain stand-in of the host's documentation library (Privobex.Documentation): descriptions of configured components.
namespace Privobex.Documentation
{
    /// <summary>A text made of plain strings and highlighted parts.</summary>
    public partial class RichDescription
    {
        private readonly List<object> content = new();
        public RichDescription(params object[] content) => this.AppendContent(content);
        public void AppendContent(params object[] content) => this.content.AddRange(content);
        /// <summary>The parts in a row; a part that is itself a list of parts is written as one.</summary>
        public override string ToString() => string.Concat(this.content.Select(c => c is object[] parts ? new RichDescription(parts) : c));
    }

    /// <summary>A short description and an optional longer one.</summary>
    public sealed partial class ExtendedRichDescription
    {
        public ExtendedRichDescription(RichDescription shortDescription, RichDescription longDescription = null)
        {
            this.ShortDescription = shortDescription;
            this.LongDescription = longDescription;
        }

        public RichDescription ShortDescription { get; }
        public RichDescription LongDescription { get; }
    }

    /// <summary>A highlighted value in a description.</summary>
    public partial class Hilite
    {
        private readonly string text;
        public Hilite(string text) => this.text = text;
        public override string ToString() => this.text;
    }

    public sealed partial class ApplicationHilite : Hilite
    {
        public ApplicationHilite(string applicationName) : base(applicationName) { }
    }
}
