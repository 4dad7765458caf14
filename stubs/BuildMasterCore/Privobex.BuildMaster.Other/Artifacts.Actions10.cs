// Plain stand-in of the host server's artifact library: artifacts created by legacy actions. The stand-in's library has
// one layout ({app}/{release}/{build}/{name}.zip), so an artifact asked for in the legacy layout is stored there too.
using System.IO;

namespace Privobex.BuildMaster.Artifacts
{
    public sealed partial class Artifact
    {
        public static void CreateArtifact(int? applicationId, string releaseNumber, string buildNumber, int? deployableId, int? executionId, string artifactName, Stream artifactStream, bool overwrite, bool useLegacyStoragePath) =>
            CreateArtifact(applicationId, releaseNumber, buildNumber, deployableId, executionId, artifactName, artifactStream, overwrite);
    }
}
