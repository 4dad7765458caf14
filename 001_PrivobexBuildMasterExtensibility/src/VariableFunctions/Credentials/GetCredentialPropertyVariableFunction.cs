/*
 * Resolves a script-supplied credential name and property name to that property's value, returned
 * as a string. EvaluateScalar parses the name, loads the stored credential, builds the typed
 * credential object and finds a persistent property by case-insensitive name. An encrypted
 * property is returned only when the stored credential allows function access. ConvertValue then
 * turns secure strings and byte arrays into plain strings and uses ToString for anything else.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Credentials;
using Privobex.Data;
using Privobex.Documentation;
using Privobex.ExecutionEngine.Executer;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.VariableFunctions.Credentials
{
    [ScriptAlias("CredentialProperty")]
    [ScriptAlias("GetCredentialProperty")]
    [Description("the value of a specified credentials property")]
    [Tag("credentials")]
    [Example("$GetCredentialProperty(ProGet::MyProGetCredentials, Password)")]

    public sealed class GetCredentialPropertyVariableFunction : ScalarVariableFunction
    {
        [VariableFunctionParameter(0)]
        [ScriptAlias("credential")]
        [Description("The name of the credential to read, optionally prefixed with the type name of the credential separated by the scope resolution operator (i.e. ::).")]
        public string CredentialName { get; set; }
        [VariableFunctionParameter(1)]
        [ScriptAlias("property")]
        [Description("The name of the credential property to get. If the property is encrypted, the credential itself must be configured to allow the value to be extracted, otherwise the function call will fail at run time.")]
        public string PropertyName { get; set; }

        protected override object EvaluateScalar(Privobex.BuildMaster.Extensibility.IGenericBuildMasterContext context)
        {
            // A null result means the text could not be parsed. This gives the invalid-name
            // failure rather than a failed lookup.
            var name = Privobex.BuildMaster.Extensibility.Credentials.CredentialName.TryParse(this.CredentialName);
            if (name == null)
                throw new ExecutionFailureException(true, "The specified credential name \"" + this.CredentialName + "\" is invalid.");

            // The lookup uses both the parsed type name and the credential name.
            var dbCredential = DB.Credentials_GetCredentialByName(name.TypeName, name.Name);
            if (dbCredential == null)
                throw new InvalidOperationException("Could not find a " + name.TypeName + " Resource Credentials named \"" + name.Name + "\"; this error may occur if you renamed a credential. To resolve, edit this item's configuration, ensure a credential is selected, and then save.");

            // The typed credential object is built from the database row. Its persistent
            // properties are what PropertyName is matched against.
            var credential = ResourceCredentials.Create(dbCredential);
            // The match ignores case, so "password" finds a property named "Password". When
            // several names match, the first one wins.
            var propertyMetadata = Persistence.GetPersistentProperties(credential.GetType(), true).FirstOrDefault(p => string.Equals(p.Name, this.PropertyName, StringComparison.OrdinalIgnoreCase));
            if (propertyMetadata == null)
                throw new ExecutionFailureException(true, "The specified credential property \"" + this.PropertyName + "\" was not found.");

            YNIndicator encryptionFlag = propertyMetadata.GetCustomAttribute<PersistentAttribute>().Encrypted;
            // Both conditions must hold to fail: unencrypted properties are always readable, and
            // encrypted ones need the credential's AllowFunctionAccess indicator.
            if (encryptionFlag && !dbCredential.AllowFunctionAccess_Indicator)
                throw new ExecutionFailureException(true, "The specified credential property \"" + this.PropertyName + "\" is marked as encrypted and the \"" + this.CredentialName + "\" credential is not configured to allow access to encrypted values.");

            return this.ConvertValue(propertyMetadata.GetValue(credential));
        }

        private string ConvertValue(object value)
        {
            // The secure string is copied into unmanaged memory and read from there. The finally
            // block zeroes and frees that memory even if the read throws.
            if (value is SecureString secureString)
            {
                var bstr = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                try
                {
                    return Marshal.PtrToStringUni(bstr);
                }
                finally
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(bstr);
                }
            }
            else if (value is byte[] bytes)
            {
                // Bytes are decoded as UTF-8. The array passed in is then zeroed, so callers must
                // not expect its contents afterward.
                var passwordText = PrivobexLib.UTF8Encoding.GetString(bytes);
                Array.Clear(bytes, 0, bytes.Length);
                return passwordText;
            }
            else
            {
                // A null value returns null. Any other type returns its own ToString text.
                return value?.ToString();
            }
        }
    }
}
