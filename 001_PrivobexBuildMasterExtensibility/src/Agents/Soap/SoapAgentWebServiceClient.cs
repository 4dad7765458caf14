/*
 * Calls a remote agent's ExecuteAgentCommand SOAP operation over HTTP. The constructor fixes the
 * endpoint and the two SOAP headers, and each call sends the command XML with those headers and
 * returns the typed CommandResult. Every failure passes through SoapExceptionWrapper before it
 * reaches the caller.
 */
using System;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Web.Services.Description;
using System.Xml.Serialization;
using Privobex.BuildMaster.Web;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [WebServiceBinding(Name = "AgentWebServiceSoap", Namespace = Namespace)]
    internal sealed class SoapAgentWebServiceClient : SoapHttpClientProtocol, ISoapAgentWebService
    {
        public const string Namespace = "http://privobex.com/webservices/BuildMaster/agentWebService";

        public SecurityTokenSoapHeader SecurityToken { get; set; }
        public ProtocolVersionSoapHeader ProtocolVersion { get; set; }

        public SoapAgentWebServiceClient(string url, string securityToken)
        {
            // The SoapHeader attributes on ExecuteAgentCommand read both headers from these
            // properties, so both must be set before any call.
            this.ProtocolVersion = new ProtocolVersionSoapHeader { Value = "2" };
            this.SecurityToken = new SecurityTokenSoapHeader { Value = securityToken };
            this.Url = url;
            // A timeout of int.MaxValue milliseconds keeps the client from cutting off a
            // long-running command.
            this.Timeout = int.MaxValue;
        }

        [SoapHeader("SecurityToken", Direction = SoapHeaderDirection.In)]
        [SoapHeader("ProtocolVersion", Direction = SoapHeaderDirection.In)]
        [SoapDocumentMethodAttribute("http://privobex.com/webservices/BuildMaster/agentWebService/ExecuteAgentCommand", RequestNamespace = Namespace, ResponseNamespace = Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public CommandResult ExecuteAgentCommand(string commandXml)
        {
            try
            {
                var results = this.Invoke("ExecuteAgentCommand", new object[] { commandXml });
                // Invoke returns the response parts as an array, and index 0 holds the method's
                // return value.
                return((CommandResult)(results[0]));
            }
            catch (Exception ex)
            {
                throw SoapExceptionWrapper.UnwrapException(ex);
            }
        }
    }
}
