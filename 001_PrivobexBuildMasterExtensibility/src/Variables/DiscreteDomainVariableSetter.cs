/*
 * Dropdown setter for a variable that is restricted to a fixed list of values. It remembers the
 * default value so that reading the value returns null when the user keeps that default.
 */
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Variables
{
    /// <summary>
    /// Dropdown list setter.
    /// </summary>
    internal sealed class DiscreteDomainVariableSetter : DropDownList, IVariableSetter<DiscreteDomainVariable>
    {
        /// <summary>
        /// Null is never stored here; BindToVariable replaces a null default with an empty string.
        /// </summary>
        private string defaultValue;

        string IVariableSetter.VariableValue
        {
            get
            {
                // Exact, case-sensitive string equality; a return of null means the selection
                // still equals the default.
                if (this.defaultValue == this.SelectedValue)
                    return null;
                return this.SelectedValue;
            }
            set
            {
                this.SelectedValue = value;
            }
        }

        void IVariableSetter<DiscreteDomainVariable>.BindToVariable(DiscreteDomainVariable variable, string defaultValue)
        {
            this.defaultValue = defaultValue ?? string.Empty;

            // Each value is used as both the text and the value of its item.
            this.Items.AddRange((variable.DiscreteDomain ?? Enumerable.Empty<string>()).Select(v => new ListItem(v, v)).ToArray());

            // An empty default leaves the dropdown's own initial selection, which is the first
            // item.
            if (!string.IsNullOrEmpty(defaultValue))
            {
                var item = this.Items.OfType<ListItem>().FirstOrDefault(i => i.Value == defaultValue);
                if (item != null)
                {
                    item.Selected = true;
                }
                else
                {
                    // A default that is not among the domain values is put first and selected:
                    // with values dev and prod and default qa, the list becomes qa, dev, prod with
                    // qa selected.
                    this.Items.Insert(0, new ListItem(defaultValue, defaultValue));
                    this.SelectedIndex = 0;
                }
            }
        }
    }
}
