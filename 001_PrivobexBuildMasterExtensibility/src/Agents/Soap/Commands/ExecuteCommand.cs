/*
 * Runs a remote action command on the agent and returns its outcome as one compact XML string. Log
 * events that the action raises during the run are collected into a list. They are then written as
 * Log elements ahead of either a Value element holding the result or an Exception element
 * describing the failure, so the caller gets the logs in both cases. Both branches use
 * ToCompactString to turn the XML into text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Actions.RemoteCommandExecution;
using Privobex.Diagnostics;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class ExecuteCommand : SoapAgentCommand
    {
        [Persistent]
        public RemoteActionBase Action { get; set; }
        [Persistent]
        public string CommandName { get; set; }
        [Persistent]
        public string[] CommandArguments { get; set; }
        [Persistent]
        public bool DisableQueue { get; set; }

        public override object Execute(ISoapAgentWebServiceHost host)
        {
            // This check sits outside the try, so a locked agent raises InvalidOperationException
            // to the caller instead of returning an encoded Exception element.
            if (host.IsLocked())
                throw new InvalidOperationException("Agent is locked.");

            var messages = new List<LogMessage>();
            // Adding under a lock keeps the list consistent if log events arrive on several
            // threads at once.
            this.Action.LogReceived += (s, e) => { lock (messages) messages.Add(new LogMessage { Level = e.LogLevel, Text = e.Message }); };

            string result;
            try
            {
                // DisableQueue only selects which RemoteCommandExecuter entry point runs; both
                // receive the same action, name and arguments.
                if (this.DisableQueue)
                {
                    result = RemoteCommandExecuter.ExecuteCommandWithoutQueue(this.Action, this.CommandName, this.CommandArguments);
                }
                else
                {
                    result = RemoteCommandExecuter.ExecuteCommand(this.Action, this.CommandName, this.CommandArguments);
                }

                return ToCompactString(
                    new XElement("SoapCommandResult",
                        from m in messages
                        select new XElement("Log",
                            new XAttribute("Level", (int)m.Level),
                            m.Text ?? string.Empty
                        ),
                        new XElement("Value",
                        new XAttribute("Null", result == null),
                        result ?? string.Empty)
                    )
                );                
            }
            catch (Exception ex)
            {
                return ToCompactString(
                    new XElement("SoapCommandResult",
                        from m in messages
                        select new XElement("Log",
                            new XAttribute("Level", (int)m.Level),
                            m.Text ?? string.Empty
                            ),
                        new XElement("Exception",
                            new XAttribute("Type", ex.GetType().FullName),
                            new XElement("Message", ex.Message),
                            new XElement("Stack", ex.StackTrace)
                        )
                    )
                );
            }
        }

        private static string ToCompactString(XElement element)
        {
            var sb = new StringBuilder();
            // The writer must be disposed before the builder is read so its buffered output is
            // flushed. With no declaration and no indentation, the result is a single line.
            using (var xw = XmlWriter.Create(sb, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = false }))
            {
                element.WriteTo(xw);
            }

            return sb.ToString();
        }

        private struct LogMessage
        {
            public MessageLevel Level;
            public string Text;
        }
    }
}
