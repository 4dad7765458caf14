/*
 * Holds the persisted inputs shared by command-line commands: the file to run, its arguments, its
 * working directory and the Guid under which the started process is registered.
 */
using System;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal abstract class ExecuteCommandLineBase : SoapAgentCommand
    {
        [Persistent]
        public Guid UniqueId { get; set; }
        [Persistent]
        public string FileName { get; set; }
        [Persistent]
        public string Arguments { get; set; }
        [Persistent]
        public string WorkingDirectory { get; set; }
    }
}
