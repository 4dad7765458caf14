// Plain stand-in of the host's SDK (Privobex.Documentation): not the real server.
namespace Privobex.Documentation
{
    /// <summary>A folder path in a description.</summary>
    public partial class DirectoryHilite : Hilite
    {
        public DirectoryHilite(string path) : base(path) { }
    }
}
