// Plain stand-in of the host's credential store: a credential row read as its credential type.
using System.Security;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;

namespace Privobex.Extensibility.Credentials
{
    public abstract partial class ResourceCredentials
    {
        /// <summary>The row's credential, of the type its LegacyResourceCredentialType_Name names (a byte[] property is stored
        /// as base64 text); null for an unknown type.</summary>
        public static ResourceCredentials Create(Credentials_Extended row)
        {
            var type = FindType(row.LegacyResourceCredentialType_Name);
            if (type == null)
                return null;
            var credential = (ResourceCredentials)Activator.CreateInstance(type);
            credential.ApplicationId = row.Application_Id;
            credential.EnvironmentId = row.Environment_Id;
            foreach (var p in type.GetPersistentProperties(true))
            {
                if (row.Configuration != null && row.Configuration.TryGetValue(p.Name, out var value))
                    p.SetValue(credential, p.PropertyType == typeof(SecureString) ? ToSecureString(value)
                        : p.PropertyType == typeof(byte[]) ? Convert.FromBase64String(value) : Convert.ChangeType(value, p.PropertyType));
            }
            return credential;
        }
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    using Privobex.Extensibility.Credentials;

    public partial class Credentials_Extended
    {
        /// <summary>The credential itself (a ResourceCredentials of the row's type).</summary>
        public object SecureCredentials => ResourceCredentials.Create(this);
    }
}
