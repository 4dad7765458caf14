/*
 * Attaches the operation's text as a release note to the current release, and links it to the
 * current build when that build exists. Blank text only logs a warning and ends the operation.
 * Otherwise it looks up the release and build by number and passes the release id, the text and
 * the optional build id to the database.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.BuildMaster
{
    /// <summary>
    /// The operation of the legacy Attach Release Note action: attaches a note to the current release, and to the
    /// current build when there is one.
    /// </summary>
    [DisplayName("Attach Release Note")]
    [Description("Attaches a release note to the current release.")]
    [ScriptAlias("Create-ReleaseNote")]
    [DefaultProperty(nameof(ReleaseNote))]
    [Tag("releases")]
    public sealed class CreateReleaseNoteOperation : ExecuteOperation
    {
        [ScriptAlias("Text")]
        [DisplayName("Release note")]
        public string ReleaseNote { get; set; }

        protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
            new ExtendedRichDescription(new RichDescription("Attach Release Note"), new RichDescription("with text ", new Hilite(config[nameof(ReleaseNote)])));

        /// <summary>
        /// The work is synchronous; each path returns the completed task Complete.
        /// </summary>
        public override Task ExecuteAsync(IOperationExecutionContext context)
        {
            // Whitespace-only text counts as empty; it produces a warning, not an error.
            if (string.IsNullOrWhiteSpace(this.ReleaseNote))
            {
                this.LogWarning("Release note text is empty; release note not created.");
                return Complete;
            }

            var bm = (IGenericBuildMasterContext)context;
            var release = DB.Releases_GetReleaseSlim(bm.ApplicationId, bm.ReleaseNumber);
            // When no build matches, build is null and build?.Build_Id passes null, so the note
            // belongs to the release alone.
            var build = DB.Builds_GetBuildSlim(bm.ApplicationId, bm.ReleaseNumber, bm.BuildNumber);
            DB.Releases_CreateOrUpdateReleaseNote(release.Release_Id, this.ReleaseNote, build?.Build_Id);
            this.LogInformation("Release note created.");
            return Complete;
        }
    }
}
