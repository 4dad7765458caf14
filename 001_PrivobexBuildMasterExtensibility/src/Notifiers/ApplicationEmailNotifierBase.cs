/*
 * Adds persisted application and environment filters to email notifiers; an id of zero in either
 * one makes the notifier match every application or every environment.
 */
using System;
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Notifiers
{
    public abstract class ApplicationEmailNotifierBase : EmailNotifierBase
    {
        [Persistent]
        public int ApplicationId { get; set; }
        [Persistent]
        public int EnvironmentId { get; set; }

        protected ApplicationEmailNotifierBase()
        {
        }

        public bool AllApplications
        {
            get { return this.ApplicationId == 0; }
        }
        public bool AllEnvironments
        {
            get { return this.EnvironmentId == 0; }
        }
    }
}
