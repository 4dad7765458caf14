// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the server creates a
// component's editor, binds the component to it (BindToForm), renders it, and reads the component back (CreateFromForm).
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Variables;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    /// <summary>Base of every component editor: a composite control rendered as a div.</summary>
    public abstract partial class ExtensionEditorBase : CompositeControl
    {
        protected override HtmlTextWriterTag TagKey => HtmlTextWriterTag.Div;
    }

    public abstract partial class VariableEditorBase : ExtensionEditorBase
    {
        public abstract void BindToForm(VariableBase extension);
        public abstract VariableBase CreateFromForm();
    }

    /// <summary>The control that sets a variable's value; null means the default is kept.</summary>
    public partial interface IVariableSetter
    {
        string VariableValue { get; set; }
    }

    public partial interface IVariableSetter<TVariable> : IVariableSetter where TVariable : VariableBase
    {
        void BindToVariable(TVariable variable, string defaultValue);
    }

    /// <summary>A setter that also takes the context the value is set in.</summary>
    public partial interface IVariableSetter2<TVariable> : IVariableSetter where TVariable : VariableBase
    {
        void BindToVariable(IGenericBuildMasterContext context, TVariable variable, string defaultValue);
    }
}
