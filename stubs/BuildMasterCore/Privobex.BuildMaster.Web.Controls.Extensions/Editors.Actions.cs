// Plain stand-in of the host's editor bases (Privobex.BuildMaster.Web.Controls.Extensions): the editor of a legacy action,
// the checks before it is saved, and the controls its editors use.
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.UI;
using Privobex.BuildMaster.Extensibility.Actions;

namespace Privobex.BuildMaster.Web.Controls.Extensions
{
    public abstract partial class ActionEditorBase : ExtensionEditorBase
    {
        /// <summary>Raised with the action read from the form before it is saved; a handler may set an error or a warning.</summary>
        public event EventHandler<ValidationEventArgs<ActionBase>> ValidateBeforeSave;
        /// <summary>Raised before a new action is added to a plan.</summary>
        public event EventHandler<ValidationEventArgs<ActionBase>> ValidateBeforeCreate;

        /// <summary>The application of the plan the action is in.</summary>
        public int ApplicationId { get; set; }

        public virtual string ServerLabel => "On server:";
        public virtual bool DisplaySourceDirectory => false;

        public abstract void BindToForm(ActionBase extension);
        public abstract ActionBase CreateFromForm();

        protected virtual void OnValidateBeforeCreate(ValidationEventArgs<ActionBase> e) => this.ValidateBeforeCreate?.Invoke(this, e);
    }

    public enum ValidationLevel { Info, Warning, Error, Critical }

    public sealed partial class ValidationEventArgs<TExtension> : EventArgs
    {
        public ValidationEventArgs(TExtension extension) => this.Extension = extension;
        public TExtension Extension { get; }
        /// <summary>Null when the component is valid.</summary>
        public ValidationLevel? ValidLevel { get; set; }
        public string Message { get; set; }
    }

    public enum PrincipalPickerFilter { UsersAndGroups }

    /// <summary>The name of a user or group, typed in; posted under its name.</summary>
    public partial class PrincipalPicker : Control, IPostBackDataHandler
    {
        public bool AllowMultiple { get; set; }
        public PrincipalPickerFilter PrincipalTypeFilter { get; set; }
        public bool UseIDInsteadOfClientIDForJQuerySelector { get; set; }
        /// <summary>Attributes written on the input as given; a name here is the one the selection is posted under.</summary>
        public Dictionary<string, string> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string SelectedPrincipal { get; set; }

        public bool LoadPostData(string postDataKey, NameValueCollection postCollection)
        {
            this.SelectedPrincipal = postCollection[postDataKey];
            return true;
        }

        public void RaisePostDataChangedEvent()
        {
        }

        protected override void Render(HtmlTextWriter writer)
        {
            string name = this.Attributes.TryGetValue("name", out var n) ? n : this.UniqueID;
            writer.Write($"<input type=\"text\" id=\"{(this.UseIDInsteadOfClientIDForJQuerySelector ? this.ID : this.ClientID)}\" name=\"{HttpUtility.HtmlAttributeEncode(name)}\" value=\"{HttpUtility.HtmlAttributeEncode(this.SelectedPrincipal)}\" data-principals=\"{this.PrincipalTypeFilter}\" />");
        }
    }
}
