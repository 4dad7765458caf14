// Plain stand-in of the host's helper library (Privobex): adding several controls at once.
using System.Web.UI;

namespace Privobex
{
    public static partial class ControlCollectionExtensions
    {
        public static void Add(this ControlCollection collection, params Control[] controls)
        {
            foreach (var c in controls)
                collection.Add(c);
        }
    }
}
