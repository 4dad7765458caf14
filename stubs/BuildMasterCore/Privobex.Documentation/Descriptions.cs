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

    /// <summary>A highlighted list of values.</summary>
    public partial class ListHilite
    {
        private readonly string[] values;
        public ListHilite(params string[] values) => this.values = values;
        public override string ToString() => string.Join(", ", this.values);
    }
}
