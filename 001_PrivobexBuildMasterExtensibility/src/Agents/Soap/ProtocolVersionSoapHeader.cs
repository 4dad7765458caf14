/*
 * SOAP header carrying a single string Value for the protocol version.
 */
using System;
using System.Web.Services.Protocols;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [Serializable]
    public sealed class ProtocolVersionSoapHeader : SoapHeader
    {
        public string Value;
    }
}
