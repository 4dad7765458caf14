/*
 * Reports what the agent is running and packs it into one HostedAgentInfo. It includes the full
 * names of loaded extension assemblies and the full names of every DLL in the agent's probing
 * directory that loads. It also includes the file entries of the extensions directory and the host
 * platform.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Files;
using HostedAgentInfo = Privobex.BuildMaster.Extensibility.Agents.Tcp.FullHostedAgentInfo;

namespace Privobex.BuildMaster.Extensibility.Agents.Soap.Commands
{
    internal sealed class GetHostedAgentInfo : SoapAgentCommand
    {
        public override object Execute(ISoapAgentWebServiceHost host)
        {
            return new HostedAgentInfo
            (
                ExtensionsManager.GetExtensions()
                    .Where(e => !string.IsNullOrEmpty(e.Path))
                    .Where(e => e.Assembly != null)
                    .Select(e => e.Assembly.FullName)
                    .ToArray(),
                Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppDomain.CurrentDomain.RelativeSearchPath ?? ""), "*.dll")
                    .Select(fileName =>
                    {
                        try
                        {
                            // LoadFrom loads each DLL into the current domain; a file that fails
                            // to load yields null and is filtered out just below.
                            return Assembly.LoadFrom(fileName).FullName;
                        }
                        catch
                        {
                            return null;
                        }
                    })
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToArray(),
                Util.Files.GetDirectoryEntry(
                        new GetDirectoryEntryCommand
                        {
                            Path = ExtensionsManager.ExtensionsPath,
                            IncludeRootPath = true
                        }
                    ).Entry.Files.Cast<ExtendedFileEntryInfo>().ToArray(),
                host.GetPlatform()
            );
        }
    }
}
