// Plain stand-in of the host's SDK (build importers): not the real server. The server builds an importer from a
// template's import form and calls Import in the context of the build it imports into.
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.BuildImporters
{
    /// <summary>The build an importer imports into, and the server whose agent it reads from.</summary>
    public partial interface IBuildImporterContext
    {
        int? ApplicationId { get; }
        string ReleaseNumber { get; }
        string BuildNumber { get; }
        int? DeployableId { get; }
        int? ExecutionId { get; }
        int? ServerId { get; }
    }

    /// <summary>Imports artifacts into a build; its log goes to the sink the server sets.</summary>
    public abstract partial class BuildImporterBase : ILogSink
    {
        public ILogSink Sink { get; set; }
        void ILogSink.Log(IMessage message) => this.Sink?.Log(message);

        public abstract void Import(IBuildImporterContext context);
    }

    /// <summary>The template (set up by an administrator) that the import form of an importer is built from.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed partial class BuildImporterTemplateAttribute : Attribute
    {
        public BuildImporterTemplateAttribute(Type templateType) => this.TemplateType = templateType;
        public Type TemplateType { get; }
    }

    public abstract partial class BuildImporterTemplateBase
    {
        /// <summary>The server whose agent the importer reads from.</summary>
        [Persistent]
        public int? ServerId { get; set; }

        public abstract RichDescription GetDescription();
    }

    public abstract partial class BuildImporterTemplateBase<TImporter> : BuildImporterTemplateBase where TImporter : BuildImporterBase
    {
    }
}
