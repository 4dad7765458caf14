// Plain stand-in of the host's helper library (Privobex): attributes of a type, and secure strings from text.
using System.Security;

namespace Privobex
{
    public static partial class Util
    {
        public static T GetCustomAttribute<T>(this Type type) where T : Attribute => (T)Attribute.GetCustomAttribute(type, typeof(T));
    }

    public static partial class AH
    {
        public static SecureString CreateSecureString(string value)
        {
            var s = new SecureString();
            foreach (char c in value ?? string.Empty)
                s.AppendChar(c);
            s.MakeReadOnly();
            return s;
        }
    }
}
