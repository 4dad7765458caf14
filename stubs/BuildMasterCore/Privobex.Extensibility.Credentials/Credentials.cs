// Plain stand-in of the host's credential store: credentials are rows of the store whose Configuration holds the
// property values; the credential types are ResourceCredentials classes of the loaded assemblies.
using System.Reflection;
using System.Security;
using Privobex.BuildMaster.Data;
using Privobex.Extensibility;
using Privobex.Serialization;

namespace Privobex.Extensibility.Credentials
{
    /// <summary>A credential's name, optionally qualified by its type: Type::Name.</summary>
    public sealed partial class CredentialName
    {
        public CredentialName(string typeName, string name)
        {
            this.TypeName = typeName;
            this.Name = name;
        }

        public string TypeName { get; }
        public string Name { get; }

        public static CredentialName TryParse(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return null;
            var parts = s.Split(new[] { "::" }, StringSplitOptions.None);
            if (parts.Length > 2 || parts.Any(string.IsNullOrWhiteSpace))
                return null;
            return parts.Length == 1 ? new CredentialName(null, parts[0].Trim()) : new CredentialName(parts[0].Trim(), parts[1].Trim());
        }
    }

    public abstract partial class ResourceCredentials
    {
        public int? ApplicationId { get; set; }
        public int? EnvironmentId { get; set; }

        /// <summary>The credential of that type and name visible from the environment and project: one scoped to them, else a wider one.</summary>
        public static ResourceCredentials TryCreate(string typeName, string name, int? environmentId, int? projectId, bool inheritFromParent)
        {
            var row = DB.Credentials_GetCredentials()
                .Where(c => string.Equals(c.LegacyResourceCredentialType_Name, typeName, StringComparison.OrdinalIgnoreCase) && string.Equals(c.Credential_Name, name, StringComparison.OrdinalIgnoreCase))
                .Where(c => (c.Environment_Id == null || c.Environment_Id == environmentId) && (c.Application_Id == null || c.Application_Id == projectId))
                .OrderByDescending(c => (c.Environment_Id != null ? 1 : 0) + (c.Application_Id != null ? 1 : 0))
                .FirstOrDefault(c => inheritFromParent || (c.Environment_Id == environmentId && c.Application_Id == projectId));
            return row == null ? null : Create(row);
        }

        private static Type FindType(string typeName) => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); } })
            .FirstOrDefault(t => typeof(ResourceCredentials).IsAssignableFrom(t) && !t.IsAbstract
                && (t.GetCustomAttributes<ScriptAliasAttribute>().Any(a => string.Equals(a.Alias, typeName, StringComparison.OrdinalIgnoreCase)) || string.Equals(t.Name, typeName + "Credentials", StringComparison.OrdinalIgnoreCase)));

        private static SecureString ToSecureString(string value)
        {
            var s = new SecureString();
            foreach (char c in value ?? string.Empty)
                s.AppendChar(c);
            s.MakeReadOnly();
            return s;
        }
    }
}

namespace Privobex.Extensions.Credentials
{
    using Privobex.Extensibility.Credentials;

    [ScriptAlias("UsernamePassword")]
    public sealed partial class UsernamePasswordCredentials : ResourceCredentials
    {
        [Persistent]
        public string UserName { get; set; }
        [Persistent(Encrypted = true)]
        public SecureString Password { get; set; }
    }
}
