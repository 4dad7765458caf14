/*
 * Dropdown setter that lists active servers, and optionally server groups, for a server variable.
 * A required-field validator is attached as a child control. BindToVariable must run after the
 * validator exists, which its EnsureChildControls call guarantees. OnPreRender points the
 * validator at this list, and Render writes the validator after the select element.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    internal sealed class ServerVariableSetter : DropDownList, IVariableSetter<ServerVariable>, IVariableSetter
    {
        /// <summary>
        /// Created in CreateChildControls; its ControlToValidate is set only at prerender, once
        /// this control has an ID.
        /// </summary>
        private RequiredFieldValidator rfv;

        public string VariableValue
        {
            get { return this.SelectedValue; }
            set { this.SelectedValue = value; }
        }

        public void BindToVariable(ServerVariable variable, string defaultValue)
        {
            // Creates rfv before it is used below.
            this.EnsureChildControls();

            // A blank first entry, so that no server is selected until the user picks one.
            this.Items.Add(string.Empty);

            // Filters are applied in order: active servers only, then the environment filter (an
            // empty filter lets every entry through), then the server-group option; finally there
            // is one entry per server id.
            var environmentsAndServers = Data.DB.Environments_GetEnvironmentsAndServers(Data.Domains.YN.No, Data.Domains.YN.No)
                .EnvironmentServers_Extended
                .Where(es => es.Server_Active_Indicator == Data.Domains.YN.Yes)
                .Where(es => variable.EnvironmentsFilter == null || !variable.EnvironmentsFilter.Any() || variable.EnvironmentsFilter.Contains(es.Environment_Name, StringComparer.OrdinalIgnoreCase))
                .Where(es => variable.IncludeServerGroups || es.ServerType_Code == Data.Domains.ServerTypeCodes.Server)
                .Distinct(es => es.Server_Id);

            // ListItem(name) uses the server name as both the text and the value, so the
            // variable's value is the name.
            this.Items.AddRange(environmentsAndServers.Select(s => new ListItem(s.Server_Name)).ToArray());

            // A default is selected only if it matches an item's value; otherwise the blank entry
            // stays selected.
            if (this.Items.FindByValue(defaultValue) != null)
                this.SelectedValue = defaultValue;
            if (string.IsNullOrEmpty(defaultValue))
            {
                // With an empty InitialValue, leaving the blank entry selected fails validation.
                this.rfv.InitialValue = string.Empty;
            }
        }

        protected override void CreateChildControls()
        {
            this.rfv = new RequiredFieldValidator
            {
                Text = "*",
                Display = ValidatorDisplay.Dynamic
            };

            this.Controls.Add(this.rfv);
        }
        protected override void OnPreRender(System.EventArgs e)
        {
            // EnsureID is called because the validator needs this control's ID to find the field
            // it checks.
            this.EnsureID();
            this.rfv.ControlToValidate = this.ID;
            base.OnPreRender(e);
        }
        protected override System.Web.UI.ControlCollection CreateControlCollection()
        {
            // DropDownList normally returns a collection that refuses children; a normal
            // collection is needed here so the validator can be added.
            return new ControlCollection(this);
        }
        protected override void Render(HtmlTextWriter writer)
        {
            base.Render(writer);
            // The base render writes only the select element, so the child validator is rendered
            // here, after it.
            foreach (Control c in this.Controls)
                c.RenderControl(writer);
        }
    }
}
