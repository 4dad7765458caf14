// Plain stand-in of the host server: the artifact store is a folder of this machine (CoreConfig.ArtifactsBasePath).
using System.IO;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster
{
    /// <summary>The server's settings that components read; the host program sets them.</summary>
    public static partial class CoreConfig
    {
        public static string BaseWorkingDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "bmhost", "work");
        public static string ArtifactsBasePath { get; set; } = Path.Combine(Path.GetTempPath(), "bmhost", "artifacts");
    }
}

namespace Privobex.BuildMaster.Artifacts
{
    /// <summary>An artifact of a build, stored as a zip file in the artifact library.</summary>
    public sealed partial class Artifact
    {
        private Artifact(string fullPath) => this.FullPath = fullPath;
        public string FullPath { get; }

        public static Artifact GetArtifact(int buildId, string artifactName)
        {
            var build = DB.Builds_GetBuildById(buildId);
            return build == null ? null : GetArtifact(build.Application_Id, build.Release_Number, build.Build_Number, artifactName);
        }

        /// <summary>The artifact if the build has it: its file is {app}/{release}/{build}/{name}.zip under the library, as the purge code clears it.</summary>
        public static Artifact GetArtifact(int applicationId, string releaseNumber, string buildNumber, string artifactName)
        {
            var row = DB.Artifacts_GetArtifacts(applicationId, releaseNumber, buildNumber, artifactName, null).FirstOrDefault();
            if (row == null)
                return null;
            return new Artifact(Path.Combine(CoreConfig.ArtifactsBasePath, applicationId.ToString(), releaseNumber, buildNumber, artifactName + ".zip")) { Name = row.Artifact_Name, DeployableId = row.Deployable_Id };
        }
    }
}
