/*
 * Decides whether a build may be promoted by looking inside one zip artifact of that build. The
 * artifact must exist and must hold the named file, and when TextMatch is set, that file's text
 * must contain it. GetStatusAsync runs this check for the context's application, release and
 * build, and gives each outcome a readable reason. GetDescription states the same settings as a
 * sentence.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Privobex.BuildMaster.Artifacts;
using Privobex.Documentation;
using Privobex.Extensibility.PromotionRequirements;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.BuildMaster.Extensibility.PromotionRequirements
{
    [DisplayName("Artifact Inspection")]
    [Description("Verifies that a file in an artifact of the build contains a search string.")]
    [CustomEditor(typeof(ArtifactInspectionPromotionRequirementEditor))]
    public sealed class ArtifactInspectionPromotionRequirement : PromotionRequirement
    {
        [Persistent]
        public string ArtifactName { get; set; }
        /// <summary>
        /// Path of the file inside the artifact, with / or \ as separator.
        /// </summary>
        [Persistent]
        public string FileName { get; set; }
        /// <summary>
        /// Text the file must contain, compared with case; empty means the file only has to exist.
        /// </summary>
        [Persistent]
        public string TextMatch { get; set; }
        /// <summary>
        /// When true, a missing artifact makes the requirement not applicable instead of not
        /// approved. A missing file inside an existing artifact is not approved either way.
        /// </summary>
        [Persistent]
        public bool RequireOnlyIfArtifactExists { get; set; }

        /// <summary>
        /// All the work is done synchronously and the result is wrapped in a finished task. So an
        /// exception, such as ZipFile.OpenRead throwing on a file that is not a zip, reaches the
        /// caller directly rather than through the task.
        /// </summary>
        public override Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context)
        {
            var artifact = Artifact.GetArtifact(context.ApplicationId, context.ReleaseNumber, context.BuildNumber, this.ArtifactName);
            if (artifact == null || !File.Exists(artifact.FullPath))
            {
                if (this.RequireOnlyIfArtifactExists)
                    return Task.FromResult(new PromotionRequirementStatus(PromotionRequirementState.NotApplicable, new RichDescription("There is no ", new Hilite(this.ArtifactName), " artifact.")));

                return Task.FromResult(new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription("The ", new Hilite(this.ArtifactName), " artifact does not exist.")));
            }

            using (var zip = ZipFile.OpenRead(artifact.FullPath))
            {
                // Example: "\bin\app.config" becomes "bin/app.config". A null FileName is treated
                // as empty.
                var path = (this.FileName ?? string.Empty).Replace('\\', '/').TrimStart('/');
                // Entry names get the same separator change and are compared without case, so
                // "bin/app.config" also finds "BIN\App.config". The first such entry wins.
                var entry = zip.Entries.FirstOrDefault(e => string.Equals(e.FullName.Replace('\\', '/'), path, StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    return Task.FromResult(new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription("The ", new Hilite(this.ArtifactName), " artifact has no ", new Hilite(this.FileName), " file.")));

                if (string.IsNullOrEmpty(this.TextMatch))
                    return Task.FromResult(new PromotionRequirementStatus(PromotionRequirementState.Approved, new RichDescription(new Hilite(this.FileName), " is in the ", new Hilite(this.ArtifactName), " artifact.")));

                string text;
                using (var reader = new StreamReader(entry.Open()))
                    text = reader.ReadToEnd();

                // Contains is ordinal and case-sensitive here, unlike the entry-name lookup above.
                return Task.FromResult(text.Contains(this.TextMatch)
                    ? new PromotionRequirementStatus(PromotionRequirementState.Approved, new RichDescription(new Hilite(this.FileName), " contains \"", new Hilite(this.TextMatch), "\"."))
                    : new PromotionRequirementStatus(PromotionRequirementState.NotApproved, new RichDescription(new Hilite(this.FileName), " does not contain \"", new Hilite(this.TextMatch), "\"."))
                );
            }
        }

        public override RichDescription GetDescription()
        {
            var description = string.IsNullOrEmpty(this.TextMatch)
                ? new RichDescription(new Hilite(this.FileName), " is in the ", new Hilite(this.ArtifactName), " artifact")
                : new RichDescription(new Hilite(this.FileName), " in the ", new Hilite(this.ArtifactName), " artifact contains \"", new Hilite(this.TextMatch), "\"");
            // Example: FileName "web.config", ArtifactName "Site", TextMatch "Release" and the
            // flag set read as: web.config in the Site artifact contains "Release", if the
            // artifact exists.
            description.AppendContent(this.RequireOnlyIfArtifactExists ? ", if the artifact exists." : ".");
            return description;
        }
    }
}
