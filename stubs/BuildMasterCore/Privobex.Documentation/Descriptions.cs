// Plain stand-in of the host's documentation types (Privobex.Documentation): descriptions as plain text.
namespace Privobex.Documentation
{
    /// <summary>Text shown in an empty input.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed partial class PlaceholderTextAttribute : Attribute
    {
        public PlaceholderTextAttribute(string text) => this.Text = text;
        public string Text { get; }
    }

    /// <summary>A description made of texts and highlighted parts.</summary>
    public partial class RichDescription
    {
        private readonly List<object> contents = new();
        public RichDescription(params object[] contents) => this.AppendContent(contents);
        public void AppendContent(params object[] contents) => this.contents.AddRange(contents);
        /// <summary>The parts in a row; a part that is itself a list of parts is written as one.</summary>
        public override string ToString() => string.Concat(this.contents.Select(c => c is object[] parts ? new RichDescription(parts) : c));
    }

    /// <summary>A highlighted list of values.</summary>
    public partial class ListHilite
    {
        private readonly string[] values;
        public ListHilite(params string[] values) => this.values = values;
        public override string ToString() => string.Join(", ", this.values);
    }
}
