/*
 * Chooses whether artifacts are compared per build or per release.
 */
namespace Privobex.BuildMaster.Extensibility.Operations.Reporting
{
    public enum ArtifactComparisonScope
    {
        Build = 1,
        Release = 2
    }
}
