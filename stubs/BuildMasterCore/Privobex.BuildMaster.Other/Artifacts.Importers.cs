// Plain stand-in of the host server: artifacts written into the artifact library (a folder of this machine) and the
// Artifacts table of the store.
using System.IO;
using System.IO.Compression;
using Privobex.Agents;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Files;

namespace Privobex.BuildMaster.Artifacts
{
    public sealed partial class ArtifactIdentifier
    {
        public ArtifactIdentifier(int? applicationId, string releaseNumber, string buildNumber, int? deployableId, string artifactName)
        {
            this.ApplicationId = applicationId;
            this.ReleaseNumber = releaseNumber;
            this.BuildNumber = buildNumber;
            this.DeployableId = deployableId;
            this.ArtifactName = artifactName;
        }

        public int? ApplicationId { get; }
        public string ReleaseNumber { get; }
        public string BuildNumber { get; }
        public int? DeployableId { get; }
        public string ArtifactName { get; }
    }

    public sealed partial class Artifact
    {
        /// <summary>Stores the zip file of the stream as the build's artifact ({app}/{release}/{build}/{name}.zip) and adds
        /// its row; an existing artifact of that name is replaced only with overwrite.</summary>
        public static void CreateArtifact(int? applicationId, string releaseNumber, string buildNumber, int? deployableId, int? executionId, string artifactName, Stream artifactStream, bool overwrite)
        {
            var build = DB.Builds_GetBuild(applicationId, releaseNumber, buildNumber) ?? throw new InvalidOperationException($"No build {buildNumber} of release {releaseNumber}.");
            var path = Path.Combine(CoreConfig.ArtifactsBasePath, applicationId.ToString(), releaseNumber, buildNumber, artifactName + ".zip");
            bool exists = DB.Artifacts_GetArtifactsForBuild(build.Build_Id).Any(a => string.Equals(a.Artifact_Name, artifactName, StringComparison.OrdinalIgnoreCase));
            if (exists && !overwrite)
                throw new InvalidOperationException($"Build {buildNumber} already has an artifact named {artifactName}.");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var file = File.Create(path))
                artifactStream.CopyTo(file);
            if (!exists)
                DB.Insert("Artifacts", "Artifact_Id", new { build.Build_Id, Deployable_Id = deployableId, Execution_Id = executionId, Artifact_Name = artifactName });
        }
    }

    /// <summary>Zips files and folders read through an agent into an artifact, stored on Commit.</summary>
    public sealed partial class ArtifactBuilder : IDisposable
    {
        private readonly ArtifactIdentifier identifier;
        private readonly int? executionId;
        private readonly MemoryStream buffer = new MemoryStream();
        private readonly ZipArchive zip;

        public ArtifactBuilder(ArtifactIdentifier identifier, int? executionId)
        {
            this.identifier = identifier;
            this.executionId = executionId;
            this.zip = new ZipArchive(this.buffer, ZipArchiveMode.Create, true);
        }

        /// <summary>The folder that entry names in the zip are relative to.</summary>
        public string RootPath { get; set; }

        public void Add(SystemEntryInfo entry, IFileOperationsExecuter fileOps)
        {
            var name = entry.Path.Substring(this.RootPath.TrimEnd('/', '\\').Length).TrimStart('/', '\\').Replace('\\', '/');
            if (entry is DirectoryEntryInfo)
            {
                this.zip.CreateEntry(name + "/");
                return;
            }
            using var source = FileOperationsExecuter.OpenFile(fileOps, entry.Path, FileMode.Open, FileAccess.Read);
            using var target = this.zip.CreateEntry(name).Open();
            source.CopyTo(target);
        }

        public void Commit()
        {
            this.zip.Dispose();
            this.buffer.Position = 0;
            var id = this.identifier;
            Artifact.CreateArtifact(id.ApplicationId, id.ReleaseNumber, id.BuildNumber, id.DeployableId, this.executionId, id.ArtifactName, this.buffer, true);
        }

        public void Dispose()
        {
            this.zip.Dispose();
            this.buffer.Dispose();
        }
    }
}
