// The short host program (bmhost): user directory providers, asked as the server asks them at sign-in and on its
// security pages.
using System.IO;
using Privobex.BuildMaster.Extensibility.Providers;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>users TYPE [Prop=Value ...] find|login|group NAME [PASSWORD]: a user with its groups and what a search for
    /// the name finds; a login check; or a group with its members.</summary>
    private static int Users(HostOptions options, string[] args, TextWriter output)
    {
        int i = 1;
        while (i < args.Length && args[i].Contains('='))
            i++;
        if (i + 1 >= args.Length)
            throw new ArgumentException("usage: users TYPE [Prop=Value ...] find|login|group NAME [PASSWORD]");
        var provider = (UserDirectoryProviderBase)Activator.CreateInstance(FindComponent<UserDirectoryProviderBase>(args[0]));
        SetProperties(provider, args.Skip(1).Take(i - 1));
        CreateContext(options);
        string name = args[i + 1];
        switch (args[i].ToLowerInvariant())
        {
            case "find":
                var user = provider.GetUser(name);
                output.WriteLine(user == null ? $"No user {name}." : Describe(user));
                output.WriteLine("Users found: " + string.Join(", ", provider.FindUsers(name).Select(u => u.UserName)));
                output.WriteLine("Groups found: " + string.Join(", ", provider.FindGroups(name).Select(g => g.Name)));
                break;
            case "login":
                user = provider.GetUser(name, i + 2 < args.Length ? args[i + 2] : null);
                output.WriteLine(user == null ? $"Login refused for {name}." : "Login accepted: " + Describe(user));
                break;
            case "group":
                var group = provider.GetGroup(name);
                if (group == null)
                {
                    output.WriteLine($"No group {name}.");
                    break;
                }
                output.WriteLine($"Group {group.Name}:");
                foreach (var member in provider.GetUsersInGroup(group.Name))
                    output.WriteLine("  " + Describe(member));
                break;
            default:
                throw new ArgumentException("users: find, login or group, not " + args[i]);
        }
        SaveData(options);
        return 0;
    }

    private static string Describe(UserInfo user) =>
        $"{user.UserName} ({user.DisplayName}, {user.EmailAddress}) groups: {string.Join(", ", user.Groups)}";
}
