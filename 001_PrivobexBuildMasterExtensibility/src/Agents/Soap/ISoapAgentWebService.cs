/*
 * A SOAP agent service runs a command given as XML and carries security-token and protocol-version
 * headers.
 */
namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    public interface ISoapAgentWebService
    {
        CommandResult ExecuteAgentCommand(string commandXml);

        SecurityTokenSoapHeader SecurityToken { get; set; }
        ProtocolVersionSoapHeader ProtocolVersion { get; set; }
    }
}
