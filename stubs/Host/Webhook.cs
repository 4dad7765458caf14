// The short host program (bmhost): webhooks, handed an HTTP POST as the server hands it the requests to a webhook's URL.
using System.IO;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Tables;
using Privobex.Serialization;
using Privobex.Web;
using WebhookBase = Privobex.BuildMaster.Webhooks.Webhook;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>webhook NAME --body FILE [Header=Value ...]: posts the file to the webhook of the Webhooks table with that
    /// name, id or type (its Webhook_Configuration is the webhook's persisted-object XML); prints the HTTP answer and the
    /// builds it started with their variables. The store is saved only when the webhook answers 200.</summary>
    private static int Webhook(HostOptions options, string[] args, TextWriter output)
    {
        int body = Array.IndexOf(args, "--body");
        if (args.Length == 0 || body < 1 || body + 1 >= args.Length)
            throw new ArgumentException("usage: webhook NAME --body FILE [Header=Value ...]");
        CreateContext(options);
        var row = DB.Rows<Webhooks_Extended>("Webhooks").Select(w => (Row: w, Hook: (WebhookBase)Persistence.DeserializeFromPersistedObjectXml(w.Webhook_Configuration)))
            .FirstOrDefault(w => Is(args[0], w.Row.Webhook_Name, w.Row.Webhook_Id) || string.Equals(args[0], w.Hook.GetType().Name, StringComparison.OrdinalIgnoreCase));
        if (row.Row == null)
            throw new ArgumentException("No such webhook: " + args[0]);

        var request = new AhHttpRequest { HttpMethod = "POST", InputStream = new MemoryStream(File.ReadAllBytes(args[body + 1])) };
        foreach (var header in Pairs(args.Skip(1).Where((a, i) => i + 1 != body && i + 1 != body + 1)))
            request.Headers[header.Key] = header.Value;
        int lastExecution = DB.Table("Executions").Select(e => (int?)e["Execution_Id"] ?? 0).DefaultIfEmpty(0).Max();
        try
        {
            row.Hook.ProcessRequestAsync(new AhHttpContext(request), row.Row).GetAwaiter().GetResult();
        }
        catch (HttpException ex)
        {
            output.WriteLine($"HTTP {ex.StatusCode}: {ex.Message}");
            return 1;
        }

        output.WriteLine("HTTP 200");
        foreach (var execution in DB.Table("Executions").Where(e => (int?)e["Execution_Id"] > lastExecution))
        {
            var build = DB.Builds_GetBuildById((int?)execution["Build_Id"]);
            output.WriteLine($"created: build {build?.Build_Number} of release {build?.Release_Number} (execution {execution["Execution_Id"]}{(execution["Plan_Name"] != null ? ", plan " + execution["Plan_Name"] : "")})");
            foreach (var variable in DB.Table("ExecutionVariables").Where(v => (int?)v["Execution_Id"] == (int?)execution["Execution_Id"]))
                output.WriteLine($"{variable["Variable_Name"]} = {variable["Variable_Value"]}");
        }
        SaveData(options);
        return 0;
    }
}
