// Plain stand-in of the host's SDK (legacy predicates, the conditions of a deployment plan's action groups): not the real
// server. The server evaluates a group's predicate in the context of the action about to run and skips the group when it
// is false.
using System.Xml.Linq;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Predicates
{
    /// <summary>A condition of an action group.</summary>
    public abstract partial class PredicateBase : IExtensible
    {
        public abstract bool Evaluate(IActionExecutionContext context);
    }

    /// <summary>A predicate over the predicates it holds (saved as their persisted XML, one element each).</summary>
    public abstract partial class GroupPredicateBase : PredicateBase
    {
        [Persistent(CustomSerializer = typeof(PredicateListSerializer))]
        public PredicateBase[] Predicates { get; set; } = new PredicateBase[0];

        /// <summary>The description; with recurse, that of the children too.</summary>
        public abstract string ToString(bool recurse);
        public override string ToString() => this.ToString(true);

        private sealed class PredicateListSerializer : ICustomPersistentSerializer
        {
            public object Serialize(object instance) => ((PredicateBase[])instance).Select(p => XElement.Parse(Persistence.SerializeToPersistedObjectXml(p))).ToArray();
            public object Deserialize(XElement element) => element.Elements().Select(e => (PredicateBase)Persistence.DeserializeFromPersistedObjectXml(e.ToString())).ToArray();
        }
    }
}
