// Plain stand-in of the host server: an artifact's file in the artifact library, opened as a stream or as a zip.
using System.IO;
using System.IO.Compression;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Artifacts
{
    public sealed partial class Artifact
    {
        public string Name { get; private set; }
        public int? DeployableId { get; private set; }

        public Task<bool> FileExistsAsync() => Task.FromResult(File.Exists(this.FullPath));
        public Task<Stream> OpenAsync(CancellationToken cancellationToken) => Task.FromResult<Stream>(File.OpenRead(this.FullPath));
        public Task<ZipArchive> OpenZipAsync(CancellationToken cancellationToken) => Task.FromResult(ZipFile.OpenRead(this.FullPath));
    }
}

namespace Privobex.BuildMaster.Data.Tables
{
    using Newtonsoft.Json;

    public partial class Artifacts_Extended
    {
        public int? Deployable_Id { get; set; }
    }

    public partial class Releases_Extended
    {
        [JsonIgnore]
        public int? Latest_Build_Id => DB.Builds_GetBuild(this.Application_Id, this.Release_Number, this.Latest_Build_Number)?.Build_Id;
        [JsonIgnore]
        public int? Furthest_Build_Id => DB.Builds_GetBuild(this.Application_Id, this.Release_Number, this.Furthest_Build_Number)?.Build_Id;
    }
}

namespace Privobex.BuildMaster.Data
{
    using Privobex.BuildMaster.Data.Tables;

    public static partial class DB
    {
        public static Releases_Extended[] Releases_GetReleasesSlim(int? applicationId, string releaseStatus, int? a, int? b) => Releases_GetReleases(applicationId, releaseStatus);
    }
}
