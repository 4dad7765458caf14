// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the editor of a credential.
// The server binds the credential (BindToForm), renders the form and, on post, writes it into a new credential of the
// same type (CreateFromForm).
using System.IO;
using System.Web;
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    /// <summary>An editor that binds to an instance and writes the form into a new instance of the same type.</summary>
    public abstract partial class InstanceEditorBase : ExtensionEditorBase
    {
        private Type instanceType;

        public abstract void BindToInstance(object instance);
        public abstract void WriteToInstance(object instance);
        protected abstract ISimpleControl CreateEditorControl();

        protected override void CreateChildControls() => this.Controls.Add((Control)this.CreateEditorControl());

        public void BindToForm(object instance)
        {
            this.EnsureChildControls();
            this.instanceType = instance.GetType();
            this.BindToInstance(instance);
        }

        /// <summary>A new instance written from the form; outside a web request (the host program) the posted form is empty.</summary>
        public object CreateFromForm()
        {
            var current = HttpContext.Current;
            HttpContext.Current ??= new HttpContext(new HttpRequest(string.Empty, "http://localhost/", string.Empty), new HttpResponse(TextWriter.Null));
            try
            {
                var instance = Activator.CreateInstance(this.instanceType);
                this.WriteToInstance(instance);
                return instance;
            }
            finally
            {
                HttpContext.Current = current;
            }
        }
    }

    public abstract partial class CredentialsEditor : InstanceEditorBase
    {
    }
}
