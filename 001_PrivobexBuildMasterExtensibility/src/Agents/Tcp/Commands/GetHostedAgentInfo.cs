/*
 * Reports what the agent has installed: the assemblies beside it, the loaded extension assemblies,
 * the files in the extensions folder, its platform and whether it is locked. The core assembly
 * names and the extension file list are gathered once in the static constructor and reused for
 * every call. The extension assemblies, platform and lock state are read fresh in each Execute.
 * The response is three counted lists followed by the platform string and the lock flag, and
 * DeserializeResponse rebuilds AssemblyName and ExtendedFileEntryInfo objects from that data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Files;
using Privobex.IO;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Agents.Tcp.Commands
{
    [TcpAgentCommand(TcpAgentCommandCode.GetHostedAgentInfo)]
    internal sealed class GetHostedAgentInfo : TcpAgentCommand<FullHostedAgentInfo>
    {
        private static readonly AssemblyName[] CoreAssemblies;
        private static readonly ExtendedFileEntryInfo[] ExtensionFiles;

        /// <summary>
        /// Runs once, on first use of the class, so files added or changed in these folders later
        /// are not seen by this class.
        /// </summary>
        static GetHostedAgentInfo()
        {
            var assemblies = new List<AssemblyName>();
            // Scans the base directory joined with the relative search path, if there is one; a
            // file that is not a readable assembly makes GetAssemblyName throw and is skipped.
            foreach (var file in System.IO.Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? string.Empty), "*.dll"))
            {
                try
                {
                    assemblies.Add(AssemblyName.GetAssemblyName(file));
                }
                catch { }
            }
            CoreAssemblies = assemblies.ToArray();

            // Takes only the top-level Files of the extensions folder entry, with IncludeRootPath
            // false; each file must be an ExtendedFileEntryInfo or the cast throws.
            ExtensionFiles = Util.Files.GetDirectoryEntry(new GetDirectoryEntryCommand { Path = ExtensionsManager.ExtensionsPath, IncludeRootPath = false })
                .Entry
                .Files
                .Cast<ExtendedFileEntryInfo>()
                .ToArray();
        }

        protected override FullHostedAgentInfo Execute(ITcpAgentServiceHost host)
        {
            // Extensions without a path or without a loaded assembly are left out of
            // ExtensionAssemblies.
            return new FullHostedAgentInfo
            {
                CoreAssemblies = CoreAssemblies,
                ExtensionAssemblies = ExtensionsManager.GetExtensions()
                    .Where(e => !string.IsNullOrEmpty(e.Path) && e.Assembly != null)
                    .Select(e => e.Assembly.GetName())
                    .ToArray(),
                ExtensionFiles = ExtensionFiles,
                Platform = host.GetPlatform(),
                IsLocked = host.IsLocked()
            };
        }

        /// <summary>
        /// Each assembly is sent as Name,Version text, for example Foo,1.2.0.0. The reader splits
        /// at the first comma and parses the rest with new Version, so every name needs a non-null
        /// Version. The extension list is written before the core list, and the reader follows that
        /// order.
        /// </summary>
        protected override void SerializeResponse(FullHostedAgentInfo response, BinaryWriter writer)
        {
            SlimBinaryFormatter.WriteLength(writer.BaseStream, response.ExtensionAssemblies.Length);
            foreach (var name in response.ExtensionAssemblies)
                writer.Write(name.Name + "," + name.Version);

            SlimBinaryFormatter.WriteLength(writer.BaseStream, response.CoreAssemblies.Length);
            foreach (var name in response.CoreAssemblies)
                writer.Write(name.Name + "," + name.Version);

            SlimBinaryFormatter.WriteLength(writer.BaseStream, response.ExtensionFiles.Length);
            foreach (var file in response.ExtensionFiles)
            {
                writer.Write(file.Name);
                writer.Write(file.Size);
                writer.Write(file.LastModifiedDate.Ticks);
                // Attributes are cut to 16 bits, so any FileAttributes flags above that range are
                // lost.
                writer.Write((ushort)file.Attributes);
            }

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
                string name = reader.ReadString();
                long size = reader.ReadInt64();
                long lastWriteDateTicks = reader.ReadInt64();
                var attributes = (FileAttributes)reader.ReadUInt16();
                // The name fills both of the first two constructor arguments, and the ticks are
                // read back as a UTC time.
                extensionFiles[i] = new ExtendedFileEntryInfo(name, name, size, new DateTime(lastWriteDateTicks, DateTimeKind.Utc), attributes);
            }

            string platform = reader.ReadString();
            bool isLocked = reader.ReadBoolean();

            return new FullHostedAgentInfo
            {
                CoreAssemblies = coreAssemblies.Select(n => n.Split(new[] { ',' }, 2)).Select(n => new AssemblyName { Name = n[0], Version = new Version(n[1]) }).ToArray(),
                ExtensionAssemblies = extensionAssemblies.Select(n => n.Split(new[] { ',' }, 2)).Select(n => new AssemblyName { Name = n[0], Version = new Version(n[1]) }).ToArray(),
                ExtensionFiles = extensionFiles,
                Platform = platform,
                IsLocked = isLocked
            };
        }
    }
}
