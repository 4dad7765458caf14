/*
 * Calls a method on the agent by reflection and returns its result. The method is sent as its
 * declaring type's full name plus assembly name, the method name, and the same kind of name for
 * each parameter type. The target object and each argument are sent as length-prefixed
 * SlimBinaryFormatter bytes. Deserialize turns all of these back into a MethodBase, a target and
 * an argument array, Execute invokes the method, and the return value comes back through
 * SlimBinaryFormatter too.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.InvokeMethod)]
    internal sealed class InvokeMethod : TcpAgentCommand<object>
    {
        public MethodBase Method { get; set; }
        public object TargetObject { get; set; }
        public object[] Arguments { get; set; }

        protected override object Execute(ITcpAgentServiceHost host)
        {
            // Reflection wraps anything the called method throws in TargetInvocationException;
            // rethrowing the inner exception lets the caller see the method's own exception type.
            try
            {
                return this.Method.Invoke(this.TargetObject, this.Arguments);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
        protected override void Serialize(BinaryWriter writer)
        {
            writer.Write(this.Method.DeclaringType.FullName + "," + this.Method.DeclaringType.Assembly.GetName().Name);
            writer.Write(this.Method.Name);

            var paramTypes = this.Method.GetParameters().Select(p => p.ParameterType.FullName + "," + p.ParameterType.Assembly.GetName().Name).ToList();

            SlimBinaryFormatter.WriteLength(writer.BaseStream, paramTypes.Count);
            foreach (var p in paramTypes)
                writer.Write(p);

            var serializedTargetObject = SlimBinaryFormatter.SerializeToByteArray(this.TargetObject);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, serializedTargetObject.Length);
            writer.Write(serializedTargetObject);

            // A null Arguments array is sent as a count of zero, so the agent always invokes with
            // an array, which is empty in that case.
            if (this.Arguments != null)
            {
                SlimBinaryFormatter.WriteLength(writer.BaseStream, this.Arguments.Length);
                foreach (var arg in this.Arguments)
                {
                    var serializedArg = SlimBinaryFormatter.SerializeToByteArray(arg);
                    SlimBinaryFormatter.WriteLength(writer.BaseStream, serializedArg.Length);
                    writer.Write(serializedArg);
                }
            }
            else
                SlimBinaryFormatter.WriteLength(writer.BaseStream, 0);
        }
        protected override void Deserialize(BinaryReader reader)
        {
            // Type.GetType with true throws when a name cannot be resolved, so an unknown
            // declaring or parameter type fails here rather than at invocation.
            var type = Type.GetType(reader.ReadString(), true);
            var method = reader.ReadString();

            var paramTypes = new Type[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < paramTypes.Length; i++)
            {
                var typeName = reader.ReadString();
                paramTypes[i] = Type.GetType(typeName, true);
            }

            // Matching on exact parameter types picks a single overload, public or not, instance
            // or static; if none matches, Deserialize throws ArgumentException.
            this.Method = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, paramTypes, null);
            if (this.Method == null)
                throw new ArgumentException();

            var length = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            this.TargetObject = SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(length));

            this.Arguments = new object[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < this.Arguments.Length; i++)
            {
                length = SlimBinaryFormatter.ReadLength(reader.BaseStream);
                this.Arguments[i] = SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(length));
            }
        }
        /// <summary>
        /// The return value is null for a void method and is serialized the same way as the
        /// arguments.
        /// </summary>
        protected override void SerializeResponse(object response, BinaryWriter writer)
        {
            var serializedResponse = SlimBinaryFormatter.SerializeToByteArray(response);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, serializedResponse.Length);
            writer.Write(serializedResponse);
        }
        protected override object DeserializeResponse(BinaryReader reader)
        {
            var length = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            return SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(length));
        }
    }
}
