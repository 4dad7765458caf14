/*
 * Packs the source directory on the agent into a zip and stores it in the artifact library under
 * the configured name for the current build. The action refuses to run for a deployable that the
 * release only references. Otherwise it zips on the agent into a uniquely named temp file, streams
 * that file into the library, and removes the temp file whether or not the upload succeeded. The
 * editor supplies ArtifactName and UseLegacyStoragePath; the execution context supplies the
 * application, release, build, deployable and directories.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Privobex.Agents;
using Privobex.BuildMaster.Artifacts;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.Documentation;
using Privobex.IO;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.Artifacts
{
    [DisplayName("Create Build Artifact")]
    [Description("Collects all of the files in a directory, compresses them in a zip file, and saves it to the artifact library.")]
    [CustomEditor(typeof(CreateArtifactActionEditor))]
    [RequiresInterface(typeof(IFileOperationsExecuter))]
    [Tag("artifacts")]
    public sealed class CreateArtifactAction : AgentBasedActionBase
    {
        /// <summary>
        /// Name under which the zip is stored; CreateArtifact is called with overwrite: true, so an
        /// existing artifact of that name may be replaced.
        /// </summary>
        [Persistent]
        public string ArtifactName { get; set; }
        /// <summary>
        /// Passed straight through to the artifact library to choose its storage path layout;
        /// nothing else in this class reads it.
        /// </summary>
        [Persistent]
        public bool UseLegacyStoragePath { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            return new ExtendedRichDescription(
                new RichDescription("Create ", new Hilite(this.ArtifactName), " Artifact"),
                new RichDescription("from ", new DirectoryHilite(this.OverriddenSourceDirectory))
            );
        }

        protected override void Execute()
        {
            try
            {
                this.CreateBuildArtifact();
            }
            catch (System.Reflection.TargetInvocationException ex)
            {
                // Unwraps a reflection invocation wrapper so the caller sees the real failure;
                // with no inner exception the wrapper itself is rethrown unchanged.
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

        private void CreateBuildArtifact()
        {
            var execCtx = this.Context;

            var artifactsBasePath = BuildMasterConfig.Artifacts.BasePath;
            
            var release = DB.Releases_GetReleaseSlim(execCtx.ApplicationId, execCtx.ReleaseNumber);

            // Keeps only this release's rows for the action group's deployable; a null
            // DeployableId is compared as 0.
            var rd = DB.Releases_GetReleaseDeployables(execCtx.ApplicationId, release.Release_Id).Where(d => d.Deployable_Id == execCtx.DeployableId.GetValueOrDefault());
            // A deployable that is Referenced rather than Included gets no artifact: the action
            // logs and returns here, before any file is touched on the agent.
            if (rd.Any(d => d.InclusionType_Code==DeployableInclusionTypes.Referenced))
            {
                this.LogError("An Artifact cannot be created for this Deployable because the Deployable is Referenced (as opposed to Included) by this Release. To prevent this error, either include this Deployable in the Release or use a Deployable Status predicate to prevent this action group from being executed.");
                return;
            }

            var fileOps = execCtx.Agent.GetService<IFileOperationsExecuter>();

            string localArtifactsPath = fileOps.CombinePath(FileOperationsExecuter.GetBaseWorkingDirectory(fileOps), "_Artifacts");
            // The "N" format gives 32 hex digits without hyphens, so separate runs on the same
            // agent write to distinct temp zips.
            string localArtifactPath = fileOps.CombinePath(localArtifactsPath, Guid.NewGuid().ToString("N") + ".zip");

            this.LogDebug("Ensuring " + localArtifactsPath + "...");
            // The _Artifacts folder must exist before CreateZipFile writes into it.
            FileOperationsExecuter.CreateDirectory(fileOps, localArtifactsPath);
            this.ThrowIfCanceledOrTimeoutExpired();

            var entryCount = FileOperationsExecuter.GetFileSystemInfos(fileOps, execCtx.SourceDirectory, MaskingContext.Default).Count;
            // An empty source only produces a warning; the run continues and zips the empty
            // directory.
            if (entryCount == 0)
            {
                this.LogWarning("There are no files to capture in this artifact.");
            }

            try
            {
                this.LogDebug("Zipping output to " + localArtifactPath + "...");
                FileOperationsExecuter.CreateZipFile(fileOps, execCtx.SourceDirectory, localArtifactPath);
                this.ThrowIfCanceledOrTimeoutExpired();

                this.LogDebug("Transferring file to artifact library...");
                // The stream is read from the agent while CreateArtifact consumes it, and it is
                // disposed before the temp file is deleted in finally.
                using (var artifactStream = FileOperationsExecuter.OpenFile(fileOps, localArtifactPath, FileMode.Open, FileAccess.Read))
                {
                    Artifact.CreateArtifact(execCtx.ApplicationId, execCtx.ReleaseNumber, execCtx.BuildNumber, execCtx.DeployableId, execCtx.ExecutionId, this.ArtifactName, artifactStream, overwrite: true, useLegacyStoragePath: this.UseLegacyStoragePath);
                }

                this.LogInformation("Artifact successfully created.");
            }
            finally
            {
                this.LogDebug("Cleaning up...");
                // Runs after success, failure or cancellation; a failed delete is swallowed so it
                // cannot replace an exception already thrown from the try block.
                try { FileOperationsExecuter.DeleteFile(fileOps, localArtifactPath); }
                catch { }
            }
        }
    }
}
