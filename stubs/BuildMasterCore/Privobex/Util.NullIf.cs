// Plain stand-in of the host's helper library (Privobex): not the real server.
namespace Privobex
{
    public static partial class Util
    {
        public static T NullIf<T>(T value, T nullValue) where T : class => AH.NullIf(value, nullValue);
    }
}
