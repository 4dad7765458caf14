/*
 * Looks up users and groups across every domain of the current Active Directory forest by querying
 * the forest's global catalog. Single-object lookups first translate the account name to a Windows
 * security identifier. They then search the catalog for the object carrying that objectSid,
 * optionally binding with the caller's password so that a failed bind counts as a rejected login.
 * Substring searches escape the user's text, build an LDAP filter from the configurable attribute
 * names and materialize the results before the searcher is disposed. Returned users load their
 * group names lazily, with a second catalog query on the configured user-name attribute the first
 * time Groups is read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Providers.UserDirectory
{
    [ProviderProperties("Active Directory (LDAP) - Multiple Domains", "A directory provider that connects to Active Directory or another LDAP store, and accepts users from multiple domains.")]
    public sealed class LdapMultipleDomainUserDirectoryProvider : UserDirectoryProviderBase
    {
        /// <summary>
        /// Default attribute names and base filters, which a persisted configuration can replace;
        /// UserNamePropertyName is also copied onto each returned user and used again when that
        /// user's groups are looked up.
        /// </summary>
        public LdapMultipleDomainUserDirectoryProvider()
        {
            UserNamePropertyName = "userPrincipalName";
            DisplayNamePropertyName = "displayName";
            EmailAddressPropertyName = "mail";
            GroupNamesPropertyName = "memberOf";
            UsersFilterBase = "(objectCategory=user)";
            GroupFilterBase = "(objectCategory=group)";
        }

        [Persistent]
        [DisplayName("Search Root Path")]
        public string SearchRootPath { get; set; }
        [Persistent]
        [DisplayName("UserName Property Name")]
        [Description("The LDAP property name that maps to UserInfo.UserName")]
        public string UserNamePropertyName { get; set; }
        [Persistent]
        [DisplayName("DisplayName Property Name")]
        [Description("The LDAP property name that maps to UserInfo.DisplayName")]
        public string DisplayNamePropertyName { get; set; }
        [Persistent]
        [DisplayName("EmailAddress Property Name")]
        [Description("The LDAP property name that maps to UserInfo.EmailAddress")]
        public string EmailAddressPropertyName { get; set; }
        [Persistent]
        [DisplayName("GroupNames Property Name")]
        [Description("The LDAP property name that maps to UserInfo.GroupNames")]
        public string GroupNamesPropertyName { get; set; }
        [Persistent]
        [DisplayName("Users Filter Base")]
        public string UsersFilterBase { get; set; }
        [Persistent]
        [DisplayName("Group Filter Base")]
        public string GroupFilterBase { get; set; }

        /// <summary>
        /// Returns null when the name cannot be translated to a SID or when no object matching the
        /// users base filter has that SID; the search binds as the current process identity.
        /// </summary>
        public override UserInfo GetUser(string userName)
        {
            var user = FindObjectByAccountName(userName, this.UsersFilterBase);
            if (user == null)
                return null;
            else
                return CreateUserFromSearchResult(user);
        }
        /// <summary>
        /// The password binds to the global catalog as this user, so a wrong password makes the
        /// search throw and FindObjectByAccountName turns that into null.
        /// </summary>
        public override UserInfo GetUser(string userName, string password)
        {
            var user = FindObjectByAccountName(userName, this.UsersFilterBase, password);
            if (user == null)
                return null;
            else
                return CreateUserFromSearchResult(user);
        }
        /// <summary>
        /// Groups are found by SID too, so groupName must be an account name that NTAccount can
        /// resolve; the result is the object's 'name' attribute, or null when that attribute has no
        /// value.
        /// </summary>
        public override GroupInfo GetGroup(string groupName)
        {
            var group = FindObjectByAccountName(groupName, this.GroupFilterBase);
            if (group == null || group.Properties["name"].Count == 0)
                return null;
            else
                return new GroupInfo(group.Properties["name"][0].ToString());
        }

        public override IEnumerable<UserInfo> FindUsers(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
                return Enumerable.Empty<UserInfo>();

            // Escaping before formatting keeps characters such as '*' or ')' in the input from
            // changing the structure of the filter.
            searchText = EscapeFilterValue(searchText);

            using (var gcSearcher = CreateGlobalCatalogSearcher())
            {
                // With the default attribute names and searchText 'jo', the three format steps
                // yield (&(objectCategory=user)(|(displayName=jo*)(userPrincipalName=jo*))), a
                // prefix match on either attribute.
                var query = string.Format("({0}={1}*)", this.UserNamePropertyName, searchText);
                query = string.Format("(|({0}={1}*){2})", this.DisplayNamePropertyName, searchText, query);
                query = string.Format("(&{0}{1})", this.UsersFilterBase, query);

                gcSearcher.Filter = query;
                // ToList runs the search inside the using block; a lazily enumerated sequence
                // would otherwise be read after the searcher was disposed.
                return gcSearcher.FindAll().Cast<SearchResult>().Select(sr => this.CreateUserFromSearchResult(sr)).ToList();
            }
        }
        public override IEnumerable<GroupInfo> FindGroups(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
                return Enumerable.Empty<GroupInfo>();

            searchText = EscapeFilterValue(searchText);

            using (var searcher = CreateGlobalCatalogSearcher())
            {
                // Matches groups whose CN starts with the escaped text; results without a 'name'
                // value come back null from CreateGroupFromSearchResult and are filtered out.
                var filter = string.Format("(&{0}(CN={1}*))", GroupFilterBase, searchText);
                searcher.Filter = filter;
                return searcher.FindAll().Cast<SearchResult>().Select(sr => this.CreateGroupFromSearchResult(sr)).Where(g => g != null).ToList();
            }
        }
        public override IEnumerable<UserInfo> GetUsersInGroup(string groupName)
        {
            return new UserInfo[0];
        }

        private GroupInfo CreateGroupFromSearchResult(SearchResult sr)
        {
            if (sr.Properties["name"].Count == 0)
                return null;

            return new GroupInfo(sr.Properties["name"][0].ToString());
        }
        private LdapMultiDomainUserInfo CreateUserFromSearchResult(SearchResult sr)
        {
            return new LdapMultiDomainUserInfo(
                GetSearchResultProperty(sr, this.UserNamePropertyName),
                GetSearchResultProperty(sr, this.DisplayNamePropertyName),
                GetSearchResultProperty(sr, this.EmailAddressPropertyName)
                ) { UserNameProperty = this.UserNamePropertyName };
        }
        /// <summary>
        /// Explicit credentials are used only when both userName and password are non-null;
        /// otherwise the entry binds as the current process identity. Each call looks up the
        /// current forest again and returns a new searcher that the caller must dispose.
        /// </summary>
        private static System.DirectoryServices.DirectorySearcher CreateGlobalCatalogSearcher(string userName = null, string password = null)
        {
            if (userName == null || password == null)
                return new System.DirectoryServices.DirectorySearcher(
                    new System.DirectoryServices.DirectoryEntry("GC://" + System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest().Name)
                );
            else
                return new System.DirectoryServices.DirectorySearcher(
                    new System.DirectoryServices.DirectoryEntry("GC://" + System.DirectoryServices.ActiveDirectory.Forest.GetCurrentForest().Name, userName, password)
                );
        }
        /// <summary>
        /// Reads only the first value of a possibly multi-valued attribute and returns an empty
        /// string, never null, when the attribute is absent.
        /// </summary>
        private static string GetSearchResultProperty(SearchResult sr, string propName)
        {
            if (sr.Properties[propName].Count == 0)
                return string.Empty;

            return sr.Properties[propName][0].ToString();
        }
        /// <summary>
        /// Applies LDAP filter escaping: each backslash, '*', '(', ')' and NUL becomes a backslash
        /// followed by two lowercase hex digits, so 'a*(b)' becomes 'a\2a\28b\29'.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            var buffer = new StringBuilder();
            foreach (var c in value)
            {
                if (c == '\\' || c == '*' || c == '(' || c == ')' || c == '\0')
                    buffer.Append('\\').Append(((int)c).ToString("x2"));
                else
                    buffer.Append(c);
            }

            return buffer.ToString();
        }

        [Conditional("DEBUG")]
        private static void DebugProperties(SearchResult sr)
        {
            var properties = new Dictionary<string, string>();
            foreach (var prop in sr.Properties.PropertyNames)
            {
                var propName = prop.ToString();
                properties.Add(propName, GetSearchResultProperty(sr, propName));
            }
        }

        /// <summary>
        /// Resolves a Windows account name to its SID string; a name that cannot be mapped returns
        /// null instead of throwing, while other failures propagate.
        /// </summary>
        private static string GetAccountSid(string accountName)
        {
            var ntAccount = new System.Security.Principal.NTAccount(accountName);
            try
            {
                return ntAccount.Translate(typeof(System.Security.Principal.SecurityIdentifier)).ToString();
            }
            catch (System.Security.Principal.IdentityNotMappedException)
            {
                return null;
            }
        }
        /// <summary>
        /// The account name reaches the filter only as the SID string, so it needs no filter
        /// escaping, and it doubles as the bind user name when a password is given. Binding is
        /// deferred to FindOne, where a DirectoryServicesCOMException yields null if a password was
        /// supplied but is rethrown for a plain lookup.
        /// </summary>
        private SearchResult FindObjectByAccountName(string accountName, string additionalFilter, string password = null)
        {
            using (var gcSearcher = CreateGlobalCatalogSearcher(accountName, password))
            {
                var userNameSid = GetAccountSid(accountName);
                if (userNameSid == null)
                    return null;

                gcSearcher.Filter = string.Format("(&{0}(objectSid={1}))", additionalFilter, userNameSid);
                try
                {
                    return gcSearcher.FindOne();
                }
                catch (DirectoryServicesCOMException)
                {
                    if (password == null)
                        throw;
                    return null;
                }
            }
        }

        /// <summary>
        /// User record whose group list is fetched from the global catalog only on the first read
        /// of Groups, then cached by the Lazy for the object's lifetime.
        /// </summary>
        private sealed class LdapMultiDomainUserInfo : UserInfo
        {
            private Lazy<IEnumerable<string>> groups;
            /// <summary>
            /// Set by CreateUserFromSearchResult to the provider's configured attribute, so the
            /// group lookup searches the same attribute that produced UserName.
            /// </summary>
            internal string UserNameProperty = "userPrincipalName";
            public LdapMultiDomainUserInfo(string userName, string displayName, string emailAddress)
                : base(userName, displayName, emailAddress)
            {
                this.groups = new Lazy<IEnumerable<string>>(this.GetAllGroups);
            }

            public override IEnumerable<string> Groups
            {
                get { return this.groups.Value; }
            }

            private IEnumerable<string> GetAllGroups()
            {
                return GetGroupNames(this.UserName);
            }
            /// <summary>
            /// Looks the user up again by that attribute and returns only the groups listed
            /// directly in memberOf, without following nested membership; an empty name returns an
            /// empty sequence without a query.
            /// </summary>
            private IEnumerable<string> GetGroupNames(string userPrincipalName)
            {
                if (string.IsNullOrEmpty(userPrincipalName))
                    return Enumerable.Empty<string>();

                var currentUser = userPrincipalName = EscapeFilterValue(userPrincipalName);

                using (var gcSearcher = CreateGlobalCatalogSearcher())
                {
                    gcSearcher.Filter = string.Format("({0}={1})", this.UserNameProperty, currentUser);

                    var result = gcSearcher.FindOne();
                    if (result == null)
                        return Enumerable.Empty<string>();
                    else
                        return ExtractGroupNames(result);
                }
            }
            /// <summary>
            /// Each memberOf value is a distinguished name. It is split on unescaped commas, and
            /// every component whose type is exactly 'CN' contributes its unescaped value, so
            /// CN=Build\, Team,OU=Groups,DC=example,DC=com gives 'Build, Team'. The HashSet drops
            /// duplicates and keeps no order.
            /// </summary>
            private static IEnumerable<string> ExtractGroupNames(SearchResult result)
            {
                if (result == null || !result.Properties.Contains("memberof"))
                    return Enumerable.Empty<string>();

                var groups = new HashSet<string>();
                foreach (var prop in result.Properties["memberof"])
                {
                    var g = prop.ToString();
                    var members = LdapSplitRegex.Split(g);
                    foreach (var elem in members)
                    {
                        var x = elem.Split('=');
                        if (x[0] == "CN")
                        {
                            var groupName = LdapUnescapeRegex.Replace(x[1], "$1");
                            groups.Add(groupName);
                        }
                    }
                }

                return groups;
            }
        }

        private static readonly Regex LdapEscapeRegex = new Regex(@"[,\\#+<>;""=]", RegexOptions.Compiled);
        /// <summary>
        /// Captures the character after a backslash, so replacing with $1 removes the escape and
        /// turns '\,' into ','.
        /// </summary>
        private static readonly Regex LdapUnescapeRegex = new Regex(@"\\([,\\#+<>;""=])", RegexOptions.Compiled);
        /// <summary>
        /// The negative lookbehind splits only on commas that are not escaped with a backslash.
        /// </summary>
        private static readonly Regex LdapSplitRegex = new Regex(@"(?<!\\),", RegexOptions.Compiled);
    }
}
