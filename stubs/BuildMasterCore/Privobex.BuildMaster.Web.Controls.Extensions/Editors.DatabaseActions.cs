// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): what the database and
// configuration action editors read of the plan (deployable, environment).

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class ActionEditorBase
    {
        /// <summary>The deployable of the plan's action group (0 for none).</summary>
        public int DeployableId { get; set; }
        /// <summary>The environment of the plan (0 for none).</summary>
        public int EnvironmentId { get; set; }
    }
}
