/*
 * Carries one reflective method call across the agent connection and runs it on the receiving
 * side. Serialize writes the declaring type and each parameter type as "FullName,AssemblyName"
 * strings along with the method name, then the target and each argument as length-prefixed
 * SlimBinaryFormatter blocks. Deserialize reads the same fields in the same order, finds the
 * method by name and exact parameter types, and rebuilds the target and arguments. Execute then
 * invokes the method, and its return value travels back as another length-prefixed block through
 * SerializeResponse and DeserializeResponse.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.InvokeMethod)]
    internal sealed class InvokeMethod : TcpAgentCommand<object>
    {
        public InvokeMethod()
        {
        }

        public MethodBase Method { get; set; }
        /// <summary>
        /// Passed to reflection as the instance; for a static Method reflection ignores it, so null
        /// works there.
        /// </summary>
        public object TargetObject { get; set; }
        public object[] Arguments { get; set; }

        protected override object Execute(ITcpAgentServiceHost host)
        {
            try
            {
                return this.Method.Invoke(TargetObject, this.Arguments);
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps the reflection wrapper so the caller sees the exception the invoked
                // method itself threw.
                throw ex.InnerException;
            }
        }

        protected override void Serialize(BinaryWriter writer)
        {
            // Writes something like "Foo.Bar,Foo.Core", with only the short assembly name, which
            // is the form Type.GetType resolves in Deserialize.
            writer.Write(this.Method.DeclaringType.FullName + "," + this.Method.DeclaringType.Assembly.GetName().Name);
            writer.Write(this.Method.Name);
            // Parameter types keep declaration order, because GetMethod matches this exact type
            // list to choose between overloads.
            var paramTypeStrings = this.Method.GetParameters().Select(p => p.ParameterType.FullName + "," + p.ParameterType.Assembly.GetName().Name).ToList();
            SlimBinaryFormatter.WriteLength(writer.BaseStream, paramTypeStrings.Count);
            foreach (var type in paramTypeStrings)
            {
                writer.Write(type);
            }

            // A block for the target is always written, even for a null target, so Deserialize can
            // read it without a flag.
            var targetObjectBytes = SlimBinaryFormatter.SerializeToByteArray(this.TargetObject);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, targetObjectBytes.Length);
            writer.Write(targetObjectBytes);

            // Null Arguments go out as a count of 0, so the receiver gets an empty array, never
            // null.
            if (this.Arguments != null)
            {
                SlimBinaryFormatter.WriteLength(writer.BaseStream, this.Arguments.Length);
                foreach (var arg in this.Arguments)
                {
                    var argBytes = SlimBinaryFormatter.SerializeToByteArray(arg);
                    SlimBinaryFormatter.WriteLength(writer.BaseStream, argBytes.Length);
                    writer.Write(argBytes);
                }
            }
            else
            {
                SlimBinaryFormatter.WriteLength(writer.BaseStream, 0);
            }
        }

        protected override void Deserialize(BinaryReader reader)
        {
            var declaringTypeString = reader.ReadString();
            // The true argument makes an unresolvable name throw here instead of returning null.
            var declaringType = Type.GetType(declaringTypeString, true);

            var methodName = reader.ReadString();
            var paramTypeStringCount = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            var paramTypes = new Type[paramTypeStringCount];
            for (int i = 0; i < paramTypes.Length; i++)
            {
                var paramTypeName = reader.ReadString();
                paramTypes[i] = Type.GetType(paramTypeName, true);
            }

            // Public and non-public, instance and static methods are all searched; if nothing
            // matches, the ArgumentException below is thrown with no message.
            this.Method = declaringType.GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static, null, paramTypes, null);
            if (this.Method == null)
                throw new ArgumentException();

            var targetObjectBytesLength = SlimBinaryFormatter.ReadLength(reader.BaseStream);
            this.TargetObject = SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(targetObjectBytesLength));

            // Mirrors Serialize: a count, then one length-prefixed block per argument.
            this.Arguments = new object[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < this.Arguments.Length; i++)
            {
                int argBytesLength = SlimBinaryFormatter.ReadLength(reader.BaseStream);
                this.Arguments[i] = SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(argBytesLength));
            }
        }
        protected override void SerializeResponse(object response, BinaryWriter writer)
        {
            // The whole return value, null included, goes through the formatter and is
            // length-prefixed so DeserializeResponse knows how many bytes to take.
            var responseBytes = SlimBinaryFormatter.SerializeToByteArray(response);
            SlimBinaryFormatter.WriteLength(writer.BaseStream, responseBytes.Length);
            writer.Write(responseBytes);
        }
        protected override object DeserializeResponse(BinaryReader reader)
        {
            var responseBytesLength = SlimBinaryFormatter.ReadLength(reader.BaseStream);

            return SlimBinaryFormatter.DeserializeFromByteArray(reader.ReadBytes(responseBytesLength));
        }
    }
}
