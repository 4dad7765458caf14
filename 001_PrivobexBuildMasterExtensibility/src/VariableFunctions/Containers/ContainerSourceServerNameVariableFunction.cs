/*
 * Turns a named container source's registry URL into a host, port and path string for naming
 * images. The source is found by case-insensitive name. A missing source and an unparsable URL
 * both throw InvalidOperationException rather than returning an empty string.
 */
using System;
using System.ComponentModel;
using System.Linq;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.VariableFunctions;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Containers
{
    [ScriptAlias("ContainerSourceServerName")]
    [Description("Gets the \"server name\" (as Docker expects it) of a container source so it can be used when building or tagging images.")]
    [Note("This will return the value formatted as \"{host}:{port}/{path}\"")]
    [Tag("containers")]
    public sealed class ContainerSourceServerNameVariableFunction : ScalarVariableFunction
    {
        [ScriptAlias("sourceName")]
        [VariableFunctionParameter(0)]
        public string SourceName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            var source = SDK.GetContainerSources().FirstOrDefault(s => string.Equals(s.Name, this.SourceName, StringComparison.OrdinalIgnoreCase));
            if (source == null)
                throw new InvalidOperationException("Container source \"" + this.SourceName + "\" not found.");

            // Only absolute URLs are accepted; a relative registry URL fails here and throws.
            if (!Uri.TryCreate(source.RegistryUrl, UriKind.Absolute, out var url))
                throw new InvalidOperationException($"Container source \"{this.SourceName}\" has an invalid container registry URL: " + source.RegistryUrl);

            // Uri.Port supplies the scheme's default when no port is written. An https URL with
            // host h and path /team/ gives h:443/team. A bare root path trims to nothing, giving
            // just h:443.
            return $"{url.Host}:{url.Port}{url.AbsolutePath.TrimEnd('/')}";
        }
    }
}
