/*
 * Edits the two list settings of a CIProjectMonitor as multi-line text boxes, one entry per line.
 * CreateChildControls must have built the boxes before BindToForm fills them from an existing
 * monitor or CreateFromForm reads them into a new one, since both use the fields it sets.
 */
using System;
using System.Web.UI.WebControls;
using Privobex.Extensibility.ResourceMonitors;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.ResourceMonitors;

/// <summary>
/// Form of the CI project monitor: the accepted build statuses and the variable filters, one per line.
/// </summary>
internal sealed class CIProjectMonitorEditor : BuildMasterResourceMonitorEditor
{
    private ValidatingTextBox txtStatusNames;
    private ValidatingTextBox txtVariableFilters;

    protected override void CreateChildControls()
    {
        this.txtStatusNames = new ValidatingTextBox { TextMode = TextBoxMode.MultiLine, Rows = 3, DefaultText = "any status" };
        this.txtVariableFilters = new ValidatingTextBox { TextMode = TextBoxMode.MultiLine, Rows = 3, DefaultText = "no filters" };
        this.Controls.Add(
            new SlimFormField("Build statuses:", this.txtStatusNames),
            new SlimFormField("Build variables:", this.txtVariableFilters) { HelpText = "Name=Value per line; a value ending in * matches by prefix, a name alone only requires the variable." }
        );
    }

    public override void BindToForm(ResourceMonitor monitor)
    {
        var ext = (CIProjectMonitor)monitor;
        // A null list shows as an empty box. Joining with newlines is the inverse of the split in
        // CreateFromForm.
        this.txtStatusNames.Text = string.Join(Environment.NewLine, ext.StatusNames ?? new string[0]);
        this.txtVariableFilters.Text = string.Join(Environment.NewLine, ext.VariableFilters ?? new string[0]);
    }

    public override ResourceMonitor CreateFromForm()
    {
        // Splitting on CR and LF with empty entries removed turns "Success\r\n\r\nWarning" into
        // two entries, so blank lines vanish. Spaces within a line are kept. An empty box gives an
        // empty array, not null.
        return new CIProjectMonitor
        {
            StatusNames = this.txtStatusNames.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries),
            VariableFilters = this.txtVariableFilters.Text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
        };
    }
}
