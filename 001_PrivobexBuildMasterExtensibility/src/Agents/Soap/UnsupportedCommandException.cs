/*
 * Exception for an agent command that is not supported, with the usual message and inner-exception
 * constructors.
 */
using System;
using System.Runtime.Serialization;
using System.Web;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;
using Privobex.Serialization;
namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [Serializable]
    public sealed class UnsupportedCommandException : Exception
    {
        public UnsupportedCommandException() { }
        public UnsupportedCommandException(string message) : base(message) { }
        public UnsupportedCommandException(string message, Exception inner) : base(message, inner) { }
        /// <summary>
        /// This constructor is private because the class is sealed, and runtime serialization calls
        /// it to rebuild the exception from SerializationInfo.
        /// </summary>
        private UnsupportedCommandException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    }
}
