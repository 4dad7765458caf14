// Plain stand-in of the host's documentation attributes (Privobex.Documentation): not the real server.
namespace Privobex.Documentation
{
    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class TagAttribute : Attribute
    {
        public TagAttribute(string tag) => this.Tag = tag;
        public string Tag { get; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class NoteAttribute : Attribute
    {
        public NoteAttribute(string text) => this.Text = text;
        public string Text { get; }
    }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = true)]
    public sealed partial class ExampleAttribute : Attribute
    {
        public ExampleAttribute(string text) => this.Text = text;
        public string Text { get; }
    }
}
