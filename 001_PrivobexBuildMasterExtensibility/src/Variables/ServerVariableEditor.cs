/*
 * Form for configuring a server variable. It has a checkbox for including server groups and a tag
 * box of environment names that is filled from the database. BindToForm and CreateFromForm copy
 * the variable's two options to and from those controls, and both call EnsureChildControls first.
 */
using System.Collections.Generic;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    internal sealed class ServerVariableEditor : VariableEditorBase
    {
        private CheckBox chkIncludeServerGroups;
        private TagTextBox txtEnvironmentsFilter;

        protected override void CreateChildControls()
        {
            // New variables start with server groups included.
            this.chkIncludeServerGroups = new CheckBox() { Text = "Include server groups", Checked = true };
            // The ID and the name attribute are given the same value, so the control has a fixed
            // name in the posted form.
            this.txtEnvironmentsFilter = new TagTextBox { DefaultText = "All environments", ID = "txtEnvironmentsFilter", Attributes = { { "name", "txtEnvironmentsFilter" } } };
            // The environment list is loaded from the database only at run time, so a designer
            // session does not query it.
            if (!this.DesignMode)
                this.txtEnvironmentsFilter.Tags = Data.DB.Environments_GetEnvironments().Select(e => e.Environment_Name);

            this.Controls.Add(
                new SlimFormField("Options:", this.chkIncludeServerGroups),
                new SlimFormField("Environments filter:", this.txtEnvironmentsFilter)
            );
        }

        public override void BindToForm(VariableBase extension)
        {
            this.EnsureChildControls();
            var variable = (ServerVariable)extension;
            this.chkIncludeServerGroups.Checked = variable.IncludeServerGroups;
            // Adds to the existing selection; a null filter adds nothing.
            this.txtEnvironmentsFilter.SelectedTags.AddRange(variable.EnvironmentsFilter ?? new string[0]);
        }
        public override VariableBase CreateFromForm()
        {
            this.EnsureChildControls();
            // An empty selection is saved as an empty array, which the setter treats as all
            // environments.
            return new ServerVariable { IncludeServerGroups = this.chkIncludeServerGroups.Checked, EnvironmentsFilter = this.txtEnvironmentsFilter.SelectedTags.ToArray() };
        }
    }
}
