/*
 * Reads users and groups from a single Active Directory domain, or from the subtree named by
 * SearchRootPath when it is set, through DirectorySearcher queries keyed on the configured
 * attribute names. Every value taken from the caller is escaped before it enters an LDAP filter.
 * User queries pass through CreateUserDirectorySearcher, which adds the users base filter, sorting
 * and the three attributes read back into UserInfo. Password checks bind to the directory with the
 * supplied credentials and treat a failure as no user. Group membership is expanded recursively:
 * downward through 'member' for GetUsersInGroup, and upward through 'memberOf' when a returned
 * user's Groups are first read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Providers.UserDirectory
{
    /// <summary>
    /// A user directory provider that gets users and groups from an Active Directory (LDAP) domain.
    /// </summary>
    [ProviderProperties("Active Directory (LDAP)", "A directory provider that connects to Active Directory or another LDAP store.")]
    public sealed class LdapUserDirectoryProvider : UserDirectoryProviderBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="LdapUserDirectoryProvider"/> class.
        /// </summary>
        public LdapUserDirectoryProvider()
        {
            // Defaults for a single domain keyed on sAMAccountName; GetUsersInGroup and the
            // group-name walk query sAMAccountName directly whatever UserNamePropertyName holds.
            this.UserNamePropertyName = "sAMAccountName";
            this.DisplayNamePropertyName = "displayName";
            this.EmailAddressPropertyName = "mail";
            this.GroupNamesPropertyName = "memberOf";
            this.UsersFilterBase = "(objectCategory=user)";
            this.GroupFilterBase = "(objectCategory=group)";
        }

        /// <summary>
        /// Gets or sets a value indicating the LDAP path to the node in the
        /// Active Directory tree where users can be searched for.</summary>
        [Persistent]
        [DisplayName("Search Root Path")]
        public string SearchRootPath { get; set; }
        /// <summary>
        /// Gets the name of the LDAP property containing the user's username.
        /// </summary>
        /// <remarks>
        /// This property's value will be stored as <see cref="UserInfo.UserName"/>.
        /// </remarks>
        [Persistent]
        [DisplayName("UserName Property Name")]
        [Description("The LDAP property name that maps to UserInfo.UserName")]
        public string UserNamePropertyName { get; set; }
        /// <summary>
        /// Gets the name of the LDAP property containing the user's display name.
        /// </summary>
        /// <remarks>
        /// This property's value will be stored as <see cref="UserInfo.DisplayName"/>.
        /// </remarks>
        [Persistent]
        [DisplayName("DisplayName Property Name")]
        [Description("The LDAP property name that maps to UserInfo.DisplayName")]
        public string DisplayNamePropertyName { get; set; }
        /// <summary>
        /// Gets the name of the LDAP property containing the user's email address.
        /// </summary>
        /// <remarks>
        /// This property's value will be stored as <see cref="UserInfo.EmailAddress"/>.
        /// </remarks>
        [Persistent]
        [DisplayName("EmailAddress Property Name")]
        [Description("The LDAP property name that maps to UserInfo.EmailAddress")]
        public string EmailAddressPropertyName { get; set; }
        /// <summary>
        /// Gets the name of the LDAP property containing the user's group names.
        /// </summary>
        /// <remarks>
        /// This property's value will NOT be stored as <see cref="UserInfo.Groups"/>, since this provider contains
        /// a custom implementation.
        /// </remarks>
        [Persistent]
        [DisplayName("GroupNames Property Name")]
        [Description("The LDAP property name that maps to UserInfo.GroupNames")]
        public string GroupNamesPropertyName { get; set; }
        /// <summary>
        /// Gets or sets a value indicating the base filter for user searches.
        /// </summary>
        [Persistent]
        [DisplayName("Users Filter Base")]
        public string UsersFilterBase { get; set; }
        /// <summary>
        /// Gets or sets a value indicating the base filter for group searches.
        /// </summary>
        [Persistent]
        [DisplayName("Group Filter Base")]
        public string GroupFilterBase { get; set; }

        /// <summary>
        /// Always reports the provider as available; reachability is checked separately by
        /// ValidateConnection.
        /// </summary>
        public override bool IsAvailable()
        {
            return true;
        }
        /// <summary>
        /// Validates the provider configuration by trying to connect to the server.
        /// </summary>
        /// <exception cref="ApplicationException">Thrown if the connection test an authentication error message is contained within this exception.</exception>
        public override void ValidateConnection()
        {
            try
            {
                // DirectoryEntry binds lazily, so reading Name is what forces the connection and
                // raises a COMException for a bad path or server.
                var searchRoot = new System.DirectoryServices.DirectoryEntry(this.SearchRootPath);
                var name = searchRoot.Name;
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                // Only the message for a non-empty path uses {1}; string.Format ignores the extra
                // argument in the other message.
                throw new System.ApplicationException(
                    string.Format(
                        string.IsNullOrEmpty(this.SearchRootPath)
                            ? "Could not connect to the Directory. Setting a Search Root path may help. The error message returned from LDAP was '{0}'."
                            : "Could not connect to the '{1}' Search Root in the Directory. Changing the Search Root may help. The error message returned from LDAP was '{0}'.",
                        ex.Message,
                        this.SearchRootPath),
                    ex);
            }
        }
        /// <summary>
        /// Returns user information about the specified user in the current
        /// LDAP domain, if the current user has sufficient permissions to
        /// query the domain.
        /// </summary>
        /// <param name="userName">Name of the user to retrieve.</param>
        /// <returns>Returns a <see cref="UserInfo"/> object containing the
        /// user's retrieved information if found in domain; otherwise null.
        /// </returns>
        public override UserInfo GetUser(string userName)
        {
            // With the default attribute, 'jdoe' becomes the filter
            // (&(sAMAccountName=jdoe)(objectCategory=user)) once CreateUserDirectorySearcher wraps
            // it.
            userName = EscapeFilterValue(userName);

            using (var searcher = this.CreateUserDirectorySearcher(this.UserNamePropertyName + "=" + userName))
            {
                var result = searcher.FindOne();
                if (result == null)
                    return null;
                else
                    return this.CreateUserFromSearchResult(result);
            }
        }
        /// <summary>
        /// Returns user information about the specified user in the current
        /// LDAP domain using the specified credentials.
        /// </summary>
        /// <param name="userName">Name of the user to retrieve.</param>
        /// <param name="password">Password for the user.</param>
        /// <returns>
        /// Returns a <see cref="UserInfo"/> object containing the user's
        /// information if the credentials was validated; otherwise null.
        /// </returns>
        public override UserInfo GetUser(string userName, string password)
        {
            // The name is escaped two ways: filter escaping for the search, and a backslash before
            // DN special characters such as ',' and '+' for the bind user name, so 'a,b' binds as
            // 'a\,b' but is searched as 'a,b'.
            var filterUserName = EscapeFilterValue(userName);
            userName = LdapEscapeRegex.Replace(userName, @"\$0");

            // The entry binds with the caller's credentials, deferred until FindOne. Unlike
            // GetUser(string), this searcher adds no users base filter and no attribute list.
            using (var searchRoot = new DirectoryEntry(Util.NullIf(this.SearchRootPath, string.Empty), userName, password))
            using (var searcher = new DirectorySearcher(searchRoot, this.UserNamePropertyName + "=" + filterUserName))
            {
                try
                {
                    var result = searcher.FindOne();
                    if (result == null)
                        return null;

                    return this.CreateUserFromSearchResult(result);
                }
                catch (DirectoryServicesCOMException)
                {
                    // Password is incorrect or user is not within the current search root
                    return null;
                }
            }
        }
        /// <summary>
        /// Returns information about the specified group in the current
        /// LDAP domain, if it exists.
        /// </summary>
        /// <param name="groupName">Name of the group to search for.</param>
        /// <returns>
        /// Returns a <see cref="GroupInfo"/> object containing information about
        /// the requested group if it could be retrieved; otherwise null.
        /// </returns>
        public override GroupInfo GetGroup(string groupName)
        {
            // Empty names return null before any query; otherwise the filter is an exact CN match,
            // for example (&(objectCategory=group)(CN=Builders)).
            if (string.IsNullOrEmpty(groupName))
                return null;

            groupName = EscapeFilterValue(groupName);

            var filter = string.Format("(&{0}(CN={1}))", this.GroupFilterBase, groupName);
            // Without SearchRootPath the searcher keeps its default search root.
            using (var searcher = new DirectorySearcher())
            {
                if (!string.IsNullOrEmpty(this.SearchRootPath))
                    searcher.SearchRoot = new DirectoryEntry(this.SearchRootPath);
                searcher.Filter = filter;

                var result = searcher.FindOne();
                if (result == null || result.Properties["name"].Count == 0)
                    return null;
                else
                    return new GroupInfo(result.Properties["name"][0].ToString());
            }
        }

        public override IEnumerable<UserInfo> FindUsers(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
                return Enumerable.Empty<UserInfo>();

            searchText = EscapeFilterValue(searchText);

            // For 'jo' the pieces nest to |(mail=jo*)(|(displayName=jo*)(sAMAccountName=jo*)),
            // deliberately without outer parentheses, because CreateUserDirectorySearcher adds
            // them and ANDs the result with the users base filter.
            var userNameQuery = string.Format("({0}={1}*)", this.UserNamePropertyName, searchText);
            var displayNameQuery = string.Format("|({0}={1}*){2}", this.DisplayNamePropertyName, searchText, userNameQuery);
            var query = string.Format("|({0}={1}*)({2})", this.EmailAddressPropertyName, searchText, displayNameQuery);
            var users = new List<UserInfo>();
            // The searcher and the SearchResultCollection are both disposed after the loop, so
            // every user is copied into the list first.
            using (var searcher = this.CreateUserDirectorySearcher(query))
            using (var result = searcher.FindAll())
            foreach (SearchResult sr in result)
            users.Add((UserInfo)this.CreateUserFromSearchResult(sr));
            return users;
        }
        public override IEnumerable<GroupInfo> FindGroups(string searchText)
        {
            if (string.IsNullOrEmpty(searchText))
                return Enumerable.Empty<GroupInfo>();

            searchText = EscapeFilterValue(searchText);

            var groupsQuery = string.Format("(&{0}(CN={1}*))", this.GroupFilterBase, searchText);
            var groups = new List<GroupInfo>();
            using (var searcher = new DirectorySearcher())
            {
                if (!string.IsNullOrEmpty(this.SearchRootPath))
                    searcher.SearchRoot = new DirectoryEntry(this.SearchRootPath);
                searcher.Filter = groupsQuery;
                // Groups come back sorted by name, and results without a name value are skipped.
                searcher.Sort = new SortOption("name", SortDirection.Ascending);
                foreach (SearchResult sr in searcher.FindAll())
                {
                    if (sr.Properties["name"].Count != 0)
                        groups.Add(new GroupInfo(sr.Properties["name"][0].ToString()));
                }
            }

            return groups;
        }
        public override IEnumerable<UserInfo> GetUsersInGroup(string groupName)
        {
            return this.GetUsersInGroupRecursive(groupName);
        }

        private IEnumerable<UserInfo> GetUsersInGroupRecursive(string samAccountName)
        {
            var users = new List<UserInfo>();
            this.GetUsersInGroupRecursive(samAccountName, users, new List<string>(), new List<string>());

            return users;
        }

        private void GetUsersInGroupRecursive(string samAccountName, List<UserInfo> users, List<string> uniqueUserNames, List<string> uniqueGroups)
        {
            if (string.IsNullOrEmpty(samAccountName))
            {
                return;
            }

            using (var searcher = new DirectorySearcher(string.Format("(&(|(objectCategory=user)(objectCategory=group))(sAMAccountName={0}))", EscapeFilterValue(samAccountName))))
            {
                var result = searcher.FindOne();
                if (result != null)
                {
                    if (result.Properties["objectclass"].Contains("group"))
                    {
                        if (!uniqueGroups.Contains(samAccountName) && result.Properties.Contains("member"))
                        {
                            uniqueGroups.Add(samAccountName);
                            foreach (var m in result.Properties["member"])
                            {
                                // Each member entry is disposed once its sAMAccountName has been
                                // read.
                                using (var group = new DirectoryEntry("LDAP://" + m.ToString()))
                                {
                                    if (group.Properties.Contains("samaccountname"))
                                    {
                                        var name = group.Properties["samaccountname"].Value.ToString();
                                        this.GetUsersInGroupRecursive(name, users, uniqueUserNames, uniqueGroups);
                                    }
                                }
                            }
                        }
                    }
                    else if (!uniqueUserNames.Contains(samAccountName))
                    {
                        uniqueUserNames.Add(samAccountName);
                        users.Add((UserInfo)this.CreateUserFromSearchResult(result));
                    }
                }
            }
        }

        /// <summary>
        /// Starts the upward walk with an empty list; an account that is not found yields an empty
        /// list.
        /// </summary>
        private static IEnumerable<string> GetGroupNames(string sAMAccountName)
        {
            var groups = new List<string>();
            GetGroupNames(sAMAccountName, groups);
            return groups;
        }
        /// <summary>
        /// Walks memberOf upward: each CN found is added once and then looked up as a
        /// samAccountName to collect the groups that contain it. The Contains check before
        /// recursing ends cycles and repeats. Names appear in discovery order, with the direct
        /// groups interleaved depth-first with their ancestors.
        /// </summary>
        private static void GetGroupNames(string sAMAccountName, List<string> groupList)
        {
            if (string.IsNullOrEmpty(sAMAccountName))
                return;

            sAMAccountName = EscapeFilterValue(sAMAccountName);

            using (var searcher = new DirectorySearcher(string.Format("(samAccountName={0})", sAMAccountName)))
            {
                var result = searcher.FindOne();
                if (result == null)
                    return;

                foreach (var groupName in ExtractGroupNames(result))
                {
                    if (!groupList.Contains(groupName))
                    {
                        groupList.Add(groupName);
                        GetGroupNames(groupName, groupList);
                    }
                }
            }
        }
        /// <summary>
        /// Splits each memberOf DN on unescaped commas and keeps the unescaped value of every
        /// component typed exactly 'CN', so CN=Dev\+Ops,OU=Groups,DC=example,DC=com gives
        /// 'Dev+Ops'. The list keeps first-seen order and drops duplicates.
        /// </summary>
        private static IEnumerable<string> ExtractGroupNames(SearchResult result)
        {
            if (result == null || !result.Properties.Contains("memberof"))
                return Enumerable.Empty<string>();

            List<string> groups = new List<string>();
            foreach (var prop in result.Properties["memberof"])
            {
                var group = prop.ToString();
                var members = LdapSplitRegex.Split(group);
                foreach (var elem in members)
                {
                    var x = elem.Split('=');
                    if (x[0] == "CN")
                    {
                        var groupName = LdapUnescapeRegex.Replace(x[1], "$1");
                        if (!groups.Contains(groupName))
                            groups.Add(groupName);
                    }
                }
            }

            return groups;
        }
        /// <summary>
        /// Filter escaping as backslash plus two hex digits, so '(' becomes \28 and '\' becomes
        /// \5c, and 'x(y' is sent as 'x\28y'.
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
        /// <summary>
        /// An empty filter searches with the users base filter alone; otherwise the filter is
        /// wrapped in parentheses and ANDed with it. Only the three mapped attributes are
        /// requested, which is all that CreateUserFromSearchResult reads. The caller owns and must
        /// dispose the returned searcher.
        /// </summary>
        private DirectorySearcher CreateUserDirectorySearcher(string filter)
        {
            if (string.IsNullOrEmpty(filter))
                filter = this.UsersFilterBase;
            else
                filter = string.Format("(&({0}){1})", filter, this.UsersFilterBase);

            var searcher = new DirectorySearcher();
            if (!string.IsNullOrEmpty(this.SearchRootPath))
                searcher.SearchRoot = new DirectoryEntry(this.SearchRootPath);
            searcher.Filter = filter;
            searcher.Sort = new SortOption("name", SortDirection.Ascending);
            searcher.PropertiesToLoad.Add(this.UserNamePropertyName);
            searcher.PropertiesToLoad.Add(this.DisplayNamePropertyName);
            searcher.PropertiesToLoad.Add(this.EmailAddressPropertyName);
            return searcher;
        }
        private LdapUserInfo CreateUserFromSearchResult(SearchResult sr)
        {
            // Missing attributes map to empty strings, and multi-valued ones to their first value.
            Func<string, string> getProperty = propName => sr.Properties[propName].Count == 0 ? string.Empty : sr.Properties[propName][0].ToString();

            var userName = getProperty(this.UserNamePropertyName);
            var displayName = getProperty(this.DisplayNamePropertyName);
            var emailAddress = getProperty(this.EmailAddressPropertyName);

            return new LdapUserInfo(userName, displayName, emailAddress);
        }

        /// <summary>
        /// Groups are computed from UserName by GetGroupNames on first access and then cached;
        /// Lazy's default thread-safe mode runs the directory walk at most once per object.
        /// </summary>
        private sealed class LdapUserInfo : UserInfo
        {
            private Lazy<IEnumerable<string>> groups;
            public LdapUserInfo(string userName, string displayName, string emailAddress)
                : base(userName, displayName, emailAddress)
            {
                this.groups = new Lazy<IEnumerable<string>>(this.GetAllGroups);
            }

            public override IEnumerable<string> Groups
            {
                get { return groups.Value; }
            }

            private IEnumerable<string> GetAllGroups()
            {
                return GetGroupNames(this.UserName);
            }
        }

        /// <summary>
        /// Matches characters that must be backslash-escaped in a distinguished-name value;
        /// GetUser(string, string) prefixes each match through $0.
        /// </summary>
        private static readonly Regex LdapEscapeRegex = new Regex(@"[,\\#+<>;""=]", RegexOptions.Compiled);
        /// <summary>
        /// Captures the character after a backslash, so replacing with $1 strips the escape.
        /// </summary>
        private static readonly Regex LdapUnescapeRegex = new Regex(@"\\([,\\#+<>;""=])", RegexOptions.Compiled);
        /// <summary>
        /// Splits a DN only on commas not preceded by a backslash.
        /// </summary>
        private static readonly Regex LdapSplitRegex = new Regex(@"(?<!\\),", RegexOptions.Compiled);
    }
}
