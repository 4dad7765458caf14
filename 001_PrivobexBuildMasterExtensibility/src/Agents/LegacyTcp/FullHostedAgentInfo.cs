/*
 * Holds the serializable description of a hosted agent: the assembly name lists and extension
 * files are public settable arrays, and the explicit IHostedAgentInfo members expose each one as a
 * read-only sequence, turning a null array into an empty one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Files;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    /// <summary>
    /// Represents serialized information about a hosted agent.
    /// </summary>
    [Serializable]
    internal sealed class FullHostedAgentInfo : IHostedAgentInfo
    {
        /// <summary>
        /// Leaves every array null, so until they are set the interface views all yield empty
        /// sequences.
        /// </summary>
        public FullHostedAgentInfo() { }
        /// <summary>
        /// Core BuildMaster assemblies.
        /// </summary>
        public System.Reflection.AssemblyName[] CoreAssemblies { get; set; }
        /// <summary>
        /// Extension-specific assemblies.
        /// </summary>
        public System.Reflection.AssemblyName[] ExtensionAssemblies { get; set; }
        /// <summary>
        /// Extension-specific data files.
        /// </summary>
        public ExtendedFileEntryInfo[] ExtensionFiles { get; set; }
        /// <summary>
        /// Identifies the platform which the BuildMaster server is running on.
        /// </summary>
        public string Platform { get; set; }
        public bool IsLocked { get; set; }

        IEnumerable<System.Reflection.AssemblyName> IHostedAgentInfo.CoreAssemblies
        {
            get
            {
                // A null array becomes an empty sequence, so callers using the interface never
                // need a null check.
                if (this.CoreAssemblies == null)
                    return Enumerable.Empty<System.Reflection.AssemblyName>();

                // Array.AsReadOnly wraps the array instead of copying it, so the interface cannot
                // replace elements, but later writes to the array still show through.
                return Array.AsReadOnly(this.CoreAssemblies);
            }
        }
        IEnumerable<System.Reflection.AssemblyName> IHostedAgentInfo.ExtensionAssemblies
        {
            get
            {
                if (this.ExtensionAssemblies == null)
                    return Enumerable.Empty<System.Reflection.AssemblyName>();

                return Array.AsReadOnly(this.ExtensionAssemblies);
            }
        }
        IEnumerable<ExtendedFileEntryInfo> IHostedAgentInfo.ExtensionFiles
        {
            get
            {
                if (this.ExtensionFiles == null)
                    return Enumerable.Empty<ExtendedFileEntryInfo>();

                return Array.AsReadOnly(this.ExtensionFiles);
            }
        }
    }
}
