// The short host program (bmhost): the editor of one property of a component, and the browser request the server's
// pages read posted fields from.
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.UI;
using Privobex.Web.Editors.PropertyEditors;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>edit TYPE [Prop=Value ...] --property NAME [--post FIELD=VALUE ...] [--html FILE]: the property's editor
    /// (its [CustomEditor]) bound to the component and rendered; prints the value it writes back from the posted fields.</summary>
    private static int EditProperty(HostOptions options, object component, string name, NameValueCollection posted, string html, TextWriter output)
    {
        var property = component.GetType().GetProperty(name) ?? throw new ArgumentException($"{component.GetType().Name} has no property {name}.");
        var editorType = AttributeType(property, "CustomEditorAttribute") ?? throw new ArgumentException($"{name} has no editor.");
        var editor = (PropertyEditor)Activator.CreateInstance(editorType, property);
        var control = editor.Bind(component);
        new Page { EnableEventValidation = false }.Controls.Add(control);
        var text = new StringWriter();
        control.RenderControl(new HtmlTextWriter(text, string.Empty));
        if (html != null)
            File.WriteAllText(html, text.ToString());
        else
            output.WriteLine(text);

        foreach (string field in posted)
        {
            var handler = Descendants(control).OfType<IPostBackDataHandler>().FirstOrDefault(c => ((Control)c).UniqueID == field || ((Control)c).ID == field)
                ?? throw new ArgumentException($"The form has no field {field}.");
            handler.LoadPostData(field, posted);
        }

        output.WriteLine(name + "=" + editor.Read(component));
        SaveData(options);
        return 0;
    }

    /// <summary>The request of the page: a POST of the fields (editors that read HttpContext.Current.Request.Form); null
    /// for none (a Page can only be made without one).</summary>
    private static void SetRequest(NameValueCollection posted)
    {
        HttpContext.Current = null;
        if (posted == null)
            return;
        var request = new HttpRequest(string.Empty, "http://localhost/", string.Empty);
        // The form of a request made here is read-only and empty; it is given the posted fields.
        typeof(NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(request.Form, false);
        request.Form.Add(posted);
        HttpContext.Current = new HttpContext(request, new HttpResponse(TextWriter.Null));
    }
}
