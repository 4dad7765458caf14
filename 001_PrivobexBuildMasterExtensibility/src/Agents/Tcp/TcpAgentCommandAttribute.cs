/*
 * Tags a concrete command class with its code; TcpAgentHost builds its code-to-type map from this
 * attribute. Since it is not inherited, every concrete command class must carry its own.
 */
using System;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    internal sealed class TcpAgentCommandAttribute : Attribute
    {
        public TcpAgentCommandCode Code
        {
            get; private set;
        }
        public TcpAgentCommandAttribute(TcpAgentCommandCode code)
        {
            this.Code = code;
        }
    }
}
