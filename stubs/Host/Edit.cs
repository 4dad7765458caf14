// The short host program (bmhost): a component's editor (or a variable's value setter), bound, rendered and read back
// as the server's pages do.
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Web.UI;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>edit TYPE [Prop=Value ...] [--setter [--default VALUE] | --property NAME] [--post FIELD=VALUE ...] [--html FILE]: creates
    /// the component from the pairs and its editor (its [CustomEditor]; with --setter the [CustomSetter] of a variable
    /// type, bound to the variable and the default value), binds it, renders the form (printed, or written to FILE),
    /// loads the posted fields (by name or ID), prints what the editor's own check of the form finds ("Level: message":
    /// agent editors), and prints what the form reads back: the component's persisted properties, or the setter's
    /// VariableValue; with --property, the editor of that property (EditProperty).</summary>
    private static int Edit(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: edit TYPE [Prop=Value ...] [--setter [--default VALUE] | --property NAME] [--post FIELD=VALUE ...] [--html FILE]");
        bool setter = false;
        string defaultValue = null, html = null, property = null;
        var posted = new NameValueCollection();
        var pairs = new List<string>();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--setter") setter = true;
            else if (args[i] == "--default") defaultValue = args[++i];
            else if (args[i] == "--html") html = args[++i];
            else if (args[i] == "--property") property = args[++i];
            else if (args[i] != "--post") pairs.Add(args[i]);
            else
            {
                var field = args[++i].Split(new[] { '=' }, 2);
                posted.Add(field[0], field.Length > 1 ? field[1] : string.Empty);
            }
        }

        var context = CreateContext(options);
        var type = FindComponent<object>(args[0]);
        var component = Activator.CreateInstance(type);
        SetProperties(component, Pairs(pairs));
        SetRequest(null);
        if (property != null)
            return EditProperty(options, component, property, posted, html, output);

        // A group predicate has no [CustomEditor]: its editor is the class named after it.
        var controlType = AttributeType(type, setter ? "CustomSetterAttribute" : "CustomEditorAttribute")
            ?? (!setter && typeof(BuildMaster.Extensibility.Predicates.GroupPredicateBase).IsAssignableFrom(type) ? type.Assembly.GetType(type.FullName + "Editor") : null)
            ?? throw new ArgumentException($"{type.Name} has no {(setter ? "setter" : "editor")}.");
        var control = (Control)Activator.CreateInstance(controlType, true);
        new Page { EnableEventValidation = false }.Controls.Add(control);
        // An action's editor is opened in a plan of the application, deployable and environment in context.
        if (control is ActionEditorBase actionEditor)
            (actionEditor.ApplicationId, actionEditor.DeployableId, actionEditor.EnvironmentId) = (context.ApplicationId ?? 0, context.DeployableId ?? 0, context.EnvironmentId ?? 0);
        typeof(Control).GetMethod("EnsureChildControls", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, null);
        if (!setter)
            controlType.GetMethods().First(m => m.Name == "BindToForm" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsAssignableFrom(type)).Invoke(control, new[] { component });
        else if (typeof(IVariableSetter2<>).MakeGenericType(type).IsInstanceOfType(control))
            typeof(IVariableSetter2<>).MakeGenericType(type).GetMethod("BindToVariable").Invoke(control, new object[] { context, component, defaultValue });
        else
            typeof(IVariableSetter<>).MakeGenericType(type).GetMethod("BindToVariable").Invoke(control, new object[] { component, defaultValue });

        // The editor's own PreRender (that of its children would need a browser request: validators ask for it).
        typeof(Control).GetMethod("OnPreRender", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, new object[] { EventArgs.Empty });
        var text = new StringWriter();
        control.RenderControl(new HtmlTextWriter(text, string.Empty));
        if (html != null)
            File.WriteAllText(html, text.ToString());
        else
            output.WriteLine(text);

        SetRequest(posted);
        foreach (string field in posted)
        {
            var handler = Descendants(control).OfType<IPostBackDataHandler>().FirstOrDefault(c => ((Control)c).UniqueID == field || ((Control)c).ID == field)
                ?? throw new ArgumentException($"The form has no field {field}.");
            handler.LoadPostData(field, posted);
        }

        if (setter)
            output.WriteLine("VariableValue=" + (((IVariableSetter)control).VariableValue ?? "(null)"));
        else
        {
            // Editors may read the posted form from the page's request while the form is read.
            try
            {
                var created = controlType.GetMethod("CreateFromForm", Type.EmptyTypes).Invoke(control, null);
                // The editor's own check of the form, which the server runs before it saves.
                if ((control as IValidatingEditor)?.Validate(created) is { } problem)
                    output.WriteLine(problem);
                PrintPersistentProperties(created, output);
            }
            finally
            {
                SetRequest(null);
            }
        }
        SaveData(options);
        return 0;
    }

    /// <summary>The Type argument of the component's attribute of that name (the editor or setter class).</summary>
    private static Type AttributeType(MemberInfo type, string attributeName) => type.GetCustomAttributes(true)
        .Where(a => a.GetType().Name == attributeName)
        .Select(a => (Type)a.GetType().GetProperties().First(p => p.PropertyType == typeof(Type)).GetValue(a))
        .FirstOrDefault();

    private static IEnumerable<Control> Descendants(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c))).Prepend(control);
}
