// Plain stand-in of the host's web library (Privobex.Web.ClientResources): a script file a control asks the page to include.
namespace Privobex.Web.ClientResources
{
    public sealed partial class JavascriptResource
    {
        public JavascriptResource(string url) => this.Url = url;
        public string Url { get; }
    }
}
