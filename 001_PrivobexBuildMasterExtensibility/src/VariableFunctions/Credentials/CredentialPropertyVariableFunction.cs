/*
 * Resolves a named resource credential for the current environment and project and returns one of
 * its properties as plain text. The name is parsed first. If it has no type prefix, the type is
 * taken from stored credential rows with that name, and the call fails when no type or more than
 * one type is found. The credential is then created for the context and the property is matched by
 * name among its persistent properties. An encrypted property is returned only when the matching
 * stored row allows function access.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.VariableFunctions;
using Privobex.ExecutionEngine.Executer;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Credentials
{
    [ScriptAlias("CredentialProperty")]
    [ScriptAlias("GetCredentialProperty")]
    [Description("the decrypted plain text value of a specified credentials property")]
    [Tag("credentials")]
    [Example(
"# ProGetCreds is an instance of Privobex Product Credentials (i.e. PrivobexProduct::ProGetCreds) with 'Allow encrypted properties...' checked\n" +
"\n" +
"set $key = $CredentialProperty(ProGetCreds, ApiKey);\n" +
"set $host = $CredentialProperty(ProGetCreds, Host);\n" +
"\n" +
"Log-Debug Getting ProGet package from $host with API key: $key;\n" +
"\n" +
"ProGet::Get-Package(\r\n" +
"\tCredentials: ProGetCreds,\r\n" +
"\tFeed: hdars-1k,\r\n" +
"\tName: hdars,\r\n" +
"\tDirectory: $WorkingDirectory\r\n" +
");\n"
)]
    [Note("This function should not be used when an alternative is available (such as a Credentials property on an operation) since it removes "+
        "the benefits and security provided by Resource Credentials. The primary use case is integrating with third-party tools that only accept "+
        "credentials as text, or for writing out environment-restricted values to configuration files.")]
    public sealed class CredentialPropertyVariableFunction : ScalarVariableFunction
    {
        /// <summary>
        /// First positional argument, in the form "Name" or "Type::Name".
        /// </summary>
        [VariableFunctionParameter(0)]
        [ScriptAlias("credential")]
        [Description("The name of the credential to read, optionally prefixed with the type name of the credential separated by the scope resolution operator (i.e. ::).")]
        public string CredentialName { get; set; }

        /// <summary>
        /// Second positional argument, matched against property names ignoring case.
        /// </summary>
        [VariableFunctionParameter(1)]
        [ScriptAlias("property")]
        [Description("The name of the credential property to get. If the property is encrypted, the credential itself must be configured to allow the value to be extracted, otherwise the function call will fail at run time.")]
        public string PropertyName { get; set; }

        protected override object EvaluateScalar(IVariableFunctionContext context)
        {
            // TryParse returns null for a name it cannot parse, which is reported as a failure
            // here.
            var name = Privobex.Extensibility.Credentials.CredentialName.TryParse(this.CredentialName);
            if (name == null)
                throw new ExecutionFailureException(true, "The specified credential name \"" + this.CredentialName + "\" is invalid.");

            // Without a type prefix, the distinct type names of every stored credential with this
            // name are collected, ignoring case. For example, rows of types UsernamePassword and
            // PrivobexProduct both named ProGetCreds give a set of two and fail. Two rows of the
            // same type collapse to one and succeed.
            if (name.TypeName == null)
            {
                var resolvedTypeNames = new DB.Context(false).Credentials_GetCredentials()
                .Where(c => string.Equals(c.Credential_Name, name.Name, StringComparison.OrdinalIgnoreCase))
                .Select(c => c.LegacyResourceCredentialType_Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

                if (resolvedTypeNames.Count == 0)
                    throw new ExecutionFailureException(true, "There are no credentials named \"" + name.Name + "\" found in the system.");

                if (resolvedTypeNames.Count > 1)
                    throw new ExecutionFailureException(true, "There are multiple credential types with the name \"" + name.Name + "\" found in the system. Use the scope resolution operator (i.e. ::) to specify a type, for example: UsernamePassword::" + name.Name);

                // The name is rebuilt with the single resolved type, so the steps below always
                // have a TypeName.
                name = new Privobex.Extensibility.Credentials.CredentialName(resolvedTypeNames.First(), name.Name);
            }

            // The environment and project in context are passed, so the credential found depends
            // on where the function is evaluated.
            var credential = Privobex.Extensibility.Credentials.ResourceCredentials.TryCreate(name.TypeName, name.Name, context.EnvironmentId, context.ProjectId, true);
            if (credential == null)
            {
                throw new ExecutionFailureException(
                    "Could not find a " + name.TypeName + " Resource Credentials named \"" + name.Name + "\"; this error may occur if you renamed a credential, or the application or environment in context does not match any existing credentials. " +
                    "To resolve, edit this item, property, or operation's configuration, ensure a valid credential for the application/environment in context is selected, and then save."
                );
            }

            // The first persistent property whose name equals PropertyName, ignoring case, is
            // used.
            var prop = credential.GetType().GetPersistentProperties(true).FirstOrDefault(p => String.Equals(p.Name, this.PropertyName, StringComparison.OrdinalIgnoreCase));
            if (prop == null)
                throw new ExecutionFailureException(true, "The specified credential property \"" + this.PropertyName + "\" was not found.");

            // This reads the stored row for the same type, name, application and environment as
            // the created credential, only to check its function-access flag.
            var credData = new DB.Context(false).Credentials_GetCredentials()
                .Where(c => string.Equals(c.LegacyResourceCredentialType_Name, name.TypeName, StringComparison.OrdinalIgnoreCase) && string.Equals(c.Credential_Name, name.Name, StringComparison.OrdinalIgnoreCase) && c.Application_Id == credential.ApplicationId && c.Environment_Id == credential.EnvironmentId)
                .FirstOrDefault();

            // If no row matched, credData is null, the comparison yields false, and an encrypted
            // property is refused. Properties that are not encrypted are returned whatever the
            // flag says.
            if (prop.GetCustomAttribute<PersistentAttribute>().Encrypted && credData?.AllowFunctionAccess_Indicator != true)
                throw new ExecutionFailureException(true, "The specified credential property \"" + this.PropertyName + "\" is marked as encrypted and the \"" + this.CredentialName + "\" credential is not configured to allow access to encrypted values.");

            return ConvertValue(prop.GetValue(credential));
        }

        /// <summary>
        /// Turns a property value into the string result. SecureString and byte arrays get special
        /// handling, null stays null, and any other value uses ToString.
        /// </summary>
        private string ConvertValue(object value)
        {
            var secure = value as SecureString;
            if (secure != null)
                return AH.Unprotect(secure);

            var bytes = value as byte[];
            if (bytes != null)
            {
                // Bytes are decoded as UTF-8. The array is then zeroed, so a later read of that
                // same array sees only zeros.
                var str = Privobex.PrivobexLib.UTF8Encoding.GetString(bytes);
                Array.Clear(bytes, 0, bytes.Length);
                return str;
            }

            // A null property value yields a null result rather than an empty string.
            if (value == null)
                return null;

            return value.ToString();
        }
    }
}
