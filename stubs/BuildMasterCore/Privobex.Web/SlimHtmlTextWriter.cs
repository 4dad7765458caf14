// Plain stand-in of the host's web library (Privobex.Web): writes HTML elements; attributes follow their start tag,
// and an element is closed by WriteEndTag (the last one opened).
using System.IO;
using System.Web;

namespace Privobex.Web
{
    public sealed partial class SlimHtmlTextWriter : IDisposable
    {
        private readonly TextWriter writer;
        private readonly Stack<string> open = new();
        private bool inStartTag;

        public SlimHtmlTextWriter(TextWriter writer, int topMargin = 0) => this.writer = writer;

        public void WriteStartTag(string tag)
        {
            this.CloseStartTag();
            this.writer.Write("<" + tag);
            this.open.Push(tag);
            this.inStartTag = true;
        }

        public void WriteAttribute(string name, string value) => this.writer.Write($" {name}=\"{HttpUtility.HtmlAttributeEncode(value)}\"");

        public void WriteEncodedText(string text)
        {
            this.CloseStartTag();
            this.writer.Write(HttpUtility.HtmlEncode(text));
        }

        public void Write(string html)
        {
            this.CloseStartTag();
            this.writer.Write(html);
        }

        public void WriteEndTag()
        {
            this.CloseStartTag();
            this.writer.Write("</" + this.open.Pop() + ">");
        }

        public void Write(object value) => this.Write(Convert.ToString(value));
        public void Flush() => this.writer.Flush();
        public void Dispose() => this.writer.Flush();

        private void CloseStartTag()
        {
            if (this.inStartTag)
                this.writer.Write(">");
            this.inStartTag = false;
        }
    }
}
