/*
 * Fetches a stored artifact zip from the artifact library and puts it on an agent, either as a
 * single zip file or by extracting it into the target directory. Execute packs the persisted
 * settings into DeployArtifactOptions and hands them, a logger and a cancellation check to
 * DeployBuildArtifact. That method resolves which stored zip to use through TryGetArtifactPath,
 * then either copies the zip as is or calls DeployIncremental. DeployIncremental compares the
 * zip's listing with the target tree and, where it can, sends only the changed files. Files
 * missing from the artifact are deleted only when ClearTargetDirectory is set, and when files are
 * sent, only after the zip has reached the agent.
 */
using System;
using Privobex.ExecutionEngine;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.IO;
using System.IO.Compression;
using System.IO;
using Privobex.BuildMaster.Files;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.Documentation;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using static Privobex.Util;

namespace Privobex.BuildMaster.Extensibility.Actions.Artifacts
{
    [DisplayName("Deploy Build Artifact")]
    [Description("Retrieves the specified artifact from the artifact library and deploys it to a directory.")]
    [CustomEditor(typeof(DeployArtifactActionEditor))]
    [RequiresInterface(typeof(IFileOperationsExecuter))]
    [Tag("artifacts")]
    public sealed class DeployArtifactAction : AgentBasedActionBase
    {
        /// <summary>
        /// Backing field for DoNotClearTargetDirectory, stored inverted; starting at true means a
        /// new action clears the target unless told not to.
        /// </summary>
        private bool clearTarget = true;

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Deploy ", new Hilite(this.ArtifactName), " Artifact"),
                new RichDescription("to ", new DirectoryHilite(this.OverriddenTargetDirectory))
            );
        }


        [Persistent]
        public string ArtifactName { get; set; }
        /// <summary>
        /// When set, the zip is copied to the target as "&lt;ArtifactName&gt;.zip", and nothing is
        /// extracted or deleted.
        /// </summary>
        [Persistent]
        public bool DeployAsZipFile { get; set; }
        /// <summary>
        /// Persisted in negative form over clearTarget; the getter and setter each flip the value.
        /// </summary>
        [Persistent]
        public bool DoNotClearTargetDirectory
        {
            get { return !this.clearTarget; }
            set { this.clearTarget = !value; }
        }
        /// <summary>
        /// Adds one debug line for each transferred file, deleted file and deleted folder.
        /// </summary>
        [Persistent]
        public bool LogIndividualFiles { get; set; }

        protected override void Execute()
        {
            try
            {
                // The DeployArtifactOptions constructor throws on an empty or whitespace name, or
                // on one with invalid file-name characters, so such a setting fails before any
                // lookup. UseFurthestBuildForReferencedDeployable comes from global configuration,
                // not from the action.
                DeployBuildArtifact(
                    this.Context,
                    new DeployArtifactOptions(this.ArtifactName)
                    {
                        DeployAsZipFile        = this.DeployAsZipFile,
                        ClearTargetDirectory   = !this.DoNotClearTargetDirectory,
                        LogIndividualFiles     = this.LogIndividualFiles,
                        UseFurthestBuildForReferencedDeployable = BuildMasterConfig.Artifacts.UseFurthestBuildForReferencedDeployable
                    },
                    this.CreateActionLogMessageDelegator(),
                    new Action(this.ThrowIfCanceledOrTimeoutExpired)
                );
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                // Same unwrapping as in other actions: the inner exception is rethrown, or the
                // wrapper itself when there is none.
                if (ex.InnerException != null)
                {
                    throw ex.InnerException;
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Runs the deploy; all four arguments are required. When no stored zip is found it logs an
        /// error and returns without throwing, so the target is left unchanged.
        /// </summary>
        private static void DeployBuildArtifact(IAgentBasedActionExecutionContext context, DeployArtifactOptions options, ActionLogMessageDelegator logger, Action throwIfCanceledOrTimeoutExpired)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }
            if (throwIfCanceledOrTimeoutExpired == null)
            {
                throw new ArgumentNullException(nameof(throwIfCanceledOrTimeoutExpired));
            }

            var artifactsBasePath = BuildMasterConfig.Artifacts.BasePath;
            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
            // First cancellation check, before any library lookup.
            throwIfCanceledOrTimeoutExpired();

            // May return null, for example when the action group's deployable is referenced but
            // has no build; a null path and a missing file both end in the error below.
            var artifactPath = TryGetArtifactPath(context, options, artifactsBasePath, logger);

            logger.LogDebug("Loading file from {0}...", artifactPath);

            // The library path is checked with File.Exists in this process rather than on the
            // agent, because the zip is read from this machine and then sent over.
            if (artifactPath == null || !File.Exists(artifactPath))
            {
                logger.LogError("The artifact could not be found.");
                return;
            }

            if (options.DeployAsZipFile)
            {
                logger.LogDebug("Transferring artifact as zip file...");

                // The source side of the copy is a local agent because artifactPath lies on this
                // machine; the destination is the target agent.
                var localFileOps = BuildMasterAgent.CreateLocalAgent().GetService<IFileOperationsExecuter>();
                // Only this one file is written; an artifact named Web lands as Web.zip inside the
                // target directory.
                Util.Files.TransferFile(localFileOps, artifactPath, fileOps, fileOps.CombinePath(context.TargetDirectory, options.ArtifactName + ".zip"));
            }
            else
            {
                DeployIncremental(context, options, logger, artifactPath, throwIfCanceledOrTimeoutExpired);
            }

            logger.LogInformation("Artifact deployed.");
        }
        /// <summary>
        /// Picks one stored zip from the candidate list in three passes and returns its path, or
        /// null. Candidates come from PossibleArtifactPath in their given order, and each pass
        /// takes the first match, so that order decides between several hits.
        /// </summary>
        private static string TryGetArtifactPath(
            IAgentBasedActionExecutionContext context, 
            DeployArtifactOptions options, 
            string artifactsBasePath, 
            ActionLogMessageDelegator logger)
        {
            var possibleArtifacts = PossibleArtifactPath.GetAllPossibleArtifactPaths(context, options, artifactsBasePath);

            logger.LogDebug("Attempting to get artifact associated with deployable ID: {0}", context.DeployableId.GetValueOrDefault());

            // check action group deployable artifact
            var associatedArtifact = possibleArtifacts.FirstOrDefault(dep => dep.DeployableId == context.DeployableId.GetValueOrDefault());
            // Pass one uses the candidate for the action group's own deployable, with a null
            // DeployableId compared as 0.
            if (associatedArtifact != null)
            {
                // A referenced deployable with no build number ends the search with null; the
                // later passes are not tried in this case.
                if(associatedArtifact.IsReferenced && string.IsNullOrEmpty(associatedArtifact.BuildNumber))
                {
                    logger.LogError("The associated deployable (ID: {0}) referencing release \"{1}\" does not have an associated build.", associatedArtifact.DeployableId, associatedArtifact.ReleaseNumber);
                    return null;
                }

                if (File.Exists(associatedArtifact.AbsolutePath))
                {
                    logger.LogDebug("Artifact for action group's deployable found at: {0}", associatedArtifact.AbsolutePath);
                    return associatedArtifact.AbsolutePath;
                }

                // A missing file here is not fatal, and the search moves on to the other passes.
                logger.LogDebug("Artifact not found at: {0}", associatedArtifact.AbsolutePath);
            }

            // check for non-referenced deployable artifact
            logger.LogDebug("No artifact associated with deployable. Searching for non-referenced artifact with the name \"{0}\"...", options.ArtifactName);
            // Pass two takes the first non-referenced candidate whose file exists; File.Exists
            // returns false for a null path, so candidates without a path are skipped.
            var unreferencedArtifact = possibleArtifacts.FirstOrDefault(dep => !dep.IsReferenced && File.Exists(dep.AbsolutePath));
            if (unreferencedArtifact != null)
            {
                logger.LogDebug("A non-referenced deployable artifact was found with the name \"{0}\" at path: {1}", options.ArtifactName, unreferencedArtifact.AbsolutePath);
                return unreferencedArtifact.AbsolutePath;
            }

            // check for referenced release artifact (optionally taking the furthest built release)
            logger.LogDebug("No non-referenced artifact found that matches the name \"{0}\".", options.ArtifactName);
            logger.LogDebug("Searching for referenced release artifacts with the name \"{0}\"...", options.ArtifactName);
            // Pass three takes the first referenced candidate with an existing file. The candidate
            // list is built from options, which carry the furthest-build setting.
            var referencedArtifact = possibleArtifacts.FirstOrDefault(dep => dep.IsReferenced && dep.AbsolutePath != null && File.Exists(dep.AbsolutePath));
            if (referencedArtifact != null)
            {
                logger.LogDebug("A referenced deployable artifact was found with the name \"{0}\" at path: {1}", options.ArtifactName, referencedArtifact.AbsolutePath);
                return referencedArtifact.AbsolutePath;
            }

            logger.LogDebug("No matching artifact could be found for referenced releases.");
            return null;
        }

        /// <summary>
        /// Brings the target directory in line with the zip while moving as little data as
        /// possible. It lists the target recursively and reads the zip's entries.
        /// CompareDirectories then sorts paths into files to send, keep and delete, and folders to
        /// delete. One of three paths follows: a reduced zip of changed files, the whole artifact,
        /// or deletions only when nothing changed.
        /// </summary>
        private static void DeployIncremental(IAgentBasedActionExecutionContext context, DeployArtifactOptions options, ActionLogMessageDelegator logger, string artifactPath, Action throwIfCanceledOrTimeoutExpired)
        {
            var fileOps = context.Agent.GetService<IFileOperationsExecuter>();

            logger.LogDebug("Getting list of files in target path...");
            // Recurse lists every level, so files deep in the tree take part in the comparison.
            var targetEntry = fileOps.GetDirectoryEntry(
                new GetDirectoryEntryCommand
                {
                    Path = context.TargetDirectory,
                    IncludeRootPath = true,
                    Recurse = true
                }
            ).Entry;
            throwIfCanceledOrTimeoutExpired();

            logger.LogDebug("Getting list of files in artifact...");
            var artifactEntry = Util.Files.GetZipEntryInfo(artifactPath);

            var filesToTransfer = new List<string>();
            var filesToPreserve = new List<string>();
            var filesToDelete = new List<string>();
            var foldersToDelete = new List<string>();

            logger.LogDebug("Determining which files need to be deployed...");
            // Fills the four lists in place; this step changes nothing on the agent.
            Util.Files.Comparison.CompareDirectories(artifactEntry, targetEntry, filesToTransfer, filesToPreserve, filesToDelete, foldersToDelete);
            throwIfCanceledOrTimeoutExpired();

            // Counts files across every folder level of the zip, with a null Files list counting
            // as zero; this total decides between the reduced and full transfer below.
            int artifactFileCount = artifactEntry.Flatten().SelectMany(d => d.Files ?? new FileEntryInfo[0]).Count();
            logger.LogDebug("{0} files in artifact; {1} files have changed", artifactFileCount, filesToTransfer.Count);

            // Deletion is wrapped in a delegate so each branch can run it at its own point, and
            // only when ClearTargetDirectory is set.
            Action deleteFilesAndFolders =
                () =>
                {
                    if (filesToDelete.Count > 0)
                    {
                        logger.LogDebug("{0} files not present in artifact; deleting from target...", filesToDelete.Count);
                        if (options.LogIndividualFiles)
                        {
                            foreach (var name in filesToDelete)
                            {
                                logger.LogDebug("\t" + name);
                            }
                        }
                        // Files are deleted before folders.
                        FileOperationsExecuter.DeleteFiles(fileOps, filesToDelete.ToArray());
                    }
                    else
                    {
                        logger.LogDebug("Target does not contain any files not present in artifact.");
                    }

                    if (foldersToDelete.Count > 0)
                    {
                        logger.LogDebug("{0} folders not present in artifact; deleting from target...", foldersToDelete.Count);
                        if (options.LogIndividualFiles)
                        {
                            foreach (var name in foldersToDelete)
                            {
                                logger.LogDebug("\t" + name);
                            }
                        }
                        FileOperationsExecuter.DeleteDirectories(fileOps, foldersToDelete.ToArray());
                    }
                    else
                    {
                        logger.LogDebug("Target does not contain any folders not present in artifact.");
                    }
                };

            if (filesToTransfer.Count > 0 )
            {
                logger.LogDebug("Deploying files...");
                if (options.LogIndividualFiles)
                {
                    foreach (var file in filesToTransfer)
                    {
                        logger.LogDebug(file);
                    }
                }
                
                // Sends a reduced zip when only some files changed. With 100 files in the artifact
                // and 3 changed, a 3-entry zip is built; when all 100 changed, the full-artifact
                // code after this block runs instead.
                if (filesToTransfer.Count < artifactFileCount)
                {
                    // The reduced zip is built in a local temp file, which the outer finally
                    // removes whatever happens.
                    string tempSrc = Path.GetTempFileName();
                    try
                    {
                        // Opens the artifact for reading and a new archive over the temp file. The
                        // archive gets leaveOpen true, and the usings dispose in reverse order, so
                        // the archive finishes writing before fs is closed.
                        using (var srcZip = new ZipArchive(File.OpenRead(artifactPath), ZipArchiveMode.Read))
                        using (var fs = File.Create(tempSrc))
                        using (var archive = new ZipArchive(fs, ZipArchiveMode.Create, true))
                        {
                            // Names from the comparison are trimmed of a leading '/' so they match
                            // the entry names inside the zip.
                            foreach (var entry in filesToTransfer.Select(n => srcZip.GetEntry(n.TrimStart('/'))))
                            {
                                CompressionLevel level;
                                // Entries that compressed well are recompressed quickly and the
                                // rest are stored. 900 of 1000 bytes gives 0.9, below 0.95, so
                                // Fastest; 980 of 1000 gives 0.98, so NoCompression. A zero-length
                                // entry skips the division and is stored.
                                if (entry.Length > 0 && ((double)entry.CompressedLength / (double)entry.Length) < 0.95)
                                {
                                    level = CompressionLevel.Fastest;
                                }
                                else
                                {
                                    level = CompressionLevel.NoCompression;
                                }

                                var newEntry = archive.CreateEntry(entry.FullName, level);
                                // Keeps the source entry's clock time, with the offset set to
                                // zero.
                                newEntry.LastWriteTime = new DateTimeOffset(entry.LastWriteTime.DateTime, TimeSpan.Zero);
                                using (var entryStream = entry.Open())
                                using (var newEntryStream = newEntry.Open())
                                {
                                    entryStream.CopyTo(newEntryStream);
                                }
                                // Checked once per copied entry, so a long rebuild can stop
                                // between entries.
                                throwIfCanceledOrTimeoutExpired();
                            }
                        }

                        // this is what needs to be uploaded; if something fails before this, we don't care, since target hasn't been changed at all
                        var localArtifactsPath = fileOps.CombinePath(FileOperationsExecuter.GetBaseWorkingDirectory(fileOps), "_Artifacts");
                        // The upload folder must exist on the agent before the transfer.
                        FileOperationsExecuter.CreateDirectory(fileOps, localArtifactsPath);

                        var localIntermediateArtifactPath = fileOps.CombinePath(localArtifactsPath, Guid.NewGuid().ToString("N") + ".zip");

                        var localFileOps = BuildMasterAgent.CreateLocalAgent().GetService<IFileOperationsExecuter>();
                        // Moves the reduced zip from this machine to the agent under a GUID name.
                        Util.Files.TransferFile(localFileOps, tempSrc, fileOps, localIntermediateArtifactPath);

                        try
                        {
                            // Last cancellation point before the target is changed; cancelling
                            // here still removes the uploaded zip through the finally below.
                            throwIfCanceledOrTimeoutExpired();

                            // Stale files are removed before extraction; with the option off they
                            // stay beside the new content.
                            if (options.ClearTargetDirectory)
                            {
                                deleteFilesAndFolders();
                            }

                            logger.LogDebug("Extracting artifact zip file...");
                            // Overwrite replaces changed files in place; unchanged files are not
                            // in this zip and stay as they are.
                            FileOperationsExecuter.ExtractZipFile(
                                writeOps: fileOps,
                                sourceArchivePath: localIntermediateArtifactPath,
                                destinationDirectory: context.TargetDirectory,
                                options: FileCreationOptions.Overwrite
                            );
                        }
                        finally
                        {
                            logger.LogDebug("Cleaning up...");
                            // The uploaded zip is removed even when extraction fails; a failed
                            // delete is swallowed so any earlier exception is kept.
                            try { FileOperationsExecuter.DeleteFile(fileOps, localIntermediateArtifactPath); }
                            catch { }
                        }
                    }
                    finally
                    {
                        FileEx.Delete(tempSrc);
                    }

                    // Returns so the full-artifact transfer below does not also run.
                    return;
                }

                // transfer the file to the target agent
                var remoteTempFileName = fileOps.CombinePath(context.TempDirectory, Guid.NewGuid().ToString("N") + ".zip");
                // Source operations come from a local agent because artifactPath is on this
                // machine.
                var remoteFileOps = BuildMasterAgent.CreateLocalAgent().GetService<IFileOperationsExecuter>();
                Util.Files.TransferFile(remoteFileOps, artifactPath, fileOps, remoteTempFileName);

                if (options.ClearTargetDirectory)
                {
                    deleteFilesAndFolders();
                }

                logger.LogDebug("Extracting artifact zip file...");
                FileOperationsExecuter.ExtractZipFile(
                    writeOps: fileOps,
                    sourceArchivePath: remoteTempFileName,
                    destinationDirectory: context.TargetDirectory,
                    options: FileCreationOptions.Overwrite
                );

                logger.LogDebug("Cleaning up...");
                FileOperationsExecuter.DeleteFile(fileOps, remoteTempFileName);
            }
            else if(options.ClearTargetDirectory)
            {
                // Nothing changed but clearing is enabled, so only files and folders missing from
                // the artifact are removed and nothing is uploaded.
                deleteFilesAndFolders();
            }
        }
    }
}
