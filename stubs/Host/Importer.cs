// The short host program (bmhost): build importers, run as the server's import page runs them.
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Web.UI;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.BuildImporters;
using Privobex.ExecutionEngine.Executer;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>importer TYPE [Prop=Value ...] [--post FIELD=VALUE ...]: imports into the build of --app, --release and
    /// --build through the agent of --server (server 1 without it). TYPE is a build importer, set from the pairs, or an
    /// importer template: then the template's import form is rendered (printed), the posted fields are loaded (by name or ID)
    /// and the importer the form gives is printed (its persisted properties). Prints the importer's log, then each artifact of the
    /// build with the entries of its zip file.</summary>
    private static int Importer(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: importer TYPE [Prop=Value ...] [--post FIELD=VALUE ...]");
        int post = Array.IndexOf(args, "--post");
        var pairs = Pairs(args.Skip(1).Take((post < 0 ? args.Length : post) - 1));
        var context = CreateContext(options);
        if (context.BuildId == null)
            throw new ArgumentException("An import needs a build (--app, --release, --build).");

        var type = FindComponent<object>(args[0]);
        var component = Activator.CreateInstance(type, true);
        SetProperties(component, pairs);
        if (component is not BuildImporterBase importer)
        {
            var template = (BuildImporterTemplateBase)component;
            var importerType = type.BaseType.GetGenericArguments()[0];
            var form = (Control)Activator.CreateInstance(AttributeType(importerType, "CustomEditorAttribute"), true);
            form.GetType().GetProperty("Template").SetValue(form, template);
            new Page { EnableEventValidation = false }.Controls.Add(form);
            typeof(Control).GetMethod("EnsureChildControls", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
            form.RenderControl(new HtmlTextWriter(output, string.Empty));
            output.WriteLine();
            var fields = Descendants(form).OfType<IPostBackDataHandler>().ToList();
            var posted = new NameValueCollection();
            foreach (var field in post < 0 ? new string[0] : args.Skip(post + 1).Where(a => a != "--post"))
                posted.Add(field.Split('=')[0], field.Substring(field.IndexOf('=') + 1));
            foreach (string field in posted)
                (fields.FirstOrDefault(c => ((Control)c).UniqueID == field || ((Control)c).ID == field) ?? throw new ArgumentException($"The form has no field {field}.")).LoadPostData(field, posted);
            importer = (BuildImporterBase)form.GetType().GetMethod("CreateFromForm").Invoke(form, null);
            PrintPersistentProperties(importer, output);
        }

        importer.Sink = new ExecutionLog(output);
        importer.Import(context);
        foreach (var artifact in DB.Artifacts_GetArtifactsForBuild(context.BuildId).OrderBy(a => a.Artifact_Name, StringComparer.OrdinalIgnoreCase))
        {
            using var zip = ZipFile.OpenRead(Artifact.GetArtifact(context.BuildId.Value, artifact.Artifact_Name).FullPath);
            output.WriteLine($"artifact {artifact.Artifact_Name}: {string.Join(", ", zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal))}");
        }
        SaveData(options);
        return 0;
    }
}
