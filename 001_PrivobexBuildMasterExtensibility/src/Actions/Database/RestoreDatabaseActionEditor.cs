/*
 * Editor form for RestoreDatabaseAction that adds a database name field and a backup file field to
 * the base database editor. The form shows the backup as one path. When saving, that path is split
 * into a file name in BackupPath and a directory in OverriddenSourceDirectory, and BindToForm
 * joins them again.
 */
using Privobex.BuildMaster.Extensibility.Actions;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.IO;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    internal sealed class RestoreDatabaseActionEditor : DatabaseBaseActionEditorBase
    {
        public override string ServerLabel => "Connect from server:";

        private ValidatingTextBox txtDbName;
        private FileBrowserTextBox ctlBackupPath;

        public override void BindToForm(ActionBase action)
        {
            // The base class binds the shared fields first; the cast below requires the action to
            // be a RestoreDatabaseAction.
            base.BindToForm(action);

            var executeOperation = (RestoreDatabaseAction)action;
            txtDbName.Text = executeOperation.DbName ?? string.Empty;
            // A null source directory is treated as empty before it is combined with BackupPath.
            ctlBackupPath.Text = PathEx.Combine(executeOperation.OverriddenSourceDirectory ?? string.Empty, executeOperation.BackupPath);
        }

        protected override DatabaseBaseAction CreateFromForm2()
        {
            // The file browser text is split with PathEx.GetFileName and PathEx.GetDirectoryName,
            // mirroring the Combine in BindToForm.
            return new RestoreDatabaseAction
            {
                DbName = this.txtDbName.Text,
                BackupPath = PathEx.GetFileName(this.ctlBackupPath.Text),
                OverriddenSourceDirectory = PathEx.GetDirectoryName(this.ctlBackupPath.Text)
            };
        }

        protected override void CreateChildControls()
        {
            // The base controls are created first, so these two fields are added after the server
            // field.
            base.CreateChildControls();

            this.txtDbName = new ValidatingTextBox { Required = true };
            this.ctlBackupPath = new FileBrowserTextBox() { Required = true};

            this.Controls.Add(
                new SlimFormField("Database name:", this.txtDbName),
                new SlimFormField("From file:", this.ctlBackupPath)
            );
        }
    }
}
