/*
 * Serializable record of a hosted agent's core and extension assemblies, extension files, platform
 * and lock flag. The public settable arrays hold the data, while the explicit IHostedAgentInfo
 * properties expose them as read-only sequences and turn null arrays into empty ones. The second
 * constructor builds AssemblyName objects from assembly full names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Files;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp
{
    /// <summary>
    /// Used to communicate hosted agent status back to the server.
    /// </summary>
    [Serializable]
    internal sealed class FullHostedAgentInfo : IHostedAgentInfo
    {
        /// <summary>
        /// Leaves every array null and IsLocked false; the interface views still return empty
        /// sequences.
        /// </summary>
        public FullHostedAgentInfo()
        {
        }
        /// <summary>
        /// From the full names of the extension and core (bin) assemblies, as the SOAP agent
        /// reports them.
        /// </summary>
        public FullHostedAgentInfo(string[] extensionAssemblyFullNames, string[] binDllFullNames, ExtendedFileEntryInfo[] extensionFiles, string platform)
        {
            // Each full name is parsed by the AssemblyName constructor; a malformed name throws
            // there, and a null array throws from Select.
            this.ExtensionAssemblies = extensionAssemblyFullNames.Select(n => new System.Reflection.AssemblyName(n)).ToArray();
            this.CoreAssemblies = binDllFullNames.Select(n => new System.Reflection.AssemblyName(n)).ToArray();
            this.ExtensionFiles = extensionFiles;
            this.Platform = platform;
        }

        public System.Reflection.AssemblyName[] CoreAssemblies { get; set; }
        public System.Reflection.AssemblyName[] ExtensionAssemblies { get; set; }
        public ExtendedFileEntryInfo[] ExtensionFiles { get; set; }
        public string Platform { get; set; }
        public bool IsLocked { get; set; }

        IEnumerable<System.Reflection.AssemblyName> IHostedAgentInfo.CoreAssemblies
        {
            get
            {
                if (this.CoreAssemblies == null)
                    return Enumerable.Empty<System.Reflection.AssemblyName>();
                // Array.AsReadOnly wraps the array without copying it, so callers cannot change it
                // through this view, but later changes to the array still show through.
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
