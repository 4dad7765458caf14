/*
 * Text variant of the remote process that splits the agent's output and error strings into lines
 * on LF or CRLF.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents.Soap.Commands;
using Privobex.BuildMaster.Web;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    internal sealed class RemoteSoapTextProcess : RemoteSoapProcessBase<ExecuteCommandLine>
    {
        public RemoteSoapTextProcess(RemoteProcessStartInfo startInfo, SoapAgent agent)
            : base(startInfo, agent)
        {
        }

        protected override IEnumerable<string> DecodeData(string data)
        {
            // Null yields one empty line; "a\r\nb\n" yields "a", "b" and a trailing "".
            return Regex.Split(data ?? string.Empty, "\\r?\\n");
        }
    }
}
