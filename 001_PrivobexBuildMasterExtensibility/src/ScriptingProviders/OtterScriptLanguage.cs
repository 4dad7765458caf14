/*
 * Registers OtterScript as a script language. It compiles a script's text and reads its
 * "Description " and "Parameter " additional headers into a ScriptInfo. Parameter headers that
 * fail to parse become warnings instead of errors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Privobex.BuildMaster.Extensibility.Operations.OtterScript;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensions.Scripting;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Extensibility.ScriptingProviders
{
    /// <summary>
    /// Custom script language provider to parse OtterScript files.
    /// </summary>
    [DisplayName("OtterScript")]
    [Description("Parses additional headers in OtterScript scripts.")]
    public sealed class OtterScriptLanguage : ScriptLanguageInfo
    {
        /// <summary>
        /// Specifies the name of the language for inclusion in the UI.
        /// </summary>
        public override string LanguageName => "OtterScript";
        /// <summary>
        /// Specifies the default file extension of script files written in the language type handled by the provider class.
        /// </summary>
        public override string FileExtension => ".otter";
        public override string SyntaxName => "otterscript";
        /// <summary>
        /// Specifies the type of Operation that should be used when calling scripts of this type.
        /// </summary>
        public override Type CallOperationType => typeof(OSCallOperation);
        /// <summary>
        /// Parameters are marked both supported and required.
        /// </summary>
        public override ScriptParameterUsage ParameterUsage => ScriptParameterUsage.Supported | ScriptParameterUsage.Required;

        public static ScriptInfo Parse(ScriptProcessorOutput compiledScript)
        {
            var warnings = new List<string>();
            // The prefix match is case-sensitive and uses the first matching header; "Description
            // Deploys the site" yields "Deploys the site", and no such header yields null.
            string description = compiledScript.AdditionalHeaders.FirstOrDefault(s => s.StartsWith("Description "))?.Substring("Description ".Length);
            // GetParameters is lazy, so ToList runs it here, filling warnings before the
            // ScriptInfo is built.
            var parameters = GetParameters(compiledScript.AdditionalHeaders, warnings).ToList();

            return new ScriptInfo(parameters, description, warnings);
        }

        protected override ScriptInfo ParseScriptInfo(RaftItem2 script)
        {
            try
            {
                using (var reader = script.OpenTextReader())
                {
                    var compiledScript = Compiler.Compile(reader);
                    return Parse(compiledScript);
                }
            }
            catch (Exception exception)
            {
                // A failure to open or compile the script gives a ScriptInfo that carries the
                // exception instead of throwing.
                return new ScriptInfo(exception);
            }
        }

        public override FileResource Icon { get; } = new AhEmbeddedFileResourceShim("otterscript.svg", "image/svg+xml");

        private static IEnumerable<ScriptParameterInfo> GetParameters(IEnumerable<string> additionalHeaders, List<string> warnings)
        {
            // Counts every additional header, not just parameter headers, from zero, so the number
            // in a warning is the header's position among all headers.
            int lineNumber = -1;
            foreach (var line in additionalHeaders)
            {
                lineNumber++;
                if (!line.StartsWith("Parameter "))
                    continue;

                ScriptParameterInfo param;
                try
                {
                    param = ScriptParameterInfo.Parse(line.Substring("Parameter ".Length));
                }
                catch (System.FormatException fex)
                {
                    // Only format errors become warnings and skip the header; other exceptions
                    // from Parse reach the caller.
                    warnings.Add($"##AH #{lineNumber} format error: {fex.Message}");
                    param = null;
                }

                // A null result from Parse is also skipped silently.
                if (param == null) continue;
                else yield return param;
            }
        }
    }
}
