/*
 * Editor for the release-deployed notifier. It reuses the base application email form, hides its
 * environment choice, and only checks that it binds and produces the right notifier type.
 */
using System;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Web;
using Privobex.BuildMaster.Web.Controls;
using Privobex.BuildMaster.Web.Controls.Extensions;
using Privobex.Web.Controls;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public class ReleaseDeployedNotifierEditor : ApplicationEmailNotifierEditorBase
    {
        /// <summary>
        /// Returning false hides the environment dropdown; ReleaseDeployedNotifier compares against
        /// the build's final environment rather than a chosen one.
        /// </summary>
        protected override bool ShowEnvironmentsDropDown
        {
            get { return false; }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();
        }

        public override void BindToForm(NotifierBase extension)
        {
            this.EnsureChildControls();
            var notifier = extension as ReleaseDeployedNotifier;

            if (notifier == null)
                throw new InvalidOperationException("Expected ReleaseDeployedNotifier instance.");

            base.BindToForm(notifier);
        }

        public override NotifierBase CreateFromForm()
        {
            this.EnsureChildControls();

            // Throws unless the base editor returns a ReleaseDeployedNotifier, which is the type
            // CreateNotifierInstance supplies.
            var notifier = base.CreateFromForm() as ReleaseDeployedNotifier;
            if (notifier == null)
                throw new InvalidOperationException("Expected ReleaseDeployedNotifier instance.");

            return notifier;
        }

        protected override NotifierBase CreateNotifierInstance()
        {
            return new ReleaseDeployedNotifier();
        }
    }
}
