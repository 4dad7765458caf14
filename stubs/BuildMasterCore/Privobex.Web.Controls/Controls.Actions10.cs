// Plain stand-in of the host's web controls (Privobex.Web.Controls): a boxed message written into a document.
using System.IO;
using System.Web.UI;
using Privobex.Web;

namespace Privobex.Web.Controls
{
    public partial class InfoBlock
    {
        /// <summary>Whether the box is filled with its type's colour (else only outlined).</summary>
        public bool Solid { get; set; }

        /// <summary>Writes the box into a document.</summary>
        public void WriteHtml(SlimHtmlTextWriter writer)
        {
            var text = new StringWriter();
            this.Render(new HtmlTextWriter(text));
            writer.Write(this.Solid ? text.ToString().Replace("class=\"info-block ", "class=\"info-block solid ") : text.ToString());
        }
    }
}

namespace Privobex
{
    public static partial class PrivobexLib
    {
        public static partial class Util
        {
            public static partial class JavaScript
            {
                /// <summary>Writes the value as JSON.</summary>
                public static void WriteJson(TextWriter writer, object value) => writer.Write(Newtonsoft.Json.JsonConvert.SerializeObject(value));
            }
        }
    }
}
