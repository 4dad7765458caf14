// Plain stand-in of the host's editor bases (build importers): not the real server. The admin page binds a template to
// its editor, with a server picker above the form; the import page builds the importer's form from a template.
using Privobex.BuildMaster.Extensibility.BuildImporters;
using Privobex.BuildMaster.Web.Controls;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls.Extensions.BuildImporters
{
    public abstract partial class BuildImporterTemplateEditorBase : ExtensionEditorBase
    {
        private ServerPicker serverPicker;

        public virtual bool DisplayExtensionConfigurerPicker => true;
        public virtual bool DisplayServerPicker => false;

        /// <summary>The server picker of the page (first on the form), when the editor displays one.</summary>
        public ServerPicker ServerPicker
        {
            get
            {
                if (this.serverPicker == null && this.DisplayServerPicker)
                    this.Controls.AddAt(0, new SlimFormField("Server:", this.serverPicker = new ServerPicker { ID = "ServerPicker" }));
                return this.serverPicker;
            }
        }

        public abstract void BindToForm(BuildImporterTemplateBase extension);
        public abstract BuildImporterTemplateBase CreateFromForm();
    }

    /// <summary>The import form of an importer, built from the template the server sets before it is created.</summary>
    public abstract partial class BuildImporterEditorBase<TTemplate> : ExtensionEditorBase where TTemplate : BuildImporterTemplateBase
    {
        public TTemplate Template { get; set; }

        public abstract BuildImporterBase CreateFromForm();
    }
}
