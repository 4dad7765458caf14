/*
 * Stores release note text and attaches it to the release, and to the build when one is found,
 * that the running context points at. The summary shown for the action shortens long text, and
 * empty or whitespace-only text is skipped with a warning instead of being saved.
 */
using System.ComponentModel;
using Privobex.BuildMaster.Data;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.Actions.BuildMaster
{
    [DisplayName("Attach Release Note")]
    [Description("Attaches a release note to the current release.")]
    [Tag("releases")]
    [Tag("buildmaster")]
    public sealed class CreateReleaseNoteAction : ActionBase
    {
        [Persistent]
        [Required]
        [DisplayName("Release note")]
        [FieldEditMode(FieldEditMode.Multiline)]
        public string ReleaseNote { get; set; }

        public override ExtendedRichDescription GetActionDescription()
        {
            string note = this.ReleaseNote ?? string.Empty;
            // A note over 20 characters becomes its first 17 plus "...", so a 25-character note
            // shows as 20 characters; a note of 20 or fewer characters is shown whole.
            note = note.Length > 20 ? note.Substring(0, 17) + "..." : note;
            return new ExtendedRichDescription(
                new RichDescription("Attach Release Note"),
                new RichDescription("with text ", new Hilite(note))
            );
        }

        protected override void Execute()
        {
            if (string.IsNullOrWhiteSpace(this.ReleaseNote))
            {
                this.LogWarning("Release note text is empty; release note not created.");
                return;
            }

            this.LogDebug("Creating a release note with the text: {0}", this.ReleaseNote);

            var release = DB.Releases_GetReleaseSlim(this.Context.ApplicationId, this.Context.ReleaseNumber);
            // The build lookup may yield null, in which case build?.Build_Id passes a null build
            // ID to the release note call.
            var build = DB.Builds_GetBuildSlim(this.Context.ApplicationId, this.Context.ReleaseNumber, this.Context.BuildNumber);

            DB.Releases_CreateOrUpdateReleaseNote(release.Release_Id, this.ReleaseNote, build?.Build_Id);
            this.LogInformation("Release note created.");
        }
    }
}
