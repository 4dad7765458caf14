/*
 * Carries an agent command's outcome through SOAP XML serialization: a result string plus the
 * type, message and stack trace of any exception. WriteXml emits one CommandResult element with
 * four attributes inside the element the serializer opens, and ReadXml steps past that outer start
 * tag to read the inner element back.
 */
using System;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap
{
    [Serializable]
    [XmlSchemaProvider("GetXmlSchema")]
    public class CommandResult : IXmlSerializable
    {
        public string Result = "";
        public string ExceptionType = "";
        public string ExceptionMessage = "";
        public string ExceptionStackTrace = "";

        public CommandResult()
        {
        }

        /// <summary>
        /// Copies the exception's details; StackTrace is null for an exception that was never
        /// thrown, and WriteXml later writes that as an empty attribute.
        /// </summary>
        public CommandResult(Exception ex)
        {
            this.Result = "";
            this.ExceptionType = ex.GetType().FullName;
            this.ExceptionMessage = ex.Message;
            this.ExceptionStackTrace = ex.StackTrace;
        }

        #region IXmlSerializable Members

        XmlSchema IXmlSerializable.GetSchema()
        {
            return null;
        }
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            // MoveToContent lands on the wrapper element and Read steps inside it, so ReadFrom
            // reads the inner CommandResult element; a missing attribute casts to null.
            reader.MoveToContent();
            reader.Read();

            var doc = (XElement)XNode.ReadFrom(reader);
            this.Result = (string)doc.Attribute("Result");
            this.ExceptionType = (string)doc.Attribute("ExceptionType");
            this.ExceptionMessage = (string)doc.Attribute("ExceptionMessage");
            this.ExceptionStackTrace = (string)doc.Attribute("ExceptionStackTrace");
        }
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            // Null fields become empty strings, so all four attributes are always written.
            new XElement(
                "CommandResult",
                new XAttribute("Result", this.Result ?? ""),
                new XAttribute("ExceptionType", this.ExceptionType ?? ""),
                new XAttribute("ExceptionMessage", this.ExceptionMessage ?? ""),
                new XAttribute("ExceptionStackTrace", this.ExceptionStackTrace ?? "")
            ).WriteTo(writer);
        }

        public static XmlSchemaComplexType GetXmlSchema(XmlSchemaSet schemas)
        {
            return new XmlSchemaComplexType();
        }
        #endregion
    }
}
