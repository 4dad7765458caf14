/*
 * Zips a directory on the server in context and stores the zip as a build artifact. ExecuteAsync
 * first refuses deployables that the release only references. It then zips the resolved source
 * directory into a uniquely named file under the agent's "_Artifacts" working folder. The zip is
 * streamed into the artifact library under the current application, release, build, deployable and
 * execution. The temporary zip is deleted in a finally block whatever the outcome.
 */
using System.ComponentModel;
using System.IO;
using Privobex.Agents;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.IO;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Operations.Artifacts;

/// <summary>
/// The operation of the legacy Create Build Artifact action: zips a directory of the server in context and saves it in
/// the artifact library under the current application, release, build and deployable.
/// </summary>
[DisplayName("Create Artifact")]
[Description("Collects all of the files in a directory, compresses them in a zip file, and saves it to the artifact library.")]
[ScriptAlias("Create-Artifact")]
[DefaultProperty(nameof(ArtifactName))]
[Tag("artifacts")]
public sealed class CreateArtifactOperation : ExecuteOperation
{
    [ScriptAlias("Name")]
    [DisplayName("Artifact name")]
    public string ArtifactName { get; set; }

    [ScriptAlias("From")]
    [DisplayName("From directory")]
    [PlaceholderText("$WorkingDirectory")]
    public string SourceDirectory { get; set; }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
        new(new RichDescription("Create ", new Hilite(config[nameof(ArtifactName)]), " Artifact"), new RichDescription("from ", new DirectoryHilite(config[nameof(SourceDirectory)])));

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        // The cast throws InvalidCastException unless the operation runs in a BuildMaster context.
        var bm = (IGenericBuildMasterContext)context;
        var release = DB.Releases_GetReleaseSlim(bm.ApplicationId, bm.ReleaseNumber);
        // A null DeployableId is compared as 0. A referenced deployable ends the operation after
        // logging an error, without creating anything.
        if (DB.Releases_GetReleaseDeployables(bm.ApplicationId, release.Release_Id).Any(d => d.Deployable_Id == bm.DeployableId.GetValueOrDefault() && d.InclusionType_Code == DeployableInclusionTypes.Referenced))
        {
            this.LogError("An Artifact cannot be created for this Deployable because the Deployable is Referenced (as opposed to Included) by this Release.");
            return;
        }

        var fileOps = context.Agent.GetService<IFileOperationsExecuter>();
        var sourceDirectory = context.ResolvePath(this.SourceDirectory);
        string localArtifactsPath = fileOps.CombinePath(await fileOps.GetBaseWorkingDirectoryAsync(), "_Artifacts");
        // The GUID in "N" form (32 hex digits, no hyphens) keeps concurrent runs on one agent from
        // sharing a temporary zip.
        string localArtifactPath = fileOps.CombinePath(localArtifactsPath, Guid.NewGuid().ToString("N") + ".zip");
        await fileOps.CreateDirectoryAsync(localArtifactsPath);
        // An empty source directory only warns; an empty zip is still created and stored.
        if ((await fileOps.GetFileSystemInfosAsync(sourceDirectory, MaskingContext.Default)).Count == 0)
            this.LogWarning("There are no files to capture in this artifact.");

        try
        {
            this.LogDebug("Zipping " + sourceDirectory + " to " + localArtifactPath + "...");
            await fileOps.CreateZipFileAsync(sourceDirectory, localArtifactPath);
            using (var artifactStream = await fileOps.OpenFileAsync(localArtifactPath, FileMode.Open, FileAccess.Read))
                Artifact.CreateArtifact(bm.ApplicationId, bm.ReleaseNumber, bm.BuildNumber, bm.DeployableId, bm.ExecutionId, this.ArtifactName, artifactStream, overwrite: true, useLegacyStoragePath: false);
            this.LogInformation("Artifact successfully created.");
        }
        finally
        {
            // Any cleanup failure is swallowed, so it cannot replace the result, or an exception,
            // from the try block.
            try { await fileOps.DeleteFilesAsync(new[] { localArtifactPath }); }
            catch { }
        }
    }
}
