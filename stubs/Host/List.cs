// The short host program (bmhost): list variable types and suggestion providers, listed as the server lists them.
using System.IO;
using System.Reflection;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>list NAME [Name=Value ...]: the values of a list variable type (its properties set from the pairs), or the
    /// suggestions of a suggestion provider (the pairs are the configuration it reads); NAME is a class name, a type name
    /// that a class persists from, or TYPE.PROPERTY for the provider of a [SuggestableValue] property.</summary>
    private static int List(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: list NAME [Name=Value ...]");
        var context = CreateContext(options);
        var pairs = Pairs(args.Skip(1));
        var type = FindListComponent(args[0]);
        IEnumerable<string> values;
        if (typeof(DynamicListVariableType).IsAssignableFrom(type))
        {
            var listType = (DynamicListVariableType)Activator.CreateInstance(type);
            SetProperties(listType, pairs);
            values = listType.EnumerateListValuesAsync(new VariableTemplateContext()).GetAwaiter().GetResult();
        }
        else
        {
            var provider = (ISuggestionProvider)Activator.CreateInstance(type, true);
            values = provider.GetSuggestionsAsync(new ComponentConfiguration(pairs, context)).GetAwaiter().GetResult();
        }
        foreach (var value in values)
            output.WriteLine(value);
        SaveData(options);
        return 0;
    }

    private static Type FindListComponent(string name)
    {
        var types = Extensions.GetTypes().Where(t => !t.IsAbstract && (typeof(DynamicListVariableType).IsAssignableFrom(t) || typeof(ISuggestionProvider).IsAssignableFrom(t))).ToList();
        var found = types.Where(t => t.Name == name || t.FullName == name || t.GetCustomAttributes<PersistFromAttribute>().Any(p => p.TypeName.Split(',')[0] == name)).ToList();
        if (found.Count > 1)
            throw new ArgumentException($"{name} names {string.Join(", ", found.Select(t => t.FullName))}.");
        if (found.Count == 1)
            return found[0];

        int dot = name.LastIndexOf('.');
        var component = dot < 0 ? null : Extensions.GetTypes().FirstOrDefault(t => t.Name == name.Substring(0, dot) || t.FullName == name.Substring(0, dot));
        return component?.GetProperty(name.Substring(dot + 1))?.GetCustomAttribute<SuggestableValueAttribute>()?.SuggestionProviderType
            ?? throw new ArgumentException($"No list variable type or suggestion provider named {name} in {Extensions.GetName().Name}.");
    }
}
