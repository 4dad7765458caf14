// Plain stand-in of the host's documentation types (Privobex.Documentation): a highlighted part of a description.
namespace Privobex.Documentation
{
    public partial class Hilite
    {
        private readonly string text;
        public Hilite(string text) => this.text = text;
        public override string ToString() => this.text;
    }
}
