/*
 * Reports what a hosted agent has installed: the assembly names of the DLLs in its probing
 * directory, the loaded extension assemblies, the files in the extensions folder, its platform
 * string and whether it is locked. The DLL list and extension-file list are gathered once in the
 * static constructor and reused for every request. Extension assemblies, platform and lock state
 * are read fresh in Execute. SerializeResponse flattens assemblies to "Name,Version" strings and
 * files to fixed fields, and DeserializeResponse rebuilds them in the same order, so the two must
 * change together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web;
using Privobex.Extensibility;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.GetHostedAgentInfo)]
    internal sealed class GetHostedAgentInfo : TcpAgentCommand<FullHostedAgentInfo>
    {
        /// <summary>
        /// Filled once per application domain, so DLLs or extension files added later are not seen
        /// by this process.
        /// </summary>
        private static readonly AssemblyName[] CoreAssemblies;
        private static readonly ExtendedFileEntryInfo[] ExtensionFiles;

        public GetHostedAgentInfo()
        {
        }

        static GetHostedAgentInfo()
        {
            // Scans the base directory combined with the relative search path, or the base
            // directory alone when no relative path is set.
            var assemblyNames = Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? string.Empty), "*.dll");
            var coreAssemblies = new List<AssemblyName>(assemblyNames.Length);
            foreach (var assemblyName in assemblyNames)
            {
                try
                {
                    // GetAssemblyName throws for DLLs it can't read as assemblies; those are
                    // skipped so one bad file doesn't stop the scan.
                    coreAssemblies.Add(AssemblyName.GetAssemblyName(assemblyName));
                }
                catch { }
            }
            CoreAssemblies = coreAssemblies.ToArray();
            // The extensions folder is listed without its root path, and the cast assumes every
            // returned entry is an ExtendedFileEntryInfo.
            ExtensionFiles = Util.Files.GetDirectoryEntry(new GetDirectoryEntryCommand { Path = ExtensionsManager.ExtensionsPath, IncludeRootPath = false }).Entry.Files.Cast<ExtendedFileEntryInfo>().ToArray();
        }

        protected override FullHostedAgentInfo Execute(ITcpAgentServiceHost host)
        {
            // Only extensions that have a path and a loaded assembly are listed; the others are
            // left out.
            return new FullHostedAgentInfo
            {
                CoreAssemblies = CoreAssemblies,
                ExtensionAssemblies = (from e in ExtensionsManager.GetExtensions()
                                       where !string.IsNullOrEmpty(e.Path) && e.Assembly != null
                                       select e.Assembly.GetName()).ToArray(),
                ExtensionFiles = ExtensionFiles,
                Platform = host.GetPlatform(),
                IsLocked = host.IsLocked()
            };
        }

        protected override void SerializeResponse(FullHostedAgentInfo response, BinaryWriter writer)
        {
            SlimBinaryFormatter.WriteLength(writer.BaseStream, response.ExtensionAssemblies.Length);
            foreach (var assemblyName in response.ExtensionAssemblies)
                writer.Write(assemblyName.Name + "," + assemblyName.Version?.ToString());

            SlimBinaryFormatter.WriteLength(writer.BaseStream, response.CoreAssemblies.Length);
            foreach (var assemblyName in response.CoreAssemblies)
                writer.Write(assemblyName.Name + "," + assemblyName.Version?.ToString());

            SlimBinaryFormatter.WriteLength(writer.BaseStream, response.ExtensionFiles.Length);
            foreach (var extensionFile in response.ExtensionFiles)
            {
                writer.Write(extensionFile.Name);
                // Each file sends its name, its size, its modification time as ticks, and its
                // attributes narrowed to 16 bits, so attribute flags above 0xFFFF are dropped.
                writer.Write(extensionFile.Size);
                writer.Write(extensionFile.LastModifiedDate.Ticks);
                writer.Write((ushort)extensionFile.Attributes);
            }

            // The platform string and the lock flag close the message.
            writer.Write(response.Platform);
            writer.Write(response.IsLocked);
        }
        protected override FullHostedAgentInfo DeserializeResponse(BinaryReader reader)
        {
            var extensionAssemblies = new string[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < extensionAssemblies.Length; i++)
                extensionAssemblies[i] = reader.ReadString();

            var coreAssemblies = new string[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < coreAssemblies.Length; i++)
                coreAssemblies[i] = reader.ReadString();

            var extensionFiles = new ExtendedFileEntryInfo[SlimBinaryFormatter.ReadLength(reader.BaseStream)];
            for (int i = 0; i < extensionFiles.Length; i++)
            {
                var name = reader.ReadString();
                var size = reader.ReadInt64();
                var created = reader.ReadInt64();
                var attributes = (FileAttributes)reader.ReadUInt16();
                // The ticks are rebuilt as a UTC DateTime, and the name is passed for both of the
                // first two constructor arguments.
                extensionFiles[i] = new ExtendedFileEntryInfo(name, name, size, new DateTime(created, DateTimeKind.Utc), attributes);
            }

            var platform = reader.ReadString();
            var isLocked = reader.ReadBoolean();

            return new FullHostedAgentInfo
            {
                CoreAssemblies = (from line in coreAssemblies
                                  let tokens = line.Split(new[] { ',' }, 2)
                                  select new AssemblyName
                                  {
                                      Name = tokens[0],
                                      Version = new Version(tokens[1])
                                  }).ToArray(),
                ExtensionAssemblies = (from line in extensionAssemblies
                                       let tokens = line.Split(new[] { ',' }, 2)
                                       select new AssemblyName
                                       {
                                           Name = tokens[0],
                                           Version = new Version(tokens[1])
                                       }).ToArray(),
                ExtensionFiles = extensionFiles,
                Platform = platform,
                IsLocked = isLocked
            };
        }
    }
}
