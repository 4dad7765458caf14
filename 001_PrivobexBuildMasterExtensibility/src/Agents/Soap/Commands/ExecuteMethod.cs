/*
 * Invokes a method on the agent through reflection. The declaring type and the parameter types
 * arrive as type-name strings. They are resolved and used to select one overload, which is then
 * called with the deserialized arguments and target.
 */
using System;
using System.Linq;
using System.Reflection;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class ExecuteMethod : SoapAgentCommand
    {
        [Persistent]
        public string DeclaringType { get; set; }
        [Persistent]
        public string MethodName { get; set; }
        [Persistent]
        public string[] MethodParameterTypes { get; set; }
        [Persistent(CustomSerializer = typeof(SoapArgumentArraySerializer))]
        public object[] MethodArguments { get; set; }
        [Persistent]
        public object MethodTarget { get; set; }
        [Persistent]
        public object MethodTargetEx { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            var declaringType = Type.GetType(this.DeclaringType, true);
            // A null list of parameter types is treated as empty, which selects a parameterless
            // overload; any name that can't be resolved throws because throwOnError is true.
            var parameterTypes = (this.MethodParameterTypes ?? new string[0]).Select(t => Type.GetType(t, true)).ToArray();
            var method = declaringType.GetMethod(this.MethodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null, parameterTypes, null);
            if (method == null)
                throw new ArgumentException();
            try
            {
                // MethodTargetEx wins when both targets are set; when both are null, only a static
                // method can be called.
                return method.Invoke(this.MethodTargetEx ?? this.MethodTarget, this.MethodArguments);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrowing the inner exception lets the caller see the invoked method's own
                // exception instead of the reflection wrapper.
                throw ex.InnerException;
            }
        }
    }
}
