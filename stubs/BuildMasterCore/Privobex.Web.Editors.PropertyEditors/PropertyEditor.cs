// Plain stand-in of the host's property editors (Privobex.Web.Editors.PropertyEditors): the editor of one property of a
// component ([CustomEditor] on the property); the server's form binds the component, renders the control and writes
// the posted value back.
using System.Reflection;
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.Web.Editors.PropertyEditors
{
    public abstract partial class PropertyEditor
    {
        private ISimplePostControl editorControl;

        protected PropertyEditor(PropertyInfo property) => this.Property = property;

        protected PropertyInfo Property { get; }
        protected ISimplePostControl EditorControl => this.editorControl ??= this.CreateEditorControl();

        protected abstract ISimplePostControl CreateEditorControl();
        protected abstract void BindToControl(object instance);
        protected abstract string GetRawValue();
        protected abstract void WriteToInstance(object instance);

        /// <summary>Binds the component's property to the control, and gives the control.</summary>
        public Control Bind(object instance)
        {
            this.BindToControl(instance);
            return (Control)this.EditorControl;
        }

        /// <summary>Writes the control's value to the component's property, and gives it as text.</summary>
        public string Read(object instance)
        {
            this.WriteToInstance(instance);
            return this.GetRawValue();
        }
    }
}

namespace Privobex.Web.Controls
{
    /// <summary>A control whose value the form posts.</summary>
    public partial interface ISimplePostControl : ISimpleControl
    {
    }

    public partial class TagTextBox : ISimplePostControl
    {
    }
}
