// The short host program (bmhost): recipes, read back from their editor and run as the server's recipe page runs them.
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Web.UI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Recipes;
using Privobex.BuildMaster.Web.Controls.Extensions;

// Only the tests call a recipe's run behind its editor's check (bmhost itself always runs the check first).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BuildMasterExtensions.Tests")]

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>recipe TYPE [Prop=Value ...] [--post FIELD=VALUE ...] [--html FILE]: reads the recipe back from its editor
    /// (<see cref="ReadRecipe"/>) and runs the editor's check; when it passes, runs the recipe (<see cref="RunRecipe"/>).</summary>
    private static int Recipe(HostOptions options, string[] args, TextWriter output)
    {
        var (editor, recipe) = ReadRecipe(options, args);
        var check = editor.Validate(recipe);
        if (check.ValidLevel == ValidationLevel.Error)
        {
            output.WriteLine("Error: " + check.Message);
            return 1;
        }
        return RunRecipe(options, recipe, output);
    }

    /// <summary>Builds the recipe's editor (and its wizard steps) in the context of the options, loads the posted fields (by
    /// name or ID) before and after the form's Load, leaves each wizard step in turn, writes the form to FILE, reads the
    /// recipe back and sets the pairs on it.</summary>
    internal static (RecipeEditorBase Editor, RecipeBase Recipe) ReadRecipe(HostOptions options, string[] args)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: recipe TYPE [Prop=Value ...] [--post FIELD=VALUE ...] [--html FILE]");
        string html = null;
        var posted = new NameValueCollection();
        var pairs = new List<string>();
        for (int i = 1; i < args.Length; i++)
        {
            if (args[i] == "--html") html = args[++i];
            else if (args[i] != "--post") pairs.Add(args[i]);
            else
            {
                var field = args[++i].Split(new[] { '=' }, 2);
                posted.Add(field[0], field.Length > 1 ? field[1] : string.Empty);
            }
        }

        CreateContext(options);
        var type = FindComponent<RecipeBase>(args[0]);
        var editor = (RecipeEditorBase)Activator.CreateInstance(AttributeType(type, "CustomEditorAttribute") ?? throw new ArgumentException(type.Name + " has no editor."), true);
        var page = new Page { EnableEventValidation = false };
        page.Controls.Add(editor);
        if (editor.DisplayAsWizard && editor.GetWizardStepsControl() is { } steps)
            page.Controls.Add(steps);
        var ensure = typeof(Control).GetMethod("EnsureChildControls", BindingFlags.Instance | BindingFlags.NonPublic);
        void Ensure(Control control)
        {
            ensure.Invoke(control, null);
            foreach (Control child in control.Controls)
                Ensure(child);
        }
        Ensure(page);
        Post(page, posted, false);
        typeof(Control).GetMethod("OnLoad", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(editor, new object[] { EventArgs.Empty });
        Post(page, posted, true);
        if (editor.DisplayAsWizard && editor.GetWizardStepsControl() is { } wizard)
            foreach (var step in wizard.WizardStepOrder)
                editor.OnWizardStepChange(step);
        if (html != null)
        {
            var text = new StringWriter();
            foreach (Control control in page.Controls)
                control.RenderControl(new HtmlTextWriter(text, string.Empty));
            File.WriteAllText(html, text.ToString());
        }

        var recipe = editor.CreateFromForm();
        SetProperties(recipe, Pairs(pairs));
        return (editor, recipe);
    }

    /// <summary>Runs the recipe as the server does once its editor's check has passed: for a recipe that creates an
    /// application, creates it first (ApplicationName, ApplicationGroup, ReleaseNumberScheme), then its workflow for a recipe
    /// that creates one (WorkflowName; WorkflowSteps=ENV_ID,...). Saves the store and prints each row the recipe added or
    /// changed (Table: row) and where the server then goes.</summary>
    internal static int RunRecipe(HostOptions options, RecipeBase recipe, TextWriter output)
    {
        var before = options["data"] != null && File.Exists(options["data"]) ? JObject.Parse(File.ReadAllText(options["data"])) : new JObject();
        if (recipe is IApplicationCreatingRecipe application)
        {
            if (string.IsNullOrEmpty(application.ApplicationName))
                throw new ArgumentException(recipe.GetType().Name + " creates an application: give its ApplicationName.");
            application.ApplicationId = DB.Insert("Applications", "Application_Id", new
            {
                Application_Name = application.ApplicationName,
                ApplicationGroup_Id = Id(application.ApplicationGroup, "ApplicationGroups", "ApplicationGroup_Id", "ApplicationGroup_Name"),
                Active_Indicator = true,
                ReleaseNumber_Scheme_Name = (application as IExtendedApplicationCreatingRecipe)?.ReleaseNumberScheme,
            });
        }
        if (recipe is IWorkflowCreatingRecipe workflow)
            workflow.WorkflowId = DB.Insert("Workflows", "Workflow_Id", new { Application_Id = (recipe as IApplicationRecipe)?.ApplicationId, Workflow_Name = workflow.WorkflowName });
        recipe.Execute();
        SaveData(options);

        var after = options["data"] != null ? JObject.Parse(File.ReadAllText(options["data"])) : new JObject();
        foreach (var table in after.Properties())
        {
            var old = new HashSet<string>((before[table.Name] as JArray ?? new JArray()).Select(r => r.ToString(Formatting.None)));
            foreach (var row in ((JArray)table.Value).Select(r => r.ToString(Formatting.None)).Where(r => !old.Contains(r)))
                output.WriteLine(table.Name + ": " + row);
        }
        output.WriteLine("Redirect: " + recipe.RedirectUrl);
        return 0;
    }

    /// <summary>Hands the posted fields to the form's controls of that name or ID (before Load, to those there are).</summary>
    private static void Post(Control form, NameValueCollection posted, bool all)
    {
        foreach (string field in posted)
        {
            var handler = Descendants(form).OfType<IPostBackDataHandler>().FirstOrDefault(c => ((Control)c).UniqueID == field || ((Control)c).ID == field);
            if (handler == null && all)
                throw new ArgumentException($"The form has no field {field}.");
            handler?.LoadPostData(field, posted);
        }
    }
}
