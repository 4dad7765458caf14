/*
 * Converts a server that uses a legacy agent into one that uses a TCP agent, doing every remote
 * step through the legacy agent itself. ExecuteAsync finds the server record and deserializes its
 * agent. It then runs these steps in order: read install details inside the legacy host, copy the
 * new binaries and write their config file, install the service and register uninstall data, start
 * the service, and test a connection. Steps that report failure end the run early, so the server
 * record is rewritten only after the connection test returns a new agent. One
 * LegacyAgentInstallInfo instance carries paths, certificate name and a generated key through all
 * steps, which keeps the key in the written config equal to the key used to connect.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Extensibility.Agents.LegacyTcp;
using Privobex.BuildMaster.Extensibility.Agents.Soap;
using Privobex.BuildMaster.ManualExecutions;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.Serialization;
using Microsoft.Win32;

namespace Privobex.BuildMaster.Extensibility.ManualExecutions
{
    /// <summary>
    /// Deploys a meta agent and converts a legacy agent into a meta TCP agent.
    /// </summary>
    public sealed class UpgradeLegacyAgentExecution : ManualExecution
    {
        /// <summary>
        /// Each name is copied from the folder of the locally running entry assembly into the new
        /// bin folder on the target; the uninstaller's path is also used when uninstall data is
        /// written.
        /// </summary>
        private static readonly string[] MetaAgentAssemblyNames = new[] { "PrivobexAgentService.exe", "Privobex.Agents.dll", "agentuninstall.exe" };

        /// <summary>
        /// Gets or sets the server name to convert.
        /// </summary>
        [Persistent]
        public string ServerName { get; set; }

        /// <summary>
        /// Executes the operation.
        /// </summary>
        public override async Task ExecuteAsync(IManualExecutionContext context)
        {
            // Only records of type ServerTypeCodes.Server whose name equals ServerName, ignoring
            // case, qualify; if several match, the first one returned is used.
            var server = (from s in new DB.Context(false).Servers_GetServers(null)
                          where s.ServerType_Code == ServerTypeCodes.Server && string.Equals(this.ServerName, s.Server_Name, StringComparison.OrdinalIgnoreCase)
                          select s).FirstOrDefault();
            if (server == null)
            {
                context.Log.LogError($"Could not find \"{this.ServerName}\" server.");
                return;
            }

            // A direct cast, so a configuration that deserializes to another type throws here
            // instead of reaching the check below; the agent stays open for the whole run because
            // every later step talks through it.
            using var agent = (BuildMasterAgent)Persistence.DeserializeFromPersistedObjectXml(server.Agent_Configuration);
            // Only agents implementing IHostedLegacyAgent continue; any other agent ends the run
            // with nothing changed.
            if (agent is not IHostedLegacyAgent)
            {
                context.Log.LogError($"Server \"{this.ServerName}\" does not use a legacy agent.");
                return;
            }

            LegacyAgentInstallInfo legacyInfo;
            using (var log = context.Log.CreateChildScope("Get Legacy Agent Configuration"))
            {
                try
                {
                    // Any exception while reading the details is logged with its full text and
                    // stops the run before any file on the target is touched.
                    legacyInfo = await GetLegacyAgentInfoAsync(agent);
                }
                catch (Exception ex)
                {
                    log.LogError("Unable to retrieve legacy agent configuration: " + ex.ToString());
                    return;
                }

                log.LogInformation("Agent configuration retrieved.");
                // IsIIS is derived from an empty ServiceName, so only the host type detected
                // remotely decides this.
                log.LogDebug("Agent type: " + (legacyInfo.IsIIS ? "IIS" : "TCP"));
                if (legacyInfo.IsIIS)
                {
                    log.LogDebug("Service name: " + legacyInfo.ServiceName);
                    log.LogDebug("SSL certificate: " + AH.CoalesceString(legacyInfo.CertificateName, "(not using SSL)"));
                }
            }

            using (var log = context.Log.CreateChildScope("Deploy New Agent"))
            {
                // A false result means the target folder was not empty or could not be created,
                // and the service is never installed.
                if (!await DeployAgentAsync(agent, legacyInfo, log))
                    return;
            }

            using (var log = context.Log.CreateChildScope("Install Agent Service"))
            {
                if (!await InstallAgentServiceAsync(agent, legacyInfo, log))
                    return;
            }

            using (var log = context.Log.CreateChildScope("Start Agent Service"))
            {
                // This step returns nothing to check, so the run goes on to the connection test,
                // which is what confirms the service is reachable.
                await StartAgentServiceAsync(agent, log);
            }

            TcpAgent newAgent;
            using (var log = context.Log.CreateChildScope("Connect to New Agent"))
            {
                // Null means the connection failed; the server record is then left holding the
                // legacy agent.
                newAgent = await TestAgentAsync(agent, legacyInfo, log);
                if (newAgent == null)
                    return;
            }

            using (var log = context.Log.CreateChildScope($"Update {server.Server_Name} Configuration"))
            {
                // The only database write in the run, reached only after every earlier step
                // succeeded.
                UpdateAgentConfig(server, newAgent, log);
            }
        }

        private static Task<LegacyAgentInstallInfo> GetLegacyAgentInfoAsync(BuildMasterAgent agent)
        {
            var methodExecuter = agent.GetService<IRemoteMethodExecuter>();
            // The static method is handed to the legacy agent's remote method executer, so its
            // environment and configuration reads describe the agent's machine, not this one.
            return methodExecuter.InvokeFuncAsync(GetLegacyAgentInfoRemote);
        }

        private static LegacyAgentInstallInfo GetLegacyAgentInfoRemote()
        {
            // Identifies the legacy host process by the entry assembly's simple name; the
            // null-conditional operators send a missing entry assembly to the default case.
            string exeFileName = Assembly.GetEntryAssembly()?.GetName()?.Name;
            switch (exeFileName)
            {
                case "bmtcpagent":
                    // For this host ServiceName comes from its app settings; CertificateName stays
                    // null when that setting is absent, which later selects AES instead of SSL.
                    return new LegacyAgentInstallInfo
                    {
                        ServiceName = AH.CoalesceString(System.Configuration.ConfigurationManager.AppSettings["ServiceName"], "INEDOBMAGT"),
                        CertificateName = System.Configuration.ConfigurationManager.AppSettings["CertificateName"],
                        ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    };

                // Any other host leaves ServiceName null, which makes IsIIS true and, later, makes
                // the new agent use an AES key.
                default:
                    return new LegacyAgentInstallInfo
                    {
                        ProgramFilesPath = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                        ProgramDataPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                    };
            }
        }

        private static async Task<bool> DeployAgentAsync(BuildMasterAgent agent, LegacyAgentInstallInfo legacyInfo, ScopedExecutionLog log)
        {
            var fileOps = agent.GetService<IFileOperationsExecuter>();
            // Both paths are built from the target machine's folders returned in legacyInfo, so
            // they are valid there even if this machine's folders differ.
            var targetBinPath = Path.Combine(legacyInfo.ProgramFilesPath, "PrivobexAgent");
            var targetDataPath = Path.Combine(legacyInfo.ProgramDataPath, "PrivobexAgent");

            log.LogDebug($"Checking for {targetBinPath}...");
            // An existing but empty folder is accepted; a non-empty one stops the run so an
            // existing install is not overwritten.
            if (await fileOps.DirectoryExistsAsync(targetBinPath))
            {
                log.LogDebug($"{targetBinPath} already exists. Checking contents...");
                if ((await fileOps.GetFileSystemInfosAsync(targetBinPath, MaskingContext.Default)).Count > 0)
                {
                    log.LogError($"{targetBinPath} is not empty. An agent may already be installed.");
                    return false;
                }
                else
                {
                    log.LogInformation($"{targetBinPath} is empty. Continuing installation.");
                }
            }
            else
            {
                log.LogDebug($"{targetBinPath} does not exist. Creating...");
                try
                {
                    await fileOps.CreateDirectoryAsync(targetBinPath);
                }
                catch (Exception ex)
                {
                    log.LogError("Unable to create directory " + targetBinPath + ". This probably means that the current agent does not have the required permission on the remote server. The underlying error was: " + ex.Message);
                    return false;
                }

                log.LogInformation($"{targetBinPath} created.");
            }

            // Sources are the files beside the local entry assembly, so the new agent matches the
            // binaries this process ships with.
            var localBinPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            foreach (var f in MetaAgentAssemblyNames)
            {
                var fullLocalName = Path.Combine(localBinPath, f);
                var fullRemoteName = Path.Combine(targetBinPath, f);

                log.LogInformation($"Writing {fullRemoteName}...");

                using (var sourceStream = FileEx.Open(fullLocalName, FileMode.Open, FileAccess.Read, FileShare.Read, FileOptions.Asynchronous | FileOptions.SequentialScan))
                using (var targetStream = await fileOps.OpenFileAsync(fullRemoteName, FileMode.Create, FileAccess.Write))
                {
                    await sourceStream.CopyToAsync(targetStream);
                }

                // Gives the remote copy the same last-write time as the local file.
                await fileOps.SetLastWriteTimeAsync(fullRemoteName, FileEx.GetInfo(fullLocalName).LastWriteTimeUtc);
            }

            log.LogDebug($"Creating {targetDataPath}...");
            await fileOps.CreateDirectoryAsync(targetDataPath);
            log.LogInformation($"{targetDataPath} created.");

            var settingsFileName = Path.Combine(targetBinPath, "PrivobexAgentService.exe.config");
            log.LogDebug($"Creating {settingsFileName}...");
            using (var outStream = await fileOps.OpenFileAsync(settingsFileName, FileMode.Create, FileAccess.Write))
            {
                // Points both root-path settings into subfolders of the new data folder and
                // declares the .NET Framework 4.5 runtime.
                var xml = new XDocument(
                    new XElement("configuration",
                        new XElement("appSettings",
                            new XElement("add",
                                new XAttribute("key", "BuildMaster.RootPath"),
                                new XAttribute("value", Path.Combine(targetDataPath, "BuildMaster"))
                            ),
                            new XElement("add",
                                new XAttribute("key", "Otter.RootPath"),
                                new XAttribute("value", Path.Combine(targetDataPath, "Otter"))
                            )
                        ),
                        new XElement("startup",
                            new XElement("supportedRuntime",
                                new XAttribute("version", "v4.0"),
                                new XAttribute("sku", ".NETFramework,Version=v4.5")
                            )
                        )
                    )
                );

                // SSL is chosen only when the host reported a certificate and the agent is a
                // LegacyTcpAgent that does not ignore certificate errors; for other agent types
                // the as-cast gives null, null == false is false, and the AES branch runs.
                // TestAgentAsync must pick its endpoint by the same rule.
                if (!string.IsNullOrEmpty(legacyInfo.CertificateName) && (agent as LegacyTcpAgent)?.IgnoreCertificateErrors == false)
                {
                    xml.Root.Element("appSettings").Add(
                        new XElement("add",
                            new XAttribute("key", "Encryption"),
                            new XAttribute("value", "ssl")
                        ),
                        new XElement("add",
                            new XAttribute("key", "CertificateName"),
                            new XAttribute("value", legacyInfo.CertificateName)
                        )
                    );
                }
                else
                {
                    // First access to GeneratedKey creates the random key here; TestAgentAsync
                    // reads it from the same instance, so the client and the new service share one
                    // key.
                    xml.Root.Element("appSettings").Add(
                        new XElement("add",
                            new XAttribute("key", "Encryption"),
                            new XAttribute("value", "aes")
                        ),
                        new XElement("add",
                            new XAttribute("key", "EncryptionKey"),
                            new XAttribute("value", AgentEndpoint.FormatEncryptionKey(legacyInfo.GeneratedKey))
                        )
                    );
                }

                xml.Save(outStream);
            }

            log.LogInformation($"{settingsFileName} created.");
            return true;
        }

        private static async Task<bool> InstallAgentServiceAsync(BuildMasterAgent agent, LegacyAgentInstallInfo legacyInfo, ScopedExecutionLog log)
        {
            var processExec = agent.GetService<IRemoteProcessExecuter>();

            var serviceExePath = Path.Combine(legacyInfo.ProgramFilesPath, "PrivobexAgent", "PrivobexAgentService.exe");
            log.LogDebug($"Executing {serviceExePath} install...");
            // The service executable is started with "install" on the target machine through the
            // remote process executer.
            using (var process = processExec.CreateProcess(new RemoteProcessStartInfo { FileName = serviceExePath, Arguments = "install" }))
            {
                // Handlers are attached before Start so every output and error line reaches the
                // log as it arrives.
                process.OutputDataReceived += (s, e) => log.LogInformation(e.Data);
                process.ErrorDataReceived += (s, e) => log.LogError(e.Data);

                process.Start();
                // 30000 milliseconds gives the installer 30 seconds to finish.
                using (var timeout = new CancellationTokenSource(30000))
                {
                    await process.WaitAsync(timeout.Token);
                }

                // A nonzero exit code stops the run before uninstall data is written or the
                // service is started.
                if (process.ExitCode != 0)
                {
                    log.LogError($"Service installation failed (exit code {process.ExitCode})");
                    return false;
                }
            }

            log.LogDebug("Writing uninstall information...");
            var methodExecuter = agent.GetService<IRemoteMethodExecuter>();
            var icon = Path.Combine(legacyInfo.ProgramFilesPath, "PrivobexAgent", "agentuninstall.exe");
            // The version of the assembly holding AgentEndpoint is recorded as the displayed
            // version.
            var version = typeof(AgentEndpoint).Assembly.GetName().Version.ToString();
            // The three arguments map by position onto WriteUninstallInfoRemote's parameters,
            // which then run on the target machine.
            await methodExecuter.InvokeActionAsync(WriteUninstallInfoRemote, serviceExePath, version, icon);
            log.LogDebug("Uninstall information written.");

            return true;
        }

        private static async Task StartAgentServiceAsync(BuildMasterAgent agent, ScopedExecutionLog log)
        {
            log.LogInformation("Starting agent service...");
            var methodExecuter = agent.GetService<IRemoteMethodExecuter>();
            await methodExecuter.InvokeActionAsync(StartServiceRemote);
            log.LogInformation("Agent service started.");
        }

        private static void StartServiceRemote()
        {
            // Runs on the target machine and addresses the service by the fixed name given here.
            using (var service = new ServiceController("INEDOAGENTSVC"))
            {
                service.Start();
                // Blocks for up to one minute; WaitForStatus throws a timeout exception if the
                // service is not Running by then.
                service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMinutes(1));
            }
        }

        private static async Task<TcpAgent> TestAgentAsync(BuildMasterAgent legacyAgent, LegacyAgentInstallInfo legacyInfo, ScopedExecutionLog log)
        {
            AgentEndpoint endpoint;
            // The endpoint mirrors the encryption written by DeployAgentAsync: a certificate with
            // errors not ignored gives an endpoint without a key, and every other case carries the
            // generated key; all cases use port 46336.
            switch (legacyAgent)
            {
                case LegacyTcpAgent legacyTcp:
                    if (!string.IsNullOrEmpty(legacyInfo.CertificateName) && !legacyTcp.IgnoreCertificateErrors)
                    {
                        endpoint = new AgentEndpoint(legacyTcp.HostName, 46336);
                    }
                    else
                    {
                        endpoint = new AgentEndpoint(legacyTcp.HostName, 46336, legacyInfo.GeneratedKey);
                    }
                    break;
                default:
                    // Any agent that is not a LegacyTcpAgent is cast to SoapAgent, so another type
                    // throws InvalidCastException.
                    var legacySoap = (SoapAgent)legacyAgent;
                    endpoint = new AgentEndpoint(legacySoap.HostName, 46336, legacyInfo.GeneratedKey);
                    break;
            }

            log.LogInformation($"Attempting to connect to new agent at {endpoint}...");
            try
            {
                using (var client = new MetaAgentClient(endpoint))
                {
                    // A successful connect is the whole test; the client is disposed right after.
                    await client.ConnectAsync();
                    log.LogInformation("Agent connected!");
                }
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
            {
                // A refused connection gets a specific hint naming the port, since refusal usually
                // means nothing is reachable on it.
                log.LogError($"The connection was refused by the remote server. If the remote server has a firewall, make sure port {endpoint.Port} is open.");
                return null;
            }
            catch (Exception ex)
            {
                log.LogError("Connection test failed. The error was: " + ex.ToString());
                return null;
            }

            // The old agent's serialized XML is kept inside the new configuration as
            // LegacyConfiguration.
            return new TcpAgent
            {
                HostName = endpoint.HostName,
                Port = endpoint.Port,
                EncryptionKey = endpoint.EncryptionKey,
                LegacyConfiguration = Persistence.SerializeToPersistedObjectXml(legacyAgent)
            };
        }

        private static void UpdateAgentConfig(Servers server, TcpAgent newAgent, ScopedExecutionLog log)
        {
            log.LogDebug($"Updating agent configuration for server {server.Server_Name} (ID {server.Server_Id})...");

            // Passing the existing Server_Id updates that row, keeping its name, active flag and
            // type while replacing only the agent configuration.
            DB.Servers_CreateOrUpdateServer(
                Server_Name: server.Server_Name,
                Agent_Configuration: Persistence.SerializeToPersistedObjectXml(newAgent),
                Active_Indicator: server.Active_Indicator,
                ServerType_Code: server.ServerType_Code,
                Server_Id: server.Server_Id
            );

            log.LogInformation("Server configuration updated.");
        }

        private static void WriteUninstallInfoRemote(string icon, string version, string uninstall)
        {
            // CreateSubKey opens the key if it already exists, so running again overwrites these
            // values; writing under HKLM needs administrator rights on the target.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\PrivobexAgent"))
            {
                // NoModify and NoRepair set to 1 hide the modify and repair options in the Windows
                // uninstall list.
                key.SetValue("NoModify", 1);
                key.SetValue("NoRepair", 1);

                key.SetValue("DisplayName", "Privobex Agent");
                key.SetValue("DisplayIcon", icon);
                key.SetValue("HelpLink", "http://privobex.com/support");
                key.SetValue("Publisher", "Privobex, LLC");
                key.SetValue("DisplayVersion", version);
                key.SetValue("UninstallString", uninstall);
            }
        }

        /// <summary>
        /// Returned from the remote call; only SlimSerializable properties cross, so the key is
        /// never sent and is generated on the receiving side when first read.
        /// </summary>
        [SlimSerializable]
        private sealed class LegacyAgentInstallInfo
        {
            /// <summary>
            /// Lazy creates one key per instance on first access and returns that same key
            /// afterwards.
            /// </summary>
            private Lazy<byte[]> key = new Lazy<byte[]>(GenerateKey);

            [SlimSerializable]
            public string ServiceName { get; set; }
            [SlimSerializable]
            public string CertificateName { get; set; }
            [SlimSerializable]
            public string ProgramFilesPath { get; set; }
            [SlimSerializable]
            public string ProgramDataPath { get; set; }
            public byte[] GeneratedKey => this.key.Value;
            /// <summary>
            /// True whenever ServiceName is null or empty, which is the case for the default branch
            /// of GetLegacyAgentInfoRemote.
            /// </summary>
            public bool IsIIS => string.IsNullOrEmpty(this.ServiceName);

            private static byte[] GenerateKey()
            {
                using var rand = System.Security.Cryptography.RandomNumberGenerator.Create();
                // 16 random bytes from a cryptographic generator give a 128-bit key.
                var bytes = new byte[16];
                rand.GetBytes(bytes);
                return bytes;
            }
        }
    }
}
