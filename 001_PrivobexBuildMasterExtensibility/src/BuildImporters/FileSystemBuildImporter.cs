using System;
using System.ComponentModel;
using System.IO;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.Diagnostics;
using Privobex.Serialization;
using Privobex.Agents;
using Privobex.Web;
using System.Linq;
using Privobex.BuildMaster.Artifacts;

namespace Privobex.BuildMaster.Extensibility.BuildImporters
{
    /// <summary>
    /// Imports artifacts from the file system.
    /// </summary>
    [DisplayName("File System")]
    [Description("Imports artifacts from the file system on the local or a remote server.")]
    [BuildImporterTemplate(typeof(FileSystemBuildImporterTemplate))]
    [CustomEditor(typeof(FileSystemBuildImporterEditor))]
    public sealed class FileSystemBuildImporter : BuildImporterBase
    {
        /// <summary>
        /// Gets or sets the drop location.
        /// </summary>
        [Persistent]
        public string DropLocation { get; set; }
        /// <summary>
        /// Gets or sets the list of file masks to include when importing.
        /// The file names should be relative paths below the drop location.
        /// File names and patterns recognized by the FileMask type are allowed.
        /// </summary>
        [Persistent]
        public string[] FileMasks { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether to zip the files in the drop location
        /// before copying to BuildMaster.
        /// </summary>
        [Persistent]
        public bool ZipFilesInDropLocation { get; set; }
        /// <summary>
        /// Gets or sets the name of the artifact name to use if creating a single zip artifact from the drop location.
        /// </summary>
        [Persistent]
        public string SingleFileArtifactName { get; set; }

        /// <summary>
        /// Imports builds.
        /// </summary>
        /// <param name="context">Context providing access to BuildMaster configuration.</param>
        public override void Import(IBuildImporterContext context)
        {
            this.LogInformation("Beginning file system artifact import...");
            // A blank or whitespace location logs an error and imports nothing, without throwing.
            if (string.IsNullOrWhiteSpace(this.DropLocation))
            {
                this.LogError("Configuration error: Drop location has not been specified.");
                return;
            }

            // Uses server 1 when the context names no server; the agent is disposed after import.
            using (var agent = BuildMasterAgent.Create(context.ServerId ?? 1))
            {
                var ops = agent.GetService<IFileOperationsExecuter>();
                // Recursion is only needed when zipping; otherwise only top-level files are
                // listed.
                var drop = ops.GetDirectoryEntry(new GetDirectoryEntryCommand()
                {
                    Path = this.DropLocation,
                    Recurse = this.ZipFilesInDropLocation,
                    IncludeRootPath = true
                }).Entry;
                // The masks are resolved against the drop root, so the masks are relative paths.
                var matches = Util.Files.Comparison.GetMatches(this.DropLocation, drop, this.FileMasks);
                this.LogDebug("File matches: " + matches.Length);
                if (this.ZipFilesInDropLocation)
                {
                    // Every match goes into one artifact named SingleFileArtifactName, with paths
                    // kept relative to the drop location.
                    using (var artifact = new ArtifactBuilder(new ArtifactIdentifier(context.ApplicationId, context.ReleaseNumber, context.BuildNumber, context.DeployableId, this.SingleFileArtifactName), context.ExecutionId))
                    {
                        artifact.RootPath = this.DropLocation;
						foreach (var file in matches)
						{
							this.LogDebug("Adding " + file.Path + " to artifact...");
							// Commit happens only after all files are added; an exception skips
							// it.
							artifact.Add(file, ops);
						}
                        artifact.Commit();
                    }
                }
                else
                {
                    // Only file entries become artifacts; directories are skipped in this mode.
                    foreach (var file in matches.OfType<FileEntryInfo>())
                    {
                        // The artifact name drops the extension, so "app.zip" and "app.txt" both
                        // map to "app".
                        var artifactName = Path.GetFileNameWithoutExtension(file.Name);
                        var identity = new ArtifactIdentifier(context.ApplicationId, context.ReleaseNumber, context.BuildNumber, context.DeployableId, artifactName);
                        this.LogDebug("Adding " + artifactName + " artifact from " + file.Path + "...");
                        //If the artifact is a zip file, then copy it directly
                        if (file.Name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                        {
                            // Existing zips are stored as is, without repacking.
                            using (var stream = FileOperationsExecuter.OpenFile(ops, file.Path, FileMode.Open, FileAccess.Read))
                                Artifact.CreateArtifact(
                                    identity.ApplicationId,
                                    identity.ReleaseNumber,
                                    identity.BuildNumber,
                                    identity.DeployableId,
                                    context.ExecutionId,
                                    identity.ArtifactName,
                                    stream,
                                    true);
                        }
                        //Otherwise if it is a file, then zip it up before adding it
                        else
                        {
                            using (var artifact = new ArtifactBuilder(identity, context.ExecutionId))
                            {
                                // The root is the file's own folder, so the zip holds just the
                                // bare file name.
                                artifact.RootPath = Path.GetDirectoryName(file.Path);
                                artifact.Add(file, ops);
                                artifact.Commit();
                            }
                        }
                    }
                }
            }
            // Logged even when nothing matched.
            this.LogInformation("File system artifact import complete.");
        }
    }
}
