/*
 * Deploys a stored build artifact to a directory on an agent, picking the source release and build
 * either from explicit settings or from the running deployment context. ExecuteAsync checks the
 * mode settings and asks FindArtifact to resolve application, release, build and deployable into
 * one artifact. It then picks one of four transfer modes in this order: full staged extract, copy
 * as a single zip file, optimized staged extract of changed entries, or per-file copy. The two
 * comparing modes list the target first and walk the archive entries, checking each entry against
 * that listing by timestamp and size. Both record each entry path with its parents and afterwards
 * can delete listed items that were never recorded. EnsureEntryStaysInTarget runs on each entry
 * before its destination path is built.
 */
using System.ComponentModel;
using System.IO.Compression;
using Privobex.Agents;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.Artifacts;

/// <summary>
/// The DefaultProperty attribute makes ArtifactName the property that a bare value binds to. The
/// Note text explains the "latest" and "furthest" keywords, which FindArtifact handles when it
/// resolves BuildNumber.
/// </summary>
[DisplayName("Deploy Artifact")]
[Description("Retrieves the specified artifact from the artifact library and deploys it to a directory.")]
[ScriptAlias("Deploy-Artifact")]
[Note("Specifying \"latest\" as the source package number will attempt to retrieve the artifact from the most recently created build, whereas \"furthest\" will use the one that has been deployed to the furthest environment in the pipeline.")]
[DefaultProperty(nameof(ArtifactName))]
[Tag("files")]
public sealed class DeployArtifactOperation : ExecuteOperation
{
    /// <summary>
    /// Set with Interlocked.Exchange to the sum of all entry lengths, only in the per-file copy
    /// path, before its entry loop starts.
    /// </summary>
    private long totalBytes = 0;
    /// <summary>
    /// Grows by each entry's length in the per-file copy path, including skipped unchanged files
    /// and directory entries, so it reaches totalBytes once the loop finishes.
    /// </summary>
    private long bytesTransferred = 0; 

    [ScriptAlias("Name")]
    [DisplayName("Artifact name")]
    [DefaultValue("Default")]
    public string ArtifactName { get; set; }

    [ScriptAlias("To")]
    [DisplayName("To directory")]
    [PlaceholderText("$WorkingDirectory")]
    [FieldEditMode(FieldEditMode.ServerDirectoryPath)]
    public string TargetDirectory { get; set; }

    [Category("Source")]
    [ScriptAlias("Application")]
    [DisplayName("Application name")]
    [PlaceholderText("$ApplicationName")]
    public string ApplicationName { get; set; }

    [Category("Source")]
    [ScriptAlias("Release")]
    [DisplayName("Release number")]
    [PlaceholderText("$ReleaseNumber")]
    public string ReleaseNumber { get; set; }

    [Category("Source")]
    [ScriptAlias("Build")]
    [ScriptAlias("Package", Obsolete = true)]
    [DisplayName("Build number")]
    [PlaceholderText("$BuildNumber")]
    [Description("Valid values are specific build numbers, or \"furthest\" or \"latest\".")]
    public string BuildNumber { get; set; }

    [Category("Source")]
    [Undisclosed]
    [ScriptAlias("Deployable")]
    [DisplayName("Deployable name")]
    [PlaceholderText("$DeployableName")]
    public string DeployableName { get; set; }

    [Category("Advanced")]
    [ScriptAlias("DeployAsZipFile")]
    [DisplayName("Deploy as zip file")]
    [Description("When set to \"true\", the This field is only used when deploying as a zip file.")]
    public string DeployAsZipFile { get; set; }

