// Plain stand-in of the host server's settings: those of the artifact library (rows of the store's Configuration table).
namespace Privobex.BuildMaster
{
    public static partial class BuildMasterConfig
    {
        public static partial class Artifacts
        {
            public static string BasePath => CoreConfig.ArtifactsBasePath;
            /// <summary>Whether a referenced deployable's artifact comes from the build promoted furthest (else the latest build).</summary>
            public static bool UseFurthestBuildForReferencedDeployable => bool.TryParse(GetText("Artifacts.UseFurthestBuildForReferencedDeployable"), out bool b) && b;
        }
    }
}
