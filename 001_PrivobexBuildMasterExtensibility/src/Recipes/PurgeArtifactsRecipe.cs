/*
 * Deletes the artifact folders of rejected builds. The editor offers an application drop-down
 * filled from Applications_GetApplications with a leading "(all)" entry, and CreateFromForm passes
 * the selected value through Int.ParseN into ApplicationId. Execute asks
 * Artifacts_GetArtifactsByBuildStatus for rejected-build artifacts matching ApplicationId and
 * ReleaseNumber. It turns each artifact into an application/release/build relative path and
 * deletes that folder beneath CoreExConfig.ArtifactsBasePath.
 */
using System;
using System.IO;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.BuildMaster.Configuration;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Extensibility.Recipes;
using static Privobex.Util;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;

namespace Privobex.BuildMaster.Extensibility.Recipes
{
    [RecipeProperties(
        "Purge Artifacts of Rejected Builds",
        "Purges the artifacts for rejected builds, optionally filtered by application.",
        RecipeScopes.Global)]
    [CustomEditor(typeof(PurgeArtifactsRecipeEditor))]
    public sealed class PurgeArtifactsRecipe : RecipeBase
    {
        public PurgeArtifactsRecipe()
        { 
        }

        public int? ApplicationId { get; set; }
        public string ReleaseNumber { get; set; }

        public override void Execute()
        {
            // Several artifacts from one build give the same relative path, so Distinct makes each
            // folder get deleted once. For example, application 12, release "1.2" and build "5"
            // yield "12\1.2\5" on Windows.
            foreach (string artifactPath in StoredProcs.Artifacts_GetArtifactsByBuildStatus(this.ApplicationId, this.ReleaseNumber, BuildStatus.Rejected)
                .Execute()
                .Select(a => Path.Combine(a.Application_Id.ToString(), a.Release_Number, a.Build_Number))
                .Distinct())
            {
                // Each path is resolved against the configured artifacts root, so the stored
                // application, release and build values decide which folder under it is deleted.
                Util.Files.DeleteFolder(Path.Combine(CoreExConfig.ArtifactsBasePath, artifactPath));
            }
        }
    }

    internal sealed class PurgeArtifactsRecipeEditor : RecipeEditorBase
    {
        private DropDownList ddlApplication;

        public override RecipeBase CreateFromForm()
        {
            // Makes sure ddlApplication exists before its SelectedValue is read, since
            // CreateFromForm can be called before the child controls are built.
            this.EnsureChildControls();

            return new PurgeArtifactsRecipe
            {
                ApplicationId = Int.ParseN(this.ddlApplication.SelectedValue)
            };
        }

        protected override void CreateChildControls()
        {
            // The "(all)" item has an empty value and is selected by default. The applications are
            // appended after it, each with its ID as the item value.
            ddlApplication = new DropDownList
            {
                Items = { new ListItem("(all)", String.Empty) { Selected = true } }
            };

            this.ddlApplication.Items.AddRange(
                StoredProcs.Applications_GetApplications(null, null).Execute()
                    .Select(a => new ListItem(a.Application_Name, a.Application_Id.ToString()))
                    .ToArray()
            );

            Controls.Add(
                new FormFieldGroup(
                    "Filter",
                    "Select the application to purge artifacts from.",
                    true,
                    new StandardFormField(
                        "Application:",
                        ddlApplication
                    )
                )
            );
        }
    }
}
