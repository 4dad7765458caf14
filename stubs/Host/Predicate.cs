// The short host program (bmhost): legacy predicates, evaluated as the server evaluates the condition of an action group.
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;
using Privobex.BuildMaster.Extensibility.Predicates;
using Privobex.BuildMaster.Host;
using Privobex.Serialization;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>predicate TYPE [Prop=Value ...]: the legacy predicate saved with those properties (the value of a property with a
    /// custom serializer is the XML content of its element, e.g. a group's Predicates), evaluated in the context of the options
    /// as the condition of a plan's action group; prints its description and the result (true or false).</summary>
    private static int Predicate(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: predicate TYPE [Prop=Value ...]");
        var type = FindComponent<PredicateBase>(args[0]);
        var saved = new XElement(XmlConvert.EncodeLocalName(type.FullName), new XAttribute("Assembly", type.Assembly.GetName().Name));
        foreach (var pair in Pairs(args.Skip(1)))
        {
            // A name the predicate has no property for is an older one only for a predicate that takes such names.
            if (type.GetProperty(pair.Key) == null && !typeof(IMissingPersistentPropertyHandler).IsAssignableFrom(type))
                throw new ArgumentException($"{type.Name} has no property {pair.Key}.");
            bool custom = type.GetProperty(pair.Key)?.GetCustomAttribute<PersistentAttribute>()?.CustomSerializer != null;
            saved.Add(custom ? new XElement(pair.Key, XElement.Parse("<v>" + pair.Value + "</v>").Nodes()) : new XAttribute(pair.Key, pair.Value));
        }

        var context = CreateContext(options);
        var predicate = (PredicateBase)Persistence.DeserializeFromPersistedObjectXml(saved.ToString());
        output.WriteLine("Predicate: " + predicate);
        output.WriteLine("Result: " + (predicate.Evaluate(new ActionExecutionContext(context, null, CancellationToken.None)) ? "true" : "false"));
        SaveData(options);
        return 0;
    }
}
