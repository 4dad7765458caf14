// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): what the database and
// configuration action editors read of the plan (deployable, environment), their directory fields' labels, and the
// scripts they include in the page.
using Privobex.Web.ClientResources;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class ActionEditorBase
    {
        /// <summary>The deployable of the plan's action group (0 for none).</summary>
        public int DeployableId { get; set; }
        /// <summary>The environment of the plan (0 for none).</summary>
        public int EnvironmentId { get; set; }

        public virtual string SourceDirectoryLabel => "Source directory:";
        public virtual string TargetDirectoryLabel => "Target directory:";
        public virtual bool DisplayTargetDirectory => false;

        protected void IncludeClientResourceInPage(JavascriptResource resource) => this.Page?.ClientScript.RegisterClientScriptInclude(resource.Url, resource.Url);
    }
}
