// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): an info box made with its kind and content.
using System.Web.UI;

namespace Privobex.BuildMaster.Web.Controls
{
    public enum InfoBoxType { Information, Warning, Error }

    public partial class InfoBox
    {
        public InfoBox()
        {
        }

        public InfoBox(InfoBoxType type, Control content)
        {
            this.BoxType = (InfoBoxTypes)Enum.Parse(typeof(InfoBoxTypes), type.ToString());
            this.Controls.Add(content);
        }
    }
}
