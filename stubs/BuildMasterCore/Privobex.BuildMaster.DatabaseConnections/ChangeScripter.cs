// Plain stand-in of the host server: makes a database updater executable, compiled with the C# compiler of the machine. Its
// program is the plug-in's DatabaseUpdaterProgram of the provider type, with the application's change scripts (up to the
// release, of the deployable) and the additional scripts embedded as raw-deflated XML. It references the plug-in, host and
// provider assemblies (to be found beside it or on MONO_PATH) instead of carrying them.
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using Microsoft.CSharp;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.DatabaseConnections
{
    public sealed partial class ChangeScripter : IDisposable
    {
        private const string ProgramType = "Privobex.BuildMaster.Extensibility.Actions.Database.DatabaseUpdaterProgram`1";
        private readonly string directory = Path.Combine(Path.GetTempPath(), "changescripter-" + Guid.NewGuid().ToString("N"));

        private ChangeScripter()
        {
        }

        public static ChangeScripter Generate(Type providerType, int? applicationId, int? deployableId, string releaseNumber, string connectionString, Dictionary<string, string> additionalScripts)
        {
            var program = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(ProgramType)).First(t => t != null);
            long release = DB.NumericReleaseNumber(releaseNumber);
            var scripts = DB.DatabaseChangeScripts_GetChangeScripts(applicationId)
                .Where(s => s.Numeric_Release_Number <= release && (s.Deployable_Id == null || !(deployableId > 0) || s.Deployable_Id == deployableId))
                .OrderBy(s => s.Numeric_Release_Number)
                .ThenBy(s => s.Script_Name)
                .Select(s => new XElement("Script", new XAttribute("Id", s.Script_Id), new XAttribute("Name", s.Script_Name), new XAttribute("NumericReleaseNumber", s.Numeric_Release_Number), s.Script_Text));

            var scripter = new ChangeScripter();
            Directory.CreateDirectory(scripter.directory);
            var parameters = new CompilerParameters(new[] { "System.dll", program.Assembly.Location, typeof(ChangeScripter).Assembly.Location, providerType.Assembly.Location }.Distinct().ToArray())
            {
                GenerateExecutable = true,
                OutputAssembly = scripter.ExecutablePath
            };
            parameters.EmbeddedResources.Add(scripter.WriteResource("changescripts.xml", scripts));
            parameters.EmbeddedResources.Add(scripter.WriteResource("additionalscripts.xml", additionalScripts.Select(s => new XElement("Script", new XAttribute("Name", s.Key), s.Value))));

            var results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, $@"
[assembly: System.Reflection.AssemblyTitle(""Database Updater"")]
[assembly: System.Reflection.AssemblyProduct({Literal(ApplicationCache.GetApplication(applicationId ?? 0)?.Application_Name)})]
public sealed class Program : global::{ProgramType.Replace("`1", string.Empty)}<global::{providerType.FullName}>
{{
    public static int Main(string[] args) {{ return new Program().Run(args); }}
    protected override string GetConnectionString() {{ return {Literal(connectionString)}; }}
    protected override System.DateTime GetCreationTime() {{ return new System.DateTime({DateTime.UtcNow.Ticks}, System.DateTimeKind.Utc); }}
    protected override string GetVersionNumber() {{ return {Literal(releaseNumber)}; }}
}}");
            if (results.Errors.HasErrors)
                throw new InvalidOperationException("The database updater could not be compiled: " + string.Join(Environment.NewLine, results.Errors.Cast<CompilerError>().Select(e => e.ErrorText)));
            return scripter;
        }

        private string ExecutablePath => Path.Combine(this.directory, "bmdbupdate.exe");

        /// <summary>Copies the executable to the stream.</summary>
        public void CopyTo(Stream stream)
        {
            using var file = File.OpenRead(this.ExecutablePath);
            file.CopyTo(stream);
        }

        public void Dispose() => Directory.Delete(this.directory, true);

        /// <summary>The scripts as raw-deflated XML, in a file named as the updater program looks the resource up.</summary>
        private string WriteResource(string name, IEnumerable<XElement> scripts)
        {
            var path = Path.Combine(this.directory, "Privobex.BuildMaster.Data.DatabaseUpdater." + name);
            using (var stream = new DeflateStream(File.Create(path), CompressionLevel.Optimal))
                new XDocument(new XElement("Scripts", scripts)).Save(stream);
            return path;
        }

        private static string Literal(string value) => value == null ? "null" : "@\"" + value.Replace("\"", "\"\"") + "\"";
    }
}
