// The short host program (bmhost): the SOAP agent program's stand-in, a loopback HTTP listener that reads each SOAP call of
// the plug-in's client (agent.asmx, ExecuteAgentCommand) and hands its command to the plug-in's own SoapAgentCommand.
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Privobex.BuildMaster;
using Privobex.BuildMaster.Extensibility.Agents.Soap;
using Privobex.Serialization;

namespace Privobex.Host;

public static partial class BmHost
{
    private const string SoapNamespace = "http://privobex.com/webservices/BuildMaster/agentWebService";

    /// <summary>agent-service soap --port N [--token T] [--bin DIR]: serves the SOAP agent on 127.0.0.1 until the process ends.</summary>
    private static int SoapAgentService(string[] args, TextWriter output)
    {
        var o = VerbOptions(args.Skip(1));
        if (AH.ParseInt(o["port"]) is not int port)
            throw new ArgumentException("usage: agent-service soap --port N [--token T] [--bin DIR]");

        var host = new AgentServiceHost(o["bin"] ?? Path.Combine(Path.GetTempPath(), "bmhost", "agent-bin"));
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        output.WriteLine($"listening on http://127.0.0.1:{port}/agent.asmx");
        output.Flush();
        while (true)
        {
            var context = listener.GetContext();
            Task.Factory.StartNew(() => ServeSoapCall(context, new SoapAgentWebService(host, o["token"])), TaskCreationOptions.LongRunning);
        }
    }

    /// <summary>Reads the envelope's security token header and commandXml, and answers with the CommandResult as the client's proxy reads it.</summary>
    private static void ServeSoapCall(HttpListenerContext context, SoapAgentWebService service)
    {
        using var response = context.Response;
        var request = XDocument.Load(context.Request.InputStream);
        XElement Find(XContainer parent, string name) => parent?.Descendants().FirstOrDefault(e => e.Name.LocalName == name);
        service.SecurityToken = new SecurityTokenSoapHeader { Value = (string)Find(Find(request, "SecurityTokenSoapHeader"), "Value") };
        var result = service.ExecuteAgentCommand((string)Find(request, "commandXml"));

        response.ContentType = "text/xml; charset=utf-8";
        using var writer = XmlWriter.Create(response.OutputStream, new XmlWriterSettings { Encoding = new UTF8Encoding(false) });
        writer.WriteStartElement("soap", "Envelope", "http://schemas.xmlsoap.org/soap/envelope/");
        writer.WriteStartElement("soap", "Body", "http://schemas.xmlsoap.org/soap/envelope/");
        writer.WriteStartElement("ExecuteAgentCommandResponse", SoapNamespace);
        writer.WriteStartElement("ExecuteAgentCommandResult", SoapNamespace);
        ((IXmlSerializable)result).WriteXml(writer);
        writer.WriteEndDocument();
    }
}

/// <summary>The agent side of the web service: runs each command with the agent program's folder, lock and core update.</summary>
public sealed class SoapAgentWebService : ISoapAgentWebServiceHost
{
    private readonly AgentServiceHost host;
    private readonly string token;

    public SoapAgentWebService(AgentServiceHost host, string token)
    {
        this.host = host;
        this.token = token;
    }

    public SecurityTokenSoapHeader SecurityToken { get; set; }
    public ProtocolVersionSoapHeader ProtocolVersion { get; set; }

    /// <summary>The command's result as base64 text (empty for null), or the exception it raised; a wrong token is refused.</summary>
    public CommandResult ExecuteAgentCommand(string commandXml)
    {
        try
        {
            if (!string.IsNullOrEmpty(this.token) && this.SecurityToken?.Value != this.token)
                throw new UnauthorizedAccessException("Invalid security token.");
            var result = ((SoapAgentCommand)Persistence.DeserializeFromPersistedObjectXml(commandXml)).Execute(this);
            return new CommandResult { Result = result == null ? "" : Persistence.SerializeToBase64String(result) };
        }
        catch (Exception ex)
        {
            return new CommandResult(ex);
        }
    }

    public string GetBaseWorkingDirectory() => CoreConfig.BaseWorkingDirectory;
    public string GetBinPath() => this.host.GetBinPath();
    public string GetPlatform() => this.host.GetPlatform();
    public bool IsLocked() => this.host.IsLocked();
    public void Lock() => this.host.Lock();
    public void Unlock() => this.host.Unlock();
    public void Restart() => this.host.Restart();
    public void CommitCoreUpdate() => this.host.CommitCoreUpdate();
}
