// The short host program (bmhost): a server event raised with its details and handed, as the server does, to each
// notifier or trigger (store table Notifiers) and event listener (EventListeners) that subscribes to it.
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Events;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Notifiers;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>event CODE [Detail=Value ...]: raises the event (details converted to the event's detail types) and runs
    /// each subscribed notifier (rows of Notifiers: Notifier_Id, Notifier_Type, Owner_User_Name, Configuration {Property: value})
    /// and event listener (rows of EventListeners: EventListener_Id, EventListener_Type, Owner_User_Name, Configuration);
    /// prints for each its description and what it did: its log, the mail it wrote (--mail folder), or the error it raised.</summary>
    private static int Event(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: event CODE [Detail=Value ...]");
        CreateContext(options);
        var eventType = EventTypes.FromCode(args[0]);
        var details = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in Pairs(args.Skip(1)))
        {
            var detail = eventType.Details.FirstOrDefault(d => string.Equals(d.Name, pair.Key, StringComparison.OrdinalIgnoreCase));
            if (detail.Name == null)
                throw new ArgumentException($"{eventType.EventCode} has no detail {pair.Key}.");
            details[detail.Name] = Convert.ChangeType(pair.Value, detail.Type, CultureInfo.InvariantCulture);
        }

        int ran = 0, failed = 0;
        foreach (JObject row in DB.Table("Notifiers"))
        {
            var notifier = (NotifierBase)Activator.CreateInstance(FindComponent<NotifierBase>((string)row["Notifier_Type"]));
            SetProperties(notifier, Configuration(row));
            if (!notifier.Events.Any(e => e.EventCode == eventType.EventCode))
                continue;
            ran++;
            output.WriteLine($"Notifier #{row["Notifier_Id"]} {notifier.GetType().Name}: {notifier}");
            failed += RunSubscriber(() => notifier.EventOccured(new NotificationContext(eventType, details, (string)row["Owner_User_Name"])), options["mail"], output);
        }

        var occurrence = BuildMasterEvent.Create(eventType, details);
        foreach (JObject row in DB.Table("EventListeners"))
        {
            var listener = (EventListenerBase)Activator.CreateInstance(FindComponent<EventListenerBase>((string)row["EventListener_Type"]));
            SetProperties(listener, Configuration(row));
            listener.GetType().GetProperty("OwnerUsername")?.SetValue(listener, (string)row["Owner_User_Name"]);
            if (!listener.GetEventTypes().Contains(eventType.EventCode, StringComparer.OrdinalIgnoreCase))
                continue;
            ran++;
            var description = listener.GetType().GetMethod("GetCustomDescription", Type.EmptyTypes).Invoke(listener, null)
                ?? listener.GetType().GetCustomAttribute<DisplayNameAttribute>()?.DisplayName;
            output.WriteLine($"Event listener #{row["EventListener_Id"]} {listener.GetType().Name}: {description}");
            listener.MessageLogged += (_, m) => output.WriteLine($"  {m.Level}: {m.Message}");
            failed += RunSubscriber(() => listener.EventOccurred(occurrence), options["mail"], output);
        }

        if (ran == 0)
            output.WriteLine($"Nothing subscribes to {eventType.EventCode}.");
        SaveData(options);
        return failed == 0 ? 0 : 1;
    }

    /// <summary>The row's Configuration as Name=Value pairs (lists comma-separated).</summary>
    private static Dictionary<string, string> Configuration(JObject row) => ((JObject)row["Configuration"] ?? new JObject()).Properties()
        .ToDictionary(p => p.Name, p => p.Value is JArray list ? string.Join(",", list) : (string)p.Value);

    /// <summary>Runs a subscriber; prints the mails it wrote to the pickup folder and its error, or done. 1 when it failed.</summary>
    private static int RunSubscriber(Action run, string mailFolder, TextWriter output)
    {
        string[] Mails() => mailFolder != null && Directory.Exists(mailFolder) ? Directory.GetFiles(mailFolder) : new string[0];
        var before = Mails();
        string error = null;
        try
        {
            run();
        }
        catch (Exception ex)
        {
            error = (ex is TargetInvocationException t ? t.InnerException : ex).Message;
        }
        var mails = Mails().Except(before).ToList();
        foreach (var mail in mails)
            output.WriteLine("  mail: " + mail);
        if (error != null || mails.Count == 0)
            output.WriteLine("  " + (error == null ? "done" : "error: " + error));
        return error == null ? 0 : 1;
    }
}
