// Plain stand-in of the host's serialization (Privobex.Serialization): a persisted list of strings is a JSON array.
using Newtonsoft.Json;

namespace Privobex.Serialization
{
    public static partial class Persistence
    {
        /// <summary>The strings of a persisted list; an empty text is an empty list.</summary>
        public static string[] DeserializeToStringArray(this string text) => string.IsNullOrEmpty(text) ? new string[0] : JsonConvert.DeserializeObject<string[]>(text);
    }
}
