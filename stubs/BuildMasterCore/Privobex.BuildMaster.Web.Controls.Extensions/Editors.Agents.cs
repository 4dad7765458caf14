// Plain stand-in of the host's editor bases: the editor of an agent, in the two forms the plug-in's editors take (an
// agent of any kind, BuildMasterAgent; and, in ...Agents.Synchronous, an agent of the older SDK, AgentBase, whose form
// the server checks before saving). Not the real server.
using Privobex.BuildMaster.Extensibility.Agents;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class AgentEditorBase : ExtensionEditorBase
    {
        public abstract void BindToForm(BuildMasterAgent extension);
        public abstract BuildMasterAgent CreateFromForm();
    }

    /// <summary>An editor whose form the server checks before it saves the component: "Level: message", or null.</summary>
    public partial interface IValidatingEditor
    {
        string Validate(object extension);
    }
}

namespace Privobex.BuildMaster.Extensibility.Agents.Synchronous
{
    using Privobex.BuildMaster.Web.Controls.Extensions;

    public abstract partial class AgentEditorBase : ExtensionEditorBase, IValidatingEditor
    {
        public event EventHandler<ValidationEventArgs<AgentBase>> ValidateBeforeSave;

        public abstract void BindToForm(AgentBase extension);
        public abstract AgentBase CreateFromForm();

        string IValidatingEditor.Validate(object extension)
        {
            var e = new ValidationEventArgs<AgentBase>((AgentBase)extension);
            this.ValidateBeforeSave?.Invoke(this, e);
            return e.Message == null ? null : e.ValidLevel + ": " + e.Message;
        }
    }
}
