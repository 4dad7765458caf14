// Plain stand-in of the host's web library (Privobex.Web.Editors): the editor of a resource monitor binds to and
// writes into the monitor.
using Privobex.Extensibility.ResourceMonitors;

namespace Privobex.Web.Editors
{
    public abstract partial class ResourceMonitorEditor
    {
        public abstract void BindToForm(ResourceMonitor monitor);
        public abstract ResourceMonitor CreateFromForm();
    }
}
