/*
 * Three choices for how a file-system build importer treats its drop location.
 */
namespace Privobex.BuildMaster.Extensibility.BuildImporters
{
    enum FileSystemBuildImporterDropLocationBehavior
    {
        ChooseSubdirectory,
        AllowAnyDirectory,
        Locked
    }
}
