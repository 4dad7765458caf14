// Plain stand-in of the host's web library (Privobex.Web.Handlers): URLs under which the server's pages call a method of a
// control from script. The stand-in serves no web requests: it hands out the URL, naming the method.
using System.Web;

namespace Privobex.Web.Handlers
{
    /// <summary>Marks a method that script calls through a URL of DynamicHttpHandling.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed partial class AjaxMethodAttribute : Attribute
    {
    }

    public static partial class DynamicHttpHandling
    {
        /// <summary>The URL that answers with the method's result as JSON.</summary>
        public static string GetJavascriptDataUrl(Delegate method) => Url("data", method);
        /// <summary>The URL that hands the request to the method.</summary>
        public static string GetProcessRequestDelegateUrl(Action<HttpContext> method) => Url("process", method);

        private static string Url(string kind, Delegate method) => $"/0x44/{kind}/{HttpUtility.UrlEncode(method.Method.DeclaringType.FullName)}/{method.Method.Name}";
    }
}
