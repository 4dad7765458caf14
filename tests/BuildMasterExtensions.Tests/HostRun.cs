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
        return Printed(output);
    }

    /// <summary>Runs a recipe (TYPE [Prop=Value ...] [--post FIELD=VALUE ...]) on the data as the server does once its
    /// editor's check has passed: bmhost's recipe verb runs that check first, and the stand-in's missing licence refuses
    /// every new application there.</summary>
    public static string RunRecipe(string data, params string[] args)
    {
        var options = new HostOptions();
        options.Values["data"] = data;
        var output = new StringWriter();
        BmHost.RunRecipe(options, BmHost.ReadRecipe(options, args).Recipe, output);
        return Printed(output);
    }

    private static string Printed(StringWriter output)
    {
        var s = output.ToString();
        return s.EndsWith(Environment.NewLine) ? s.Substring(0, s.Length - Environment.NewLine.Length) : s;
    }
}
