using System.IO;
using Privobex.Host;

namespace BuildMasterExtensions.Tests;

/// <summary>Runs bmhost's entry on a copy of the sample data (or on given data) and gives what it printed.</summary>
public static class HostRun
{
    public static readonly string Sample = Path.Combine(Path.GetDirectoryName(typeof(HostRun).Assembly.Location), "sample.json");

    public static string Data(string json = null)
    {
        var path = Path.GetTempFileName();
        if (json == null)
            File.Copy(Sample, path, true);
        else
            File.WriteAllText(path, json);
        return path;
    }

    public static string Run(params string[] args)
    {
        var output = new StringWriter();
        BmHost.Run(args, output);
        var s = output.ToString();
        return s.EndsWith(Environment.NewLine) ? s.Substring(0, s.Length - Environment.NewLine.Length) : s;
    }
}
