// Plain stand-in of the host's SDK (Privobex.Extensibility.PromotionRequirements): what a promotion requirement is asked
// and answers. Not the real server.
using Privobex.BuildMaster.Extensibility;
using Privobex.Documentation;

namespace Privobex.Extensibility.PromotionRequirements
{
    public enum PromotionRequirementState { Success, Failure, NotApplicable, Approved, NotApproved, Indeterminate }

    /// <summary>The build being promoted and the environments of the stage it is promoted to.</summary>
    public sealed partial class PromotionContext
    {
        public int ApplicationId { get; set; }
        public string ReleaseNumber { get; set; }
        public string BuildNumber { get; set; }
        public int[] EnvironmentIds { get; set; } = new int[0];
    }

    public sealed partial class PromotionRequirementStatus
    {
        public PromotionRequirementStatus(PromotionRequirementState state, string description) : this(state, new RichDescription(description))
        {
        }

        public PromotionRequirementStatus(PromotionRequirementState state, RichDescription description)
        {
            this.State = state;
            this.Description = description;
        }

        public PromotionRequirementState State { get; }
        public RichDescription Description { get; }
    }

    /// <summary>A condition a build must meet before it is promoted; the server also edits it as a legacy requirement.</summary>
    public abstract partial class PromotionRequirement : PromotionRequirementBase
    {
        public abstract Task<PromotionRequirementStatus> GetStatusAsync(PromotionContext context);
        public abstract RichDescription GetDescription();

        /// <summary>"a", "a or b", "a, b or c", each highlighted.</summary>
        protected static RichDescription FormatFriendlyList(IEnumerable<string> items)
        {
            var list = items.ToList();
            var description = new RichDescription();
            for (int i = 0; i < list.Count; i++)
                description.AppendContent(i == 0 ? string.Empty : i == list.Count - 1 ? " or " : ", ", new Hilite(list[i]));
            return description;
        }
    }
}

namespace Privobex.BuildMaster.Extensibility
{
    /// <summary>A promotion requirement as the legacy editors take and give it.</summary>
    public abstract partial class PromotionRequirementBase
    {
    }
}
