/*
 * Edits a backup action's database name and target file, on top of the connection field supplied
 * by the base editor. The full path shown in one box is stored as two properties, a directory and
 * a file name.
 */
using System.Linq;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Extensibility.Actions.Database;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.IO;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Actions.Database
{
    internal sealed class BackupDatabaseActionEditor : DatabaseBaseActionEditorBase
    {
        private ValidatingTextBox txtDbName;
        private FileBrowserTextBox ctlBackupPath;

        public override string ServerLabel => "Connect from server:";

        public override void BindToForm(ActionBase extension)
        {
            base.BindToForm(extension);
            var action = (BackupDatabaseAction)extension;
            this.txtDbName.Text = action.DbName ?? string.Empty;
            // Rejoins the stored directory and file name so the user sees and edits one full path.
            // A null directory is treated as empty.
            this.ctlBackupPath.Text = PathEx.Combine(action.OverriddenSourceDirectory ?? string.Empty, action.BackupPath);
        }
        /// <summary>
        /// Splits the typed path back into its directory and file-name parts, the inverse of
        /// BindToForm. The connection name is filled in afterwards by the base class.
        /// </summary>
        protected override DatabaseBaseAction CreateFromForm2() => new BackupDatabaseAction
        {
            DbName = this.txtDbName.Text,
            BackupPath = PathEx.GetFileName(this.ctlBackupPath.Text),
            OverriddenSourceDirectory = PathEx.GetDirectoryName(this.ctlBackupPath.Text)
        };
        protected override void CreateChildControls()
        {
            base.CreateChildControls();
            this.txtDbName = new ValidatingTextBox { Required = true };
            this.ctlBackupPath = new FileBrowserTextBox { Required = true };
            this.Controls.Add(
                new SlimFormField("Database name:", this.txtDbName),
                new SlimFormField("To file:", this.ctlBackupPath)
            );
        }
    }
}