    /// <summary>
    /// Turns the DeployAsZipFile text into an output file name, or null when zip mode is off.
    /// Examples: empty or "False" gives null; "true" with ArtifactName "Web" gives "Web.zip";
    /// "site" gives "site", and ExecuteAsync later appends ".zip".
    /// </summary>
    private string TargetName
    {
        get
        {
            // Both checks ignore case, so "FALSE" and "false" switch zip mode off just like an
            // empty value.
            if (string.IsNullOrEmpty(this.DeployAsZipFile) || string.Equals(this.DeployAsZipFile, bool.FalseString, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            if (string.Equals(this.DeployAsZipFile, bool.TrueString, StringComparison.OrdinalIgnoreCase))
            {
                return this.ArtifactName + ".zip";
            }

            return this.DeployAsZipFile;
        }
    }

    /// <summary>
    /// Cannot be combined with zip mode; ExecuteAsync logs an error and stops without deploying if
    /// both are set.
    /// </summary>
    [Category("Advanced")]
    [ScriptAlias("TransferAll")]
    [DisplayName("Transfer all files")]
    [Description("By default, files will only be transferred if the last modified date or file size has changed. If set to true, all files will be transferred regardless if they have been modified.<br /><br />This value should generally be set to false, except when it would take more time to compare the files than simply transferring and overwriting them all (i.e. the artifact contains thousands of small files).")]
    public bool TransferAllFiles { get; set; }

    /// <summary>
    /// In full staged mode it skips clearing the directory before extraction. In the two comparing
    /// modes it skips deleting listed items that the artifact does not contain.
    /// </summary>
    [Category("Advanced")]
    [ScriptAlias("DoNotClearTarget")]
    [DisplayName("Do not clear target")]
    public bool DoNotClearTargetDirectory { get; set; }

    [Category("Advanced")]
    [ScriptAlias("Verbose")]
    [DisplayName("Verbose logging")]
    public bool VerboseLogging { get; set; }

    /// <summary>
    /// The per-file copy path clears the ReadOnly attribute before overwriting. The staged paths
    /// instead add OverwriteReadOnly to the extraction options.
    /// </summary>
    [Category("Advanced")]
    [ScriptAlias("OverwriteReadOnly")]
    [DisplayName("Overwrite read-only files")]
    public bool IgnoreReadOnly { get; set; }

    /// <summary>
    /// Only reached when TransferAllFiles is false and zip mode is off, because ExecuteAsync tests
    /// those two first.
    /// </summary>
    [Category("Advanced")]
    [ScriptAlias("OptimizedFileTransfer")]
    [DisplayName("Use optimized file transfer")]
    [Description("Transfers artifact files using a new implementation that increases performance. This feature is still experimental, so verify results before using in production. This option is ignored if TransferAllFiles is true.")]
    public bool OptimizedFileTransfer { get; set; }

    /// <summary>
    /// Setting errors are logged and end the run without an exception; only the context type check
    /// throws. The local functions below capture artifact, fileOps, targetPath and comparer from
    /// this scope, so they work only after those are set.
    /// </summary>
    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        if (context is not IBuildMasterContext bmContext)
            throw new NotSupportedException("An instance of IBuildMasterContext is required for this operation.");

        // TargetName is read here and again below. It is computed fresh from DeployAsZipFile each
        // time, so both reads agree within one run.
        if (this.TransferAllFiles && this.TargetName != null)
        {
            this.LogError("TransferAll and DeployAsZipFile properties cannot both be set to true because the behavior is ambiguous.");
            return;
        }

        // FindArtifact has already logged the reason when it returns null, so this only stops the
        // run.
        var artifact = this.FindArtifact(context);
        if (artifact == null)
            return;

        // The artifact record can exist after its file is gone, so the file is checked before any
        // directory is created or cleared on the agent.
        if (!await artifact.FileExistsAsync())
        {
            this.LogError("Artifact file not found at expected path (" + artifact.FullPath + "). It may have been purged as part of a retention policy.");
            return;
        }

        var fileOps = await context.Agent.GetServiceAsync<IFileOperationsExecuter>();

        var targetPath = context.ResolvePath(this.TargetDirectory);
        // A '/' separator means a case-sensitive file system, so paths are compared ordinally;
        // otherwise "Bin" and "bin" count as the same path in every lookup below.
        var comparer = fileOps.DirectorySeparator == '/' ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;

        if (this.VerboseLogging)
            this.LogDebug("Ensuring that " + targetPath + " exists...");

        // Created before any mode runs. The zip copy, the listing and the extraction all expect
        // the target directory to exist.
        await fileOps.CreateDirectoryAsync(targetPath);

        if (this.VerboseLogging)
            this.LogDebug("Artifact file is " + artifact.FullPath);

        if (this.TransferAllFiles)
        {
            var baseWorkingDirectory = await fileOps.GetBaseWorkingDirectoryAsync();

            // A fresh GUID in lowercase "N" form (32 hex digits) gives each run a distinct staged
            // file name in the agent's base working directory.
            var tempName = Guid.NewGuid().ToString("N").ToLowerInvariant();
            var stagedZipFile = fileOps.CombinePath(baseWorkingDirectory, tempName + ".zip");

            // staged defaults to false here, so the helper copies the artifact to the agent before
            // clearing and extracting.
            await DeployStagedArtifactAsync(stagedZipFile, !this.DoNotClearTargetDirectory);
        }
        else if (this.TargetName != null)
        {
            string targetZipFile = fileOps.CombinePath(targetPath, this.TargetName);
            // Example: TargetName "site" becomes "site.zip", while "pkg.ZIP" is kept because the
            // suffix check ignores case.
            if (!this.TargetName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                targetZipFile += ".zip";
            }

            this.LogInformation($"Deploying {this.ArtifactName} artifact as zip file to {AH.CoalesceString(this.TargetDirectory, "working directory")}...");

            this.LogDebug("Deploying artifact to \"" + targetPath + "\"..");

            // FileMode.Create overwrites an existing zip of the same name. Nothing else in the
            // target directory is compared, cleared or removed in this mode.
            using (var sourceStream = await artifact.OpenAsync(default))
            using (var targetStream = await fileOps.OpenFileAsync(targetZipFile, FileMode.Create, FileAccess.Write))
            {
                await sourceStream.CopyToAsync(targetStream, 65536, context.CancellationToken);
            }
        }
        else if (this.OptimizedFileTransfer)
        {
            await DeployArtifactWithOptimizedFileTransferAsync();
        }
        else
        {
            await DeployArtifactWithOldTransferTypeAsync();
        }

        this.LogInformation("Artifact deployed.");

        // Copies the whole artifact to the agent (unless the zip is staged already), optionally clears
        // the target, then extracts it. The staged file is deleted even on failure. A delete error
        // only logs a warning, so it never hides the original exception.
        async Task DeployStagedArtifactAsync(string stagedZipFile, bool clearTarget, bool staged = false)
        {
            this.LogInformation($"Deploying all files in {this.ArtifactName} artifact to {AH.CoalesceString(this.TargetDirectory, "working directory")}...");

            try
            {
                // The optimized path passes staged: true because it has already written its own
                // reduced zip to stagedZipFile.
                if (!staged)
                {
                    this.LogDebug("Staging artifact on agent at: " + stagedZipFile);
                    using (var sourceStream = await artifact.OpenAsync(default))
                    using (var targetStream = await fileOps.OpenFileAsync(stagedZipFile, FileMode.Create, FileAccess.Write))
                    {
                        this.LogDebug("Transferring artifact file...");
                        await sourceStream.CopyToAsync(targetStream, 65536, context.CancellationToken);
                    }

                    this.LogDebug("Artifact transferred.");
                }

                if (clearTarget)
                {
                    this.LogDebug("Clearing target directory...");
                    // Clearing happens after the transfer finishes, so a failed copy leaves the
                    // existing target contents in place.
                    await fileOps.ClearDirectoryAsync(targetPath);
                }

                this.LogDebug($"Extracting artifact to: {targetPath}");
                // Overwrite is always set so entries replace existing files. OverwriteReadOnly is
                // added only when IgnoreReadOnly is true.
                await fileOps.ExtractZipFileAsync(stagedZipFile, targetPath, this.IgnoreReadOnly ? FileCreationOptions.Overwrite | FileCreationOptions.OverwriteReadOnly : FileCreationOptions.Overwrite);
            }
            finally
            {
                this.LogDebug($"Deleting staged zip file...");
                try
                {
                    await fileOps.DeleteFileAsync(stagedZipFile);
                }
                catch (Exception ex)
                {
                    this.LogWarning($"Error deleting staged zip file: {ex.Message}");
                }
            }
        }

        // Builds a staging zip that holds every directory entry but only the changed files.
        // Example: a file whose size or timestamp differs is copied in, while an identical one is
        // left out and its existing copy stays untouched. Stale items are deleted on the agent
        // before the single extraction call at the end.
        async Task DeployArtifactWithOptimizedFileTransferAsync()
        {
            this.LogInformation($"Deploying {this.ArtifactName} artifact to {AH.CoalesceString(this.TargetDirectory, "working directory")}...");
            this.LogDebug($"Getting list of files in {targetPath}...");

            // The listing is taken once before the loop. Every later check and deletion works from
            // this snapshot, keyed with the same comparer so lookups follow the agent's case
            // rules.
            var targetItems = fileOps.GetFileSystemInfos(targetPath, MaskingContext.IncludeAll).ToDictionary(f => f.FullName, comparer);
            this.LogDebug($"Directory {targetPath} currently contains {targetItems.Count} items.");

            // Holds each entry's destination path plus all its parent directories, so a directory
            // that contains a deployed file is never treated as missing.
            var included = new HashSet<string>(comparer);
            var separator = fileOps.DirectorySeparator;

            var baseWorkingDirectory = await fileOps.GetBaseWorkingDirectoryAsync();

            Guid tempName = Guid.NewGuid();
            var stagedZipFile = fileOps.CombinePath(baseWorkingDirectory, tempName.ToString("N").ToLowerInvariant() + ".zip");
            List<string> toDelete = new();
            List<string> directoriesToDelete = new();

            using (var sourceArchive = await artifact.OpenZipAsync(context.CancellationToken))// read file
            using (var targetStream = await fileOps.OpenFileAsync(stagedZipFile, FileMode.Create, FileAccess.Write))
            using (var targetArchive = new ZipArchive(targetStream, ZipArchiveMode.Create))
            {
                foreach (var sourceEntry in sourceArchive.Entries)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    // Throws InvalidDataException for an entry that would land outside targetPath,
                    // before any path is combined or written for it.
                    EnsureEntryStaysInTarget(sourceEntry.FullName);
                    // Zip names use '/', so they are converted to the agent's separator. The
                    // trailing separator is trimmed so that, for example, target "D:\app" and
                    // entry "bin/" give "D:\app\bin", matching the listing's key.
                    var destPath = fileOps.CombinePath(targetPath, sourceEntry.FullName.Replace('/', separator)).TrimEnd(separator);

                    var targetItem = targetItems.GetValueOrDefault(destPath);

                    foreach (var path in GetFullPathWithParentPaths(targetPath, destPath))
                        included.Add(path);

                    if (sourceEntry.IsDirectory())
                    {
                        // A file sits where the archive has a directory. It is queued for deletion
                        // rather than deleted now, and removal happens in the clear-target block
                        // below.
                        if (targetItem is Privobex.IO.SlimFileInfo)
                        {
                            if (this.VerboseLogging)
                                this.LogDebug("Deleting file " + destPath + "...");
                            toDelete.Add(targetItem.FullName);
                        }
                        if (this.VerboseLogging)
                            this.LogDebug("Creating directory " + destPath + "...");
                        // Directory entries are always copied into the staging zip, so extraction
                        // recreates empty directories as well.
                        targetArchive.CreateEntry(sourceEntry.NormalizedFullName());
                        continue;
                    }
                    else if (targetItem is Privobex.IO.SlimDirectoryInfo)
                    {
                        if (this.VerboseLogging)
                            this.LogDebug("Deleting file " + destPath + "...");
                        directoriesToDelete.Add(targetItem.FullName);
                        targetItem = null;
                    }

                    // A file is unchanged only when both its last write time and its size match
                    // the entry. Unchanged files are left out of the staging zip.
                    if (targetItem is Privobex.IO.SlimFileInfo f
                        && f.LastWriteTimeUtc == sourceEntry.LastWriteTime.DateTime
                        && f.Size == sourceEntry.Length)
                    {
                        if (this.VerboseLogging)
                            this.LogDebug("Skipping file " + destPath + "...");
                        continue;
                    }

                    if (this.VerboseLogging)
                        this.LogDebug("Deploying file " + destPath + "...");

                    var createdFileEntry = targetArchive.CreateEntry(sourceEntry.NormalizedFullName());
                    // Copies the entry's timestamp onto the staged entry, so the next run's
                    // comparison has a source time to match against.
                    createdFileEntry.LastWriteTime = sourceEntry.LastWriteTime;
                    using (var sourceFileStream = sourceEntry.Open())
                    using (var targetFileZipStream = createdFileEntry.Open())
                    {
                        await sourceFileStream.CopyToAsync(targetFileZipStream, 65536, context.CancellationToken);
                    }
                }

                // Deletions run before extraction, so they remove only old items and never files
                // that this run extracts.
                if (!this.DoNotClearTargetDirectory)
                {
                    // Remove missing items
                    var baseItems = targetItems.Values.Where(f => !included.Contains(f.FullName)).ToArray();

                    // The conflicting files queued in the loop are merged with files missing from
                    // the artifact. Distinct drops paths that appear in both lists.
                    var removeFiles = baseItems.OfType<Privobex.IO.SlimFileInfo>().Select(f => f.FullName).Concat(toDelete).Distinct().ToArray();
                    if (removeFiles.Length > 0)
                    {
                        if (this.VerboseLogging)
                            this.LogDebug($"Deleting {removeFiles.Length} files from {targetPath}...");
                        await fileOps.DeleteFilesAsync(removeFiles);
                    }

                    // Files are deleted before directories, using the same merge of queued
                    // conflicts and missing items.
                    var removeDirectories = baseItems.OfType<Privobex.IO.SlimDirectoryInfo>().Select(f => f.FullName).Concat(directoriesToDelete).Distinct().ToArray();
                    if (removeDirectories.Length > 0)
                    {
                        if (this.VerboseLogging)
                            this.LogDebug($"Deleting {removeDirectories.Length} directories from {targetPath}...");
                        await fileOps.DeleteDirectoriesAsync(removeDirectories);
                    }
                }
            }

            // Called after the using blocks have closed the staging archive, so its zip directory
            // is written out before extraction. clearTarget is false because stale items were
            // already removed individually.
            await DeployStagedArtifactAsync(stagedZipFile, false, staged: true);
        }

        // Writes each changed file straight to the agent one at a time instead of extracting a
        // zip. It resolves path conflicts right away and restores timestamps so the next run can
        // skip unchanged files.
        async Task DeployArtifactWithOldTransferTypeAsync()
        {
            this.LogInformation($"Deploying {this.ArtifactName} artifact to {AH.CoalesceString(this.TargetDirectory, "working directory")}...");
            this.LogDebug($"Getting list of files in {targetPath}...");

            var targetItems = fileOps.GetFileSystemInfos(targetPath, MaskingContext.IncludeAll).ToDictionary(f => f.FullName, comparer);
            this.LogDebug($"Directory {targetPath} currently contains {targetItems.Count} items.");

            var included = new HashSet<string>(comparer);
            var separator = fileOps.DirectorySeparator;

            using (var sourceArchive = await artifact.OpenZipAsync(context.CancellationToken))
            {
                // Entry lengths are uncompressed sizes, so totalBytes measures the data written
                // out, not the artifact file's size.
                Interlocked.Exchange(ref this.totalBytes, sourceArchive.Entries.Sum(e => e.Length));

                foreach (var sourceEntry in sourceArchive.Entries)
                {
                    context.CancellationToken.ThrowIfCancellationRequested();
                    EnsureEntryStaysInTarget(sourceEntry.FullName);
                    var destPath = fileOps.CombinePath(targetPath, sourceEntry.FullName.Replace('/', separator)).TrimEnd(separator);

                    var targetItem = targetItems.GetValueOrDefault(destPath);

                    foreach (var path in GetFullPathWithParentPaths(targetPath, destPath))
                        included.Add(path);

                    if (sourceEntry.IsDirectory())
                    {
                        if (targetItem is Privobex.IO.SlimFileInfo)
                        {
                            if (this.VerboseLogging)
                                this.LogDebug("Deleting file " + destPath + "...");
                            // A file occupying a directory entry's path is deleted right away, so
                            // CreateDirectoryAsync does not collide with it.
                            await fileOps.DeleteFileAsync(targetItem.FullName);
                        }
                        if (this.VerboseLogging)
                            this.LogDebug("Creating directory " + destPath + "...");
                        await fileOps.CreateDirectoryAsync(destPath);
                    }
                    else
                    {
                        if (targetItem is Privobex.IO.SlimDirectoryInfo)
                        {
                            if (this.VerboseLogging)
                                this.LogDebug("Deleting file " + destPath + "...");
                            // The directory is deleted right away and targetItem is cleared, so
                            // the file is always written in its place.
                            await fileOps.DeleteDirectoryAsync(targetItem.FullName);
                            targetItem = null;
                        }

                        if (targetItem is Privobex.IO.SlimFileInfo f
                            && f.LastWriteTimeUtc == sourceEntry.LastWriteTime.DateTime
                            && f.Size == sourceEntry.Length)
                        {
                            if (this.VerboseLogging)
                                this.LogDebug("Skipping file " + destPath + "...");
                        }
                        else
                        {
                            if (this.VerboseLogging)
                                this.LogDebug("Deploying file " + destPath + "...");

                            // Creates the parent directory first, because a file entry can appear
                            // in the archive before its directory entry does, or with none at all.
                            await fileOps.CreateDirectoryAsync(PathEx.GetDirectoryName(destPath));

                            // The ReadOnly attribute is cleared only when the file exists and
                            // actually has it, and the other attributes are kept as they were.
                            if (this.IgnoreReadOnly && await fileOps.FileExistsAsync(destPath))
                            {
                                var attributes = await fileOps.GetAttributesAsync(destPath);
                                if ((attributes & FileAttributes.ReadOnly) != 0)
                                    await fileOps.SetAttributesAsync(destPath, attributes & ~FileAttributes.ReadOnly);
                            }

                            using (var targetFileStream = await fileOps.OpenFileAsync(destPath, FileMode.Create, FileAccess.Write))
                            using (var sourceFileStream = sourceEntry.Open())
                            {
                                await sourceFileStream.CopyToAsync(targetFileStream, 65536, context.CancellationToken);
                            }

                            // Sets the file's time to the entry's time after writing; without it,
                            // the next run's unchanged check would not match and the file would be
                            // copied again.
                            await fileOps.SetLastWriteTimeAsync(destPath, sourceEntry.LastWriteTime.DateTime);
                        }
                    }

                    Interlocked.Add(ref this.bytesTransferred, sourceEntry.Length);
                }

                if (!this.DoNotClearTargetDirectory)
                {
                    // Remove missing items
                    var baseItems = targetItems.Values.Where(f => !included.Contains(f.FullName)).ToArray();

                    // Only items missing from the artifact are removed here, because this path
                    // deleted its conflicting items inside the loop.
                    var removeFiles = baseItems.OfType<Privobex.IO.SlimFileInfo>().Select(f => f.FullName).ToArray();
                    if (removeFiles.Length > 0)
                    {
                        if (this.VerboseLogging)
                            this.LogDebug($"Deleting {removeFiles.Length} files from {targetPath}...");
                        await fileOps.DeleteFilesAsync(removeFiles);
                    }

                    var removeDirectories = baseItems.OfType<Privobex.IO.SlimDirectoryInfo>().Select(f => f.FullName).ToArray();
                    if (removeDirectories.Length > 0)
                    {
                        if (this.VerboseLogging)
                            this.LogDebug($"Deleting {removeDirectories.Length} directories from {targetPath}...");
                        await fileOps.DeleteDirectoriesAsync(removeDirectories);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Builds the display text from raw configuration values. Example: artifact "Web", application
    /// "Shop", release "2.1" and build "5" give "Deploy Web artifact from Shop (release 2.1, build
    /// 5)" with "to" and the target directory as the second line.
    /// </summary>
    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        var shortDescription = new RichDescription(
            "Deploy ", new Hilite(config[nameof(ArtifactName)]), " artifact"
        );

        var app = config[nameof(ApplicationName)];
        var release = config[nameof(ReleaseNumber)];
        var build = config[nameof(BuildNumber)];

        if (!string.IsNullOrEmpty(app))
            shortDescription.AppendContent(" from ", new Hilite(app));

        // The build number sits inside the release parentheses only when a release is given;
        // otherwise the build branch below adds it.
        if (!string.IsNullOrEmpty(release))
        {
            shortDescription.AppendContent(" (release ", new Hilite(release));
            if (!string.IsNullOrEmpty(build))
                shortDescription.AppendContent(", build ", new Hilite(build));
            shortDescription.AppendContent(")");
        }
        else if (!string.IsNullOrEmpty(build))
        {
            shortDescription.AppendContent(" (build ", new Hilite(build));
        }

        return new ExtendedRichDescription(
            shortDescription,
            new RichDescription(
                "to ", new DirectoryHilite(config[nameof(TargetDirectory)])
            )
        );
    }

    /// <summary>
    /// Resolves four things in turn: source application, release number, build and deployable. Each
    /// step either takes an explicit setting or inherits from the context. Any failed lookup logs
    /// an error and returns null, which ExecuteAsync treats as the end of the run.
    /// </summary>
    private Artifact FindArtifact(IOperationExecutionContext context)
    {
        // ExecuteAsync has already checked the context type, so this cast succeeds when called
        // from there.
        var buildMasterContext = (IBuildMasterContext)context;

        if (string.IsNullOrEmpty(this.ArtifactName))
        {
            this.LogError("Artifact name is missing.");
            return null;
        }

        int sourceApplicationId;
        bool sourceApplicationIdDetected;
        // sourceApplicationIdDetected is true only when the application comes from the context.
        // The release, build and deployable steps below inherit from the context only in that
        // case.
        if (!string.IsNullOrEmpty(this.ApplicationName))
        {
            sourceApplicationIdDetected = false;

            var application = ApplicationCache.GetApplication(this.ApplicationName);
            if (application == null)
            {
                this.LogError("Source application (" + this.ApplicationName + ") was not found.");
                return null;
            }

            this.LogDebug($"Source application is \"{application.Application_Name}\" (ID={application.Application_Id}).");
            sourceApplicationId = application.Application_Id;
        }
        else
        {
            // Prefers the application that the current deployable was imported from, and falls
            // back to the context's own application.
            var importedFromApplication = (context.GetDeployable()?.ImportedFromApplicationId) ?? buildMasterContext.ApplicationId;
            sourceApplicationId = importedFromApplication.Value;

            this.LogDebug($"Inheriting source application (ID={sourceApplicationId}) from context.");
            sourceApplicationIdDetected = true;
        }
        // detect version requirements
        string versionNumber;
        var versioningRequired = true;
        // Inherits the release only when the application was inherited and no release number is
        // given. The number comes from the deployable, then from the context's release ID, then
        // from ReleaseNumber itself.
        if (sourceApplicationIdDetected && string.IsNullOrEmpty(this.ReleaseNumber))
        {
            versionNumber = context.GetDeployable()?.ReleaseNumber
                ?? DB.Releases_GetReleaseSlimById(buildMasterContext.ReleaseId)?.Release_Number
                ?? this.ReleaseNumber;
            this.LogDebug("Inheriting source release number from context.");
        }
        else if (string.IsNullOrEmpty(this.ReleaseNumber) || string.Equals(this.ReleaseNumber, "latest", StringComparison.OrdinalIgnoreCase))
        {
            // Use latest release
            versioningRequired = false;
            // Picks the release with the highest Release_Sequence whose status is not "Cancelled".
            // Example: sequence 3 cancelled and sequence 2 active gives release 2.
            var release = DB.Releases_GetReleasesSlim(sourceApplicationId, null, null, null)
                .OrderByDescending(r => r.Release_Sequence)
                .FirstOrDefault(r => r.ReleaseStatus_Name != "Cancelled");

            if (release == null)
            {
                this.LogError($"Source application (ID={sourceApplicationId}) has no active or deployed releases.");
                return null;
            }

            this.LogDebug($"Release number is \"{release.Release_Number}\".");
            versionNumber = release.Release_Number;
        }
        else
        {
            // An explicit release number must exist in the source application, or the lookup
            // fails.
            versioningRequired = false;
            var release = DB.Releases_GetReleaseSlim(sourceApplicationId, this.ReleaseNumber);
            if (release == null)
            {
                this.LogError($"Source application (ID={sourceApplicationId}) has no \"{this.ReleaseNumber}\" release.");
                return null;
            }

            this.LogDebug($"Release number is \"{release.Release_Number}\".");
            versionNumber = release.Release_Number;
        }

        // versioningRequired stays true only on the inherited-release branch, so this warning
        // fires when a "latest" or "furthest" build is paired with an inherited release.
        if (versioningRequired)
        {
            if (string.Equals(this.BuildNumber, "latest", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(this.BuildNumber, "furthest", StringComparison.OrdinalIgnoreCase))
            {
                this.LogWarning($"Build number is {this.BuildNumber}, but no release number or application name is specified.");
            }
        }

        string buildNumber;
        int? sourceBuildId;
        // The context's build is used only when the release was inherited, no build number is
        // given and the deployable is not imported. Example: an imported deployable with an empty
        // BuildNumber falls through to the "latest" branch instead.
        if (versioningRequired && string.IsNullOrEmpty(this.BuildNumber) && context.GetDeployable()?.IsImported != true)
        {
            var build = DB.Builds_GetBuildById(buildMasterContext.BuildId);

            buildNumber = build.Build_Number;
            sourceBuildId = build.Build_Id; 
            
            this.LogDebug($"Inheriting source build number ({buildNumber}) from context.");
        }
        else if (string.IsNullOrEmpty(this.BuildNumber) || string.Equals(this.BuildNumber, "latest", StringComparison.OrdinalIgnoreCase))
        {
            // Takes the release's latest build; an empty build number means the release has no
            // usable build.
            var release = DB.Releases_GetRelease(sourceApplicationId, versionNumber).Releases_Extended.First();
            if (string.IsNullOrEmpty(release.Latest_Build_Number))
            {
                this.LogError("Source release has no active or deployed builds.");
                return null;
            }

            buildNumber = release.Latest_Build_Number;
            sourceBuildId = release.Latest_Build_Id;
        }
        else if (string.Equals(this.BuildNumber, "furthest", StringComparison.OrdinalIgnoreCase))
        {
            // Same lookup as "latest", but takes the build deployed to the furthest environment.
            var release = DB.Releases_GetRelease(sourceApplicationId, versionNumber).Releases_Extended.First();
            if (string.IsNullOrEmpty(release.Furthest_Build_Number))
            {
                this.LogError("Source release has no active or deployed builds.");
                return null;
            }

            buildNumber = release.Furthest_Build_Number;
            sourceBuildId = release.Furthest_Build_Id;
        }
        else
        {
            // An empty release number is passed as null. A build with status "Rejected" counts as
            // not found.
            var build = DB.Builds_GetBuild(sourceApplicationId, AH.NullIf(versionNumber, string.Empty), this.BuildNumber);
            if (build == null || build.BuildStatus_Name == "Rejected")
            {
                this.LogError($"Source release has no active or deployed \"{this.BuildNumber}\" build.");
                return null;
            }

            buildNumber = build.Build_Number;
            sourceBuildId = build.Build_Id;
        }

        int? sourceDeployableId;
        // With an inherited application, a named deployable is looked up through the context. With
        // an explicit application, it is matched by name, ignoring case, among that application's
        // deployables.
        if (sourceApplicationIdDetected && !string.IsNullOrEmpty(this.DeployableName))
        {
            var deployable = context.GetDeployable(this.DeployableName);
            if (deployable == null)
            {
                this.LogError($"Could not resolve deployable \"{this.DeployableName}\". Make sure it is included in the current release.");
                return null;
            }

            sourceDeployableId = deployable.DeployableId;
            this.LogDebug($"Deployable is \"{deployable.DeployableName}\" (ID={deployable.DeployableId}).");
        }
        else if (!string.IsNullOrEmpty(this.DeployableName))
        {
            var deployable = DB.Applications_GetDeployables(sourceApplicationId)
                .FirstOrDefault(d => string.Equals(d.Deployable_Name, this.DeployableName, StringComparison.OrdinalIgnoreCase));
            if (deployable == null)
            {
                this.LogError($"Could not find deployable \"{this.DeployableName}\" in source application (ID={sourceApplicationId}).");
                return null;
            }

            sourceDeployableId = deployable.Deployable_Id;
            this.LogDebug($"Deployable is \"{deployable.Deployable_Name}\" (ID={deployable.Deployable_Id}).");
        }
        else if (sourceApplicationIdDetected)
        {
            // With no deployable name and an inherited application, the context's deployable ID is
            // used, and it may be null.
            sourceDeployableId = buildMasterContext.DeployableId;
            this.LogDebug($"Inheriting deployable (ID={buildMasterContext.DeployableId.GetValueOrDefault()}) from context.");
        }
        else
        {
            sourceDeployableId = null;
        }

        // The artifact is found by build ID and name alone; the deployable is only checked
        // afterwards.
        var artifact = Artifact.GetArtifact(sourceBuildId.Value, this.ArtifactName);
        if (artifact == null)
        {
            this.LogError("Could not find artifact \"" + this.ArtifactName + "\".");
            return null;
        }

        if (sourceDeployableId != null)
        {
            // A deployable mismatch only logs a warning, and the artifact found is still returned
            // and deployed.
            if (artifact.DeployableId != sourceDeployableId)
            {
                this.LogWarning($"No artifact named \"{artifact.Name}\" found with deployable ID={sourceDeployableId}, but found one with deployable ID={artifact.DeployableId}.");
            }
            else
            {
                this.LogDebug($"Artifact \"{artifact.Name}\" found (ApplicationId={sourceApplicationId}, ReleaseNumber={versionNumber}, BuildNumber={buildNumber}, DeployableId={artifact.DeployableId.GetValueOrDefault()}).");
            }
        }
        else
        {
            this.LogDebug($"Artifact \"{artifact.Name}\" found (ApplicationId={sourceApplicationId}, ReleaseNumber={versionNumber}, BuildNumber={buildNumber}, DeployableId={artifact.DeployableId.GetValueOrDefault()}).");
        }

        return artifact;
    }

    /// <summary>
    /// Checks the entry name without touching the file system. A name is rejected if it starts with
    /// a separator or has a colon in its first segment. It is also rejected if any ".." climbs
    /// above the root. Example: "a/../../b" gives depth 1, 0, then -1 and fails, while "a/./b/../c"
    /// passes. Empty segments from "a//b" and "." segments do not change the depth.
    /// </summary>
    private static void EnsureEntryStaysInTarget(string entryName)
    {
        var segments = entryName.Split('/', '\\');
        var valid = !entryName.StartsWith('/') && !entryName.StartsWith('\\') && !segments[0].Contains(':');
        var depth = 0;
        foreach (var segment in segments)
        {
            if (segment == "..")
            {
                if (--depth < 0)
                {
                    valid = false;
                    break;
                }
            }
            else if (segment.Length > 0 && segment != ".")
            {
                depth++;
            }
        }

        if (!valid)
            throw new InvalidDataException($"Artifact entry \"{entryName}\" resolves to a path outside of the target directory.");
    }

    /// <summary>
    /// Yields the full path and then each parent, stopping before the root or when no parent is
    /// left. Example: root "C:\t" and "C:\t\a\b.txt" give "C:\t\a\b.txt" and "C:\t\a". The root
    /// comparison always ignores case, whatever the agent's comparer.
    /// </summary>
    private static IEnumerable<string> GetFullPathWithParentPaths(string rootPath, string fullPath)
    {
        var path = fullPath;
        while (path != null && !string.Equals(rootPath, path, StringComparison.OrdinalIgnoreCase))
        {
            yield return path;
            path = PathEx.GetDirectoryName(path);
        }
    }
}
