// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the editor of an event
// listener; its options beside the ones the server's page shows go into AdditionalOptionControls.
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class EventListenerEditorBase : ExtensionEditorBase
    {
        private PlaceHolder additionalOptions;

        public abstract void BindToForm(EventListenerBase extension);
        public abstract EventListenerBase CreateFromForm();

        /// <summary>The pipeline whose settings the listener is edited in; null outside one.</summary>
        public int? PipelineId { get; set; }

        public ControlCollection AdditionalOptionControls
        {
            get
            {
                if (this.additionalOptions == null)
                    this.Controls.Add(this.additionalOptions = new PlaceHolder());
                return this.additionalOptions.Controls;
            }
        }
    }
}
