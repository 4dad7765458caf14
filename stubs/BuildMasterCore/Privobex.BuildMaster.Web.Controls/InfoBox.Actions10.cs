// Plain stand-in of the host's web controls (Privobex.BuildMaster.Web.Controls): a boxed message made with its type and contents.
namespace Privobex.BuildMaster.Web.Controls
{
    public enum InfoBoxType { Information, Warning, Error }

    public partial class InfoBox
    {
        public InfoBox()
        {
        }

        public InfoBox(InfoBoxType type, params object[] contents)
        {
            this.BoxType = (InfoBoxTypes)Enum.Parse(typeof(InfoBoxTypes), type.ToString());
            Privobex.Web.Controls.SimplePageControl.AddContents(this, contents);
        }
    }
}
