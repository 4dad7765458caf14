/*
 * Builds the admin and user forms for a file-system build import. FileSystemBuildImporterTemplate
 * holds the settings an administrator saves, most of them paired with a Locked flag.
 * FileSystemBuildImporterTemplateEditor fills its controls from a template in BindToForm and
 * builds a new template from them in CreateFromForm. FileSystemBuildImporterEditor reads a saved
 * template to build the import form, disabling each field whose flag is set. Its CreateFromForm
 * then turns the posted values into a FileSystemBuildImporter. The nested BuildDropLocationPicker
 * shows one of three drop-location inputs, chosen by the template's behaviour, and reports the
 * chosen path.
 */
using System;
using System.Linq;
using System.Web.UI.WebControls;
using Privobex.Agents;
using Privobex.BuildMaster.Extensibility.Agents;
using Privobex.BuildMaster.Files;
using Privobex.BuildMaster.Web.Controls.Extensions.BuildImporters;
using Privobex.Documentation;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Extensibility.BuildImporters
{
    /// <summary>
    /// The attribute ties the template to FileSystemBuildImporterTemplateEditor, whose BindToForm
    /// casts to this type and whose CreateFromForm builds a new one.
    /// </summary>
    [CustomEditor(typeof(FileSystemBuildImporterTemplateEditor))]
    internal sealed class FileSystemBuildImporterTemplate : BuildImporterTemplateBase<FileSystemBuildImporter>
    {
        /// <summary>
        /// Base folder of the drop location; DropLocationBehavior decides whether the import form
        /// fixes it, lists its subdirectories or lets the user browse from it.
        /// </summary>
        [Persistent]
        public string DropLocationBase { get; set; }
        /// <summary>
        /// Has no Locked flag of its own: its Locked value plays that part, and the import form
        /// then shows the base path as fixed text.
        /// </summary>
        [Persistent]
        public FileSystemBuildImporterDropLocationBehavior DropLocationBehavior { get; set; }
        /// <summary>
        /// Entered one mask per line in both editors.
        /// </summary>
        [Persistent]
        public string[] FileMasks { get; set; }
        /// <summary>
        /// When a *Locked flag is true, the import editor disables the matching field, so the user
        /// keeps the template's value.
        /// </summary>
        [Persistent]
        public bool FileMasksLocked { get; set; }
        /// <summary>
        /// True maps to "Single" and false to "Multiple" in the artifact dropdowns of both editors.
        /// </summary>
        [Persistent]
        public bool ZipFilesInDropLocation { get; set; }
        [Persistent]
        public bool ZipFilesInDropLocationLocked { get; set; }
        /// <summary>
        /// Both forms show this field only while "Single" is selected, and GetDescription names it
        /// only when ZipFilesInDropLocation is true.
        /// </summary>
        [Persistent]
        public string SingleFileArtifactName { get; set; }
        [Persistent]
        public bool SingleFileArtifactNameLocked { get; set; }

        /// <summary>
        /// Describes the import as one named artifact when files are zipped, otherwise as many
        /// artifacts, always followed by the drop folder.
        /// </summary>
        public override RichDescription GetDescription()
        {
            // For example, zipped with the name "site" this gives "Import a single artifact named
            // site from" and the base folder; otherwise it gives "Import multiple artifacts from"
            // and the base folder.
            var desc = new RichDescription("Import ");
            if (this.ZipFilesInDropLocation)
            {
                desc.AppendContent("a ", new Hilite("single"), " artifact named ", new Hilite(this.SingleFileArtifactName));
            }
            else
            {
                desc.AppendContent(new Hilite("multiple"), " artifacts");
            }
            desc.AppendContent(" from ", new DirectoryHilite(this.DropLocationBase));
            return desc;
        }
    }

    /// <summary>
    /// Admin form for a template; each "Allow selection" checkbox decides whether users may change
    /// that setting on the import form.
    /// </summary>
    internal sealed class FileSystemBuildImporterTemplateEditor : BuildImporterTemplateEditorBase
    {
        /// <summary>
        /// BindToForm and CreateFromForm dereference these fields, so they rely on
        /// CreateChildControls having created them first.
        /// </summary>
        private FileBrowserTextBox txtDropLocationBase;
        private DropDownList ddlDropLocationBehavior;
        private ValidatingTextBox txtFileMasks;
        private CheckBox chkFileMasksLocked;
        private DropDownList ddlArtifactSelection;
        private CheckBox chkArtifactSelectionLocked;
        private ValidatingTextBox txtSingleFileArtifactName;
        private CheckBox chkSingleFileArtifactNameLocked;

        public override bool DisplayExtensionConfigurerPicker => false;
        /// <summary>
        /// The server picker has to be shown, because BindToForm and CreateFromForm read
        /// ServerPicker.ServerId and the folder browser binds to its ID.
        /// </summary>
        public override bool DisplayServerPicker => true;

        protected override void CreateChildControls()
        {
            // Ties the folder browser to the chosen server so browsing lists that server's
            // directories; with no server picker the binding id is null.
            this.txtDropLocationBase = new FileBrowserTextBox { BindToControlId = this.ServerPicker?.ID };
            // Each item value is the enum member's ToString name. That matches what BindToForm
            // selects and what CreateFromForm passes to Enum.Parse, so the behaviour round-trips.
            this.ddlDropLocationBehavior = new DropDownList()
            {
                Items =
                {
                    new ListItem("Lock the drop location field", FileSystemBuildImporterDropLocationBehavior.Locked.ToString()),
                    new ListItem("Only allow subdirectory selection", FileSystemBuildImporterDropLocationBehavior.ChooseSubdirectory.ToString()),
                    new ListItem("Allow drop location to be selected at build time", FileSystemBuildImporterDropLocationBehavior.AllowAnyDirectory.ToString())
                }
            };
            // The values "Single" and "Multiple" are compared as literal strings in BindToForm,
            // CreateFromForm and the import editor, so they must stay in step.
            this.ddlArtifactSelection = new DropDownList { ID = "ddlArtifactSelection", Items = { new ListItem("Single (zip all files in drop location)", "Single"), new ListItem("Multiple (create an artifact for each file in drop location)", "Multiple") } };
            this.chkArtifactSelectionLocked = new CheckBox() { Text = "Allow selection at build time" };
            this.txtSingleFileArtifactName = new ValidatingTextBox();
            this.chkSingleFileArtifactNameLocked = new CheckBox { Text = "Allow selection at build time" };
            // Starts as "*" for a new template; BindToForm replaces it when an existing template
            // is loaded.
            this.txtFileMasks = new ValidatingTextBox()
            {
                TextMode = TextBoxMode.MultiLine,
                Rows = 3,
                Text = "*"
            };
            this.chkFileMasksLocked = new CheckBox { Text = "Allow selection at build time" };

            // The artifact name field is added separately below, because the show/hide script
            // needs a reference to it.
            this.Controls.Add(
                new SlimFormField("Drop location:", this.txtDropLocationBase),
                new SlimFormField("Drop location options:", this.ddlDropLocationBehavior),
                new SlimFormField(
                    "Artifact selection:",
                    new SimpleHtml.Div(
                        new SimpleHtml.Div(this.ddlArtifactSelection),
                        new SimpleHtml.Div(this.chkArtifactSelectionLocked)
                    )
                )
            );

            // Kept in a variable so its ClientID can be written into the script below, which shows
            // it only for the single zipped artifact.
            var fldSingleFileArtifactName = new SlimFormField("Artifact name:", new SimpleHtml.Div(new SimpleHtml.Div(this.txtSingleFileArtifactName), new SimpleHtml.Div(this.chkSingleFileArtifactNameLocked)));

            this.Controls.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    // The trailing .change() runs the handler once on page load, so the artifact
                    // name field starts hidden unless "Single" is already selected.
                    w.Write("$('#{0}').change(function(){{", ddlArtifactSelection.ClientID);
                    w.Write("if ($(this).val()=='Single') {");
                    w.Write("$('#{0}').show();;", fldSingleFileArtifactName.ClientID);
                    w.Write("} else {");
                    w.Write("$('#{0}').hide();", fldSingleFileArtifactName.ClientID);
                    // This Write call has no format arguments, so "}}" is written literally. One
                    // brace closes the else block and the other closes the function, before
                    // change( is closed and called again.
                    w.Write("}}).change();");
                }),
                fldSingleFileArtifactName,
                new SlimFormField(
                    "File masks:",
                    new SimpleHtml.Div(
                        new SimpleHtml.Div(this.txtFileMasks),
                        new SimpleHtml.Div(this.chkFileMasksLocked)
                    )
                )
            );
        }
        /// <summary>
        /// The cast throws InvalidCastException if any other template type is passed in.
        /// </summary>
        public override void BindToForm(BuildImporterTemplateBase @extension)
        {
            var ext = (FileSystemBuildImporterTemplate)@extension;
            this.txtDropLocationBase.Text = ext.DropLocationBase;
            this.ddlDropLocationBehavior.SelectedValue = ext.DropLocationBehavior.ToString();
            // Masks are joined with NewLine so CreateFromForm can split them back into the same
            // list.
            this.txtFileMasks.Text = string.Join(Environment.NewLine, ext.FileMasks);
            // The checkbox reads "Allow selection at build time", so it is checked when the
            // template value is not locked; the same inversion applies to every *Locked flag here.
            this.chkFileMasksLocked.Checked = !ext.FileMasksLocked;
            this.ServerPicker.ServerId = ext.ServerId;
            this.txtSingleFileArtifactName.Text = ext.SingleFileArtifactName;
            this.chkSingleFileArtifactNameLocked.Checked = !ext.SingleFileArtifactNameLocked;
            // A false ZipFilesInDropLocation selects "Multiple".
            this.ddlArtifactSelection.SelectedValue = ext.ZipFilesInDropLocation ? "Single" : "Multiple";
            this.chkArtifactSelectionLocked.Checked = !ext.ZipFilesInDropLocationLocked;
        }
        public override BuildImporterTemplateBase CreateFromForm()
        {
            // The masks text is split on '\r' and '\n' separately. For "*.dll\r\n*.pdb" that gives
            // "*.dll", "" and "*.pdb", and RemoveEmptyEntries then drops the empty piece, which
            // also drops blank lines. ServerPicker.ServerId.Value requires a server to be chosen,
            // since reading Value on an empty Nullable throws InvalidOperationException.
            return new FileSystemBuildImporterTemplate
            {
                DropLocationBase = this.txtDropLocationBase.Text,
                DropLocationBehavior = (FileSystemBuildImporterDropLocationBehavior)Enum.Parse(typeof(FileSystemBuildImporterDropLocationBehavior), this.ddlDropLocationBehavior.SelectedValue),
                FileMasks = this.txtFileMasks.Text.Split(Environment.NewLine.ToCharArray(), StringSplitOptions.RemoveEmptyEntries),
                FileMasksLocked = !this.chkFileMasksLocked.Checked,
                ServerId = this.ServerPicker.ServerId.Value,
                SingleFileArtifactName = this.txtSingleFileArtifactName.Text,
                SingleFileArtifactNameLocked = !this.chkSingleFileArtifactNameLocked.Checked,
                ZipFilesInDropLocation = this.ddlArtifactSelection.SelectedValue == "Single",
                ZipFilesInDropLocationLocked = !this.chkArtifactSelectionLocked.Checked
            };
        }
    }

    /// <summary>
    /// Import form that users fill in; fields locked in the template are shown but disabled.
    /// </summary>
    internal sealed class FileSystemBuildImporterEditor : BuildImporterEditorBase<FileSystemBuildImporterTemplate>
    {
        private BuildDropLocationPicker ctlBuildDropLocation;
        private ValidatingTextBox txtFileMasks;
        private DropDownList ddlArtifactSelection;
        private ValidatingTextBox txtSingleFileArtifactName;

        protected override void CreateChildControls()
        {
            // Built from the template so the drop location control matches the template's
            // behaviour and base folder.
            this.ctlBuildDropLocation = new BuildDropLocationPicker(base.Template.ServerId, base.Template.DropLocationBehavior, base.Template.DropLocationBase);

            // Disabled when the template locks the artifact selection; its value is set from the
            // template right after construction.
            this.ddlArtifactSelection = new DropDownList()
            {
                ID = "ddlArtifactSelection",
                Items =
                {
                    new ListItem("Single (zip all files in drop location)", "Single"),
                    new ListItem("Multiple (create an artifact for each file in drop location)", "Multiple")
                },
                Enabled = !this.Template.ZipFilesInDropLocationLocked
            };
            this.ddlArtifactSelection.SelectedValue = this.Template.ZipFilesInDropLocation ? "Single" : "Multiple";
            // Starts with the template's artifact name and is disabled when the template locks it.
            this.txtSingleFileArtifactName = new ValidatingTextBox()
            {
                DefaultText = "Capture from filename",
                Text = this.Template.SingleFileArtifactName,
                Enabled = !this.Template.SingleFileArtifactNameLocked
            };
            // The masks are joined with "\r\n", and CreateFromForm splits on Environment.NewLine.
            // Where that is "\r\n", two lines "*.dll" and "*.pdb" come back as the same two masks.
            this.txtFileMasks = new ValidatingTextBox()
            {
                TextMode = TextBoxMode.MultiLine,
                Rows = 3,
                Text = string.Join("\r\n", this.Template.FileMasks),
                Enabled = !this.Template.FileMasksLocked
            };
            this.Controls.Add(
                new SlimFormField("Drop location:", this.ctlBuildDropLocation),
                new SlimFormField("Artifact selection:", new SimpleHtml.Div(this.ddlArtifactSelection))
            );
            // This uses the same show/hide script as the template editor, so the artifact name
            // field appears only while "Single" is selected.
            var fldSingleFileArtifactName = new SlimFormField("Artifact name:", new SimpleHtml.Div(this.txtSingleFileArtifactName));
            this.Controls.Add(
                new RenderJQueryDocReadyDelegator(w =>
                {
                    w.Write("$('#{0}').change(function(){{", this.ddlArtifactSelection.ClientID);
                    w.Write("if ($(this).val()=='Single') {");
                    w.Write("$('#{0}').show();", fldSingleFileArtifactName.ClientID);
                    w.Write("} else {");
                    w.Write("$('#{0}').hide();", fldSingleFileArtifactName.ClientID);
                    w.Write("}}).change();");
                }),
                fldSingleFileArtifactName,
                new SlimFormField("File masks:", new SimpleHtml.Div(this.txtFileMasks))
            );
        }
        public override BuildImporterBase CreateFromForm()
        {
            // The masks are split on the whole Environment.NewLine string, with empty entries
            // removed. DropLocation reads whichever input the template's behaviour made visible.
            var transfer = new FileSystemBuildImporter
            {
                DropLocation = this.ctlBuildDropLocation.DropLocation,
                FileMasks = this.txtFileMasks.Text.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries),
                SingleFileArtifactName = this.txtSingleFileArtifactName.Text,
                ZipFilesInDropLocation = this.ddlArtifactSelection.SelectedValue == "Single",
            };
            return transfer;
        }

        /// <summary>
        /// Shows exactly one of three inputs, chosen by the template's drop location behaviour: a
        /// folder browser, a subdirectory list or the fixed base path as text.
        /// </summary>
        private sealed class BuildDropLocationPicker : CompositeControl
        {
            /// <summary>
            /// These are kept from the constructor because the child controls are built later, in
            /// CreateChildControls. DropLocation also reads dropLocationBehavior on every call.
            /// </summary>
            private readonly int? serverId;
            private readonly FileSystemBuildImporterDropLocationBehavior dropLocationBehavior;
            private readonly string dropLocationBase;

            private Privobex.Web.FileBrowserTextBox txtDropLocationBase;
            private Privobex.Web.Controls.SelectList ddlDropLocation;

            public BuildDropLocationPicker(int? serverId, FileSystemBuildImporterDropLocationBehavior dropLocationBehavior, string dropLocationBase)
            {
                this.serverId = serverId;
                this.dropLocationBehavior = dropLocationBehavior;
                this.dropLocationBase = dropLocationBase;
            }

            /// <summary>
            /// Reads from whichever input is visible for the behaviour; any other enum value
            /// throws.
            /// </summary>
            public string DropLocation
            {
                get
                {
                    switch (this.dropLocationBehavior)
                    {
                        case FileSystemBuildImporterDropLocationBehavior.ChooseSubdirectory:
                            // The list item's value is the full subdirectory path (see the
                            // AddRange below), so a path is returned rather than the displayed
                            // name.
                            return this.ddlDropLocation.SelectedValue;
                        case FileSystemBuildImporterDropLocationBehavior.AllowAnyDirectory:
                            // Starts as the base path, but the user may browse to any folder on
                            // the server.
                            return this.txtDropLocationBase.Text;
                        case FileSystemBuildImporterDropLocationBehavior.Locked:
                            // User input is ignored here, and the template's base path is returned
                            // unchanged.
                            return this.dropLocationBase;
                        default:
                            throw new InvalidOperationException();
                    }
                }
            }

            protected override void CreateChildControls()
            {
                // This control is always created but visible only for AllowAnyDirectory. It is
                // prefilled with the base path, and its browsing is tied to the template's server.
                this.txtDropLocationBase = new FileBrowserTextBox
                {
                    ServerId = this.serverId,
                    Visible = this.dropLocationBehavior == FileSystemBuildImporterDropLocationBehavior.AllowAnyDirectory,
                    Text = this.dropLocationBase
                };
                this.ddlDropLocation = new SelectList
                {
                    Visible = this.dropLocationBehavior == FileSystemBuildImporterDropLocationBehavior.ChooseSubdirectory
                };

                // The DesignMode check keeps the agent call out of design-time rendering. The
                // other two behaviours never contact the agent.
                if (!this.DesignMode && this.dropLocationBehavior == FileSystemBuildImporterDropLocationBehavior.ChooseSubdirectory)
                {
                    // Falls back to server id 1 when the template has no server.
                    using (var agent = BuildMasterAgent.Create(this.serverId ?? 1))
                    {
                        var executer = agent.TryGetService<IFileOperationsExecuter>();
                        // If the agent offers no file operations service, the subdirectory list
                        // stays empty and the chosen drop location is null.
                        if (executer != null)
                        {
                            // Lists only the direct subdirectories of the base folder, since
                            // Recurse is false.
                            var dir = executer.GetDirectoryEntry(new GetDirectoryEntryCommand { Path = this.dropLocationBase, Recurse = false, IncludeRootPath = true }).Entry;
                            // Each item shows the subdirectory's name and carries its full path as
                            // the value.
                            this.ddlDropLocation.Items.AddRange(
                                dir.SubDirectories.Select(d => new SelectListItem(d.Name, d.Path))
                            );
                        }
                    }
                }

                // All three inputs are added, but their Visible flags leave exactly one rendered:
                // the one whose case DropLocation reads.
                this.Controls.Add(
                    this.txtDropLocationBase,
                    this.ddlDropLocation,
                    new SimpleHtml.P(this.dropLocationBase)
                    {
                        Visible = this.dropLocationBehavior == FileSystemBuildImporterDropLocationBehavior.Locked
                    }
                );
            }
        }
    }
}
