using System.ComponentModel;
using System.Security;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Git;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.SecureResources;
using Privobex.Web;

namespace Privobex.Extensions.Operations
{
    /// <summary>
    /// Base class for the Git service operations.
    /// </summary>
    public abstract class GitServiceOperation : ExecuteOperation
    {
        /// <summary>
        /// Gets or sets the resource name.
        /// </summary>
        [ScriptAlias("From")]
        [DisplayName("Repository connection")]
        [DisplayIndex(-1)]
        [DefaultValue("$Repository")]
        [SuggestableValue(typeof(SecureResourceSuggestionProvider<GitRepository>))]
        public string ResourceName { get; set; }

        /// <summary>
        /// Gets or sets the user name.
        /// </summary>
        [Category("Connection/Identity")]
        [ScriptAlias("UserName")]
        [DisplayName("User name")]
        [PlaceholderText("Use Username from repository connection")]
        public string UserName { get; set; }

        /// <summary>
        /// Gets or sets the password.
        /// </summary>
        [Category("Connection/Identity")]
        [ScriptAlias("Password")]
        [DisplayName("Password")]
        [PlaceholderText("Use Password from repository connection")]
        public SecureString Password { get; set; }

        /// <summary>
        /// Gets or sets the namespace name, which may be a username or organization name.
        /// </summary>
        [Category("Connection/Identity")]
        [ScriptAlias("Namespace")]
        [DisplayName("Namespace name")]
        [PlaceholderText("Use namespace from repository connection")]
        public string NamespaceName { get; set; }

        /// <summary>
        /// Gets or sets the repository name.
        /// </summary>
        [Category("Connection/Identity")]
        [ScriptAlias("Repository")]
        [DisplayName("Repository name")]
        [PlaceholderText("Use repository from repository connection")]
        public string RepositoryName { get; set; }

        /// <summary>
        /// The repository connection with the identity properties that are set here in place of its own.
        /// </summary>
        protected GitServiceRepository WithIdentity(GitServiceRepository repository)
        {
            repository.UserName = AH.CoalesceString(this.UserName, repository.UserName);
            repository.Password = this.Password ?? repository.Password;
            repository.NamespaceName = AH.CoalesceString(this.NamespaceName, repository.NamespaceName);
            repository.RepositoryName = AH.CoalesceString(this.RepositoryName, repository.RepositoryName);
            return repository;
        }
    }
}
