/*
 * Stores a string-to-string variable dictionary as Variable XML elements, and exposes each value
 * for variable expansion, writing expanded values back into the same dictionary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    public sealed class VariableListArgumentConverter : ICustomPersistentSerializer, ICustomVariableReplacer
    {
        object ICustomPersistentSerializer.Serialize(object instance)
        {
            var dictionary = (IDictionary<string, string>)instance;

            // Entries with null values are dropped, so a null value does not survive a round trip;
            // each remaining entry becomes a Variable element with the key in its Name attribute
            // and the value as its text.
            return dictionary.Where(a => a.Value != null)
                .Select(a => new System.Xml.Linq.XElement("Variable", new System.Xml.Linq.XAttribute("Name", a.Key), a.Value));
        }

        object ICustomPersistentSerializer.Deserialize(System.Xml.Linq.XElement element)
        {
            // A missing element gives null; otherwise keys are matched ignoring case, and
            // duplicate names make ToDictionary throw.
            if (element == null)
                return null;
            else
                return element.Elements("Variable").ToDictionary(a => (string)a.Attribute("Name"), a => (string)a, StringComparer.OrdinalIgnoreCase);
        }

        System.Collections.Generic.IEnumerable<VariableExpandingField> ICustomVariableReplacer.GetFieldsToExpand(object instance)
        {
            var dictionary = (IDictionary<string, string>)instance;
            if (dictionary == null)
                yield break;

            // The pairs are copied first because the setter below writes into the dictionary while
            // it is being iterated.
            var list = dictionary.ToList();
            foreach (var pair in list)
            {
                var key = pair.Key;
                yield return new VariableExpandingField(pair.Value, (string v) => dictionary[key] = v);
            }
        }
    }
}
