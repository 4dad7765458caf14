// The short host program (bmhost): a plain stand-in of the server that loads the plug-in; it runs one job per call.
namespace Privobex.Host;

public static class Program
{
    public static int Main(string[] args) => BmHost.Run(args, Console.Out);
}
