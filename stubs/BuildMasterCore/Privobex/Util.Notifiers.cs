// Plain stand-in of the host's helper library (Privobex): the helpers that notifiers and triggers call.
using Newtonsoft.Json;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Proxies;

namespace Privobex
{
    public static partial class Util
    {
        /// <summary>prefix + value + suffix, or an empty string when the value is null or empty.</summary>
        public static string ConcatNE(string prefix, object value, string suffix) => string.IsNullOrEmpty(Text(value)) ? string.Empty : prefix + Text(value) + suffix;

        /// <summary>The value as text, or <paramref name="fallback"/> when it is null or empty.</summary>
        public static string CoalesceStr(this object value, string fallback) => string.IsNullOrEmpty(Text(value)) ? fallback : Text(value);

        private static string Text(object value) => value is null or DBNull ? null : value.ToString();

        public static partial class Int
        {
            public static int ParseZ(string s) => int.TryParse(s, out int i) ? i : 0;
            public static int? ParseN(string s) => int.TryParse(s, out int i) ? i : null;
        }

        public static partial class JavaScript
        {
            /// <summary>The text as a JSON string, with or without its quotes.</summary>
            public static string JsonEncode(string s, bool includeQuotes)
            {
                var json = JsonConvert.ToString(s ?? string.Empty);
                return includeQuotes ? json : json.Substring(1, json.Length - 2);
            }
        }

        public static partial class Providers
        {
            /// <summary>The provider of the Providers row, from its configuration (persisted object XML).</summary>
            public static T CreateProviderFromId<T>(int providerId) where T : class
            {
                var row = DB.Providers_GetProvider(providerId) ?? throw new ArgumentException("No provider " + providerId);
                return (T)Serialization.Persistence.DeserializeFromPersistedObjectXml(row.Provider_Configuration);
            }
        }

        public static partial class Proxy
        {
            public static ProxiedProvider CreateProviderProxy(int providerId) => new ProxiedProvider(Providers.CreateProviderFromId<object>(providerId));
        }
    }
}
