// Plain stand-in of the host's helper library (Privobex): the first of several texts that is not empty, called by name.
namespace Privobex
{
    public static partial class AH
    {
        public static string CoalesceStr(params string[] values) => CoalesceString(values);
    }
}
