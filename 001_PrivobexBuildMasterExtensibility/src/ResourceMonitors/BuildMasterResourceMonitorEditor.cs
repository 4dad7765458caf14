/*
 * Base editor for resource monitors that adds an empty, overridable hook for binding initial
 * values.
 */
using Privobex.Web.Editors;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors;

public abstract class BuildMasterResourceMonitorEditor : ResourceMonitorEditor
{
    public virtual void BindToInitialValues(string[] initialValues) { }
}
