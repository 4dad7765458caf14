// The short host program (bmhost): legacy actions, run as the server runs the actions of a deployment plan.
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Variables;
using Privobex.BuildMaster.Host;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>The component as the server loads it: saved with the Name=Value properties (the value of a property with a custom
    /// serializer is the XML content of its element), then read back.</summary>
    private static object Saved(Type type, IEnumerable<string> pairs)
    {
        var saved = new XElement(XmlConvert.EncodeLocalName(type.FullName), new XAttribute("Assembly", type.Assembly.GetName().Name));
        foreach (var pair in Pairs(pairs))
        {
            // A name the component has no property for is an older one only for a component that takes such names.
            if (type.GetProperty(pair.Key) == null && !typeof(IMissingPersistentPropertyHandler).IsAssignableFrom(type))
                throw new ArgumentException($"{type.Name} has no property {pair.Key}.");
            bool custom = type.GetProperty(pair.Key)?.GetCustomAttribute<PersistentAttribute>()?.CustomSerializer != null;
            saved.Add(custom ? new XElement(pair.Key, XElement.Parse("<v>" + pair.Value + "</v>").Nodes()) : new XAttribute(pair.Key, pair.Value));
        }
        return Persistence.DeserializeFromPersistedObjectXml(saved.ToString());
    }

    /// <summary>action TYPE [Prop=Value ...]: the legacy action saved with those properties (the value of a property with a
    /// custom serializer is the XML content of its element), run in the context of the options (--timeout SECONDS cancels it then);
    /// prints its description, its log and its status, and saves the store.</summary>
    private static int Action(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: action TYPE [Prop=Value ...]");
        var type = FindComponent<ActionBase>(args[0]);
        var context = CreateContext(options);
        using var cancellation = options["timeout"] == null ? new CancellationTokenSource() : new CancellationTokenSource(TimeSpan.FromSeconds(double.Parse(options["timeout"])));
        bool succeeded;
        try
        {
            succeeded = RunAction((ActionBase)Saved(type, args.Skip(1)), context, cancellation.Token, output);
        }
        finally
        {
            SaveData(options);
        }
        output.WriteLine("Status: " + (succeeded ? "Succeeded" : "Failed"));
        return succeeded ? 0 : 1;
    }

    /// <summary>Runs the action in its own context; false when it logged an error or threw. An Execute Deployment Plan
    /// action is not run itself: the actions of that plan run in its place, until one fails.</summary>
    private static bool RunAction(ActionBase action, StandardContext context, CancellationToken cancellationToken, TextWriter output)
    {
        output.WriteLine("Action: " + action.GetActionDescription().ShortDescription);
        if (action.GetType().Name == "ExecuteDeploymentPlanAction")
        {
            int planId = (int)action.GetType().GetProperty("DeploymentPlanId").GetValue(action);
            return DB.Plans_GetDeploymentPlan(planId, null).DeploymentPlanActions
                .All(a => RunAction((ActionBase)Persistence.DeserializeFromPersistedObjectXml(a.Action_Configuration), context, cancellationToken, output));
        }

        var actionContext = new ActionExecutionContext(context, action, cancellationToken);
        var fileOps = actionContext.Agent.GetService<Privobex.Agents.IFileOperationsExecuter>();
        foreach (var directory in new[] { actionContext.SourceDirectory, actionContext.TargetDirectory, actionContext.TempDirectory })
            fileOps?.CreateDirectoryAsync(directory).GetAwaiter().GetResult();

        bool failed = false;
        action.LogReceived += (s, e) =>
        {
            lock (output)
                output.WriteLine(e.LogLevel + ": " + e.Message);
            failed |= e.LogLevel == MessageLevel.Error;
        };
        try
        {
            ExpandVariables(action, actionContext);
            action.ExecuteAction(actionContext);
        }
        catch (Exception ex)
        {
            action.Log(MessageLevel.Error, (ex is TargetInvocationException t ? t.InnerException : ex).Message);
        }
        return !failed;
    }

    private static readonly Regex VariableReference = new(@"\$(?:\{\w+\}|\w+(?:\([^()]*\))?)");

    /// <summary>Expands the variables in the action's persistent text properties (and in the values its custom replacers
    /// give), as the server does before it runs an action; a reference that names no variable or function stays as written.</summary>
    private static void ExpandVariables(ActionBase action, ActionExecutionContext context)
    {
        var variables = new LegacyVariableEvaluationContext(context, context.Variables);
        string expand(string text) => text == null ? null : VariableReference.Replace(text, m =>
        {
            try
            {
                return VariableExpressionTree.Parse(m.Value, null).Evaluate(variables).ToString();
            }
            catch (KeyNotFoundException)
            {
                return m.Value;
            }
        });

        foreach (var p in action.GetType().GetPersistentProperties(true))
        {
            if (p.GetCustomAttribute<CustomVariableReplacerAttribute>() is { } replacer)
            {
                foreach (var field in ((ICustomVariableReplacer)Activator.CreateInstance(replacer.ReplacerType)).GetFieldsToExpand(p.GetValue(action)).ToList())
                    field.Setter(expand(field.Value));
            }
            else if (p.PropertyType == typeof(string))
            {
                p.SetValue(action, expand((string)p.GetValue(action)));
            }
        }
    }
}
