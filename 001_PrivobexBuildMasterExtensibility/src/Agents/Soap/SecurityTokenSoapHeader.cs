/*
 * SOAP header carrying a single string Value for a security token.
 */
using System;
using System.Web.Services.Protocols;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [Serializable]
    public sealed class SecurityTokenSoapHeader : SoapHeader
    {
        public string Value;
    }
}
