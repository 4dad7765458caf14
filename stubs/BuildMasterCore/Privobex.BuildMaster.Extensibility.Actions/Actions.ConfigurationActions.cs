// Plain stand-in of the host's SDK (legacy actions): the plan's setting that lets it go on after a failed action.
using Privobex.Serialization;

namespace Privobex.BuildMaster.Extensibility.Actions
{
    public abstract partial class ActionBase
    {
        /// <summary>Whether the plan goes on after the action fails.</summary>
        [Persistent]
        public bool ResumeNextOnError { get; set; }
    }
}
