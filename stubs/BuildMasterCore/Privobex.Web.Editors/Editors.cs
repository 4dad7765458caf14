// Plain stand-in of the host's web library (Privobex.Web.Editors): the editors the server builds a component's form
// from. The server binds the component (BindToForm), renders the form and, on post, writes it into a new component of
// the same type (CreateFromForm).
using System.IO;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Web.Controls;

namespace Privobex.Web.Editors
{
    /// <summary>The editor of a promotion requirement: a control that binds to and writes into the instance.</summary>
    public abstract partial class PromotionRequirementEditor : CompositeControl
    {
        private Type instanceType;

        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;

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

    /// <summary>The editor of a resource monitor.</summary>
    public abstract partial class ResourceMonitorEditor : CompositeControl
    {
    }
}
