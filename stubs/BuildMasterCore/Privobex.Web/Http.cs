// Plain stand-in of the host's web library (Privobex.Web): the request handed to a webhook, and an HTTP error answer.
using System.Collections.Specialized;
using System.IO;

namespace Privobex.Web
{
    public sealed partial class AhHttpContext
    {
        public AhHttpContext(AhHttpRequest request) => this.Request = request;
        public AhHttpRequest Request { get; }
    }

    public sealed partial class AhHttpRequest
    {
        public string HttpMethod { get; set; }
        public NameValueCollection Headers { get; } = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        public Stream InputStream { get; set; }
    }

    /// <summary>An answer with an HTTP status other than 200.</summary>
    public partial class HttpException : Exception
    {
        public HttpException(int statusCode, string message) : base(message) => this.StatusCode = statusCode;
        public int StatusCode { get; }
    }
}
