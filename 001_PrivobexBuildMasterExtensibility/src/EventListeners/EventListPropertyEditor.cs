/*
 * Lets a string-list property be edited as tags, offering the code of every BuildMaster event as a
 * choice. The control is created first and then filled from the instance's current value. The
 * selected tags are written back as a string array or joined into a comma-separated raw value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Events;
using Privobex.Web.Controls;
using Privobex.Web.Editors.PropertyEditors;

namespace Privobex.BuildMaster.Extensibility.EventListeners;

internal sealed class EventListPropertyEditor : PropertyEditor
{
    public EventListPropertyEditor(PropertyInfo property)
        : base(property)
    {
    }

    protected override ISimplePostControl CreateEditorControl()
    {
        return new TagTextBox(BuildMasterEvent.GetBuildMasterEvents().Select(e => e.EventCode));
    }

    private TagTextBox EditorControl => (TagTextBox)base.EditorControl;

    protected override void BindToControl(object instance)
    {
        this.EditorControl.SelectedTags.Clear();
        // A null value, or one that is not a sequence of strings, leaves the control empty instead
        // of failing.
        this.EditorControl.SelectedTags.AddRange(this.Property.GetValue(instance) as IEnumerable<string> ?? Enumerable.Empty<string>());
    }
    protected override string GetRawValue()
    {
        // For example, two selected codes give "A,B".
        return string.Join(",", this.EditorControl.SelectedTags);
    }
    protected override void WriteToInstance(object instance)
    {
        this.Property.SetValue(instance, this.EditorControl.SelectedTags.ToArray());
    }
}
