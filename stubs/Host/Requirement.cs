// The short host program (bmhost): promotion requirements, checked as the server checks them before a promotion.
using System.IO;
using Privobex.Extensibility.PromotionRequirements;

namespace Privobex.Host;

public static partial class BmHost
{
    /// <summary>requirement TYPE [Prop=Value ...]: the status of a promotion requirement for the build of --app, --release
    /// and --build promoted to --env; prints the requirement's description, then its state and why.</summary>
    private static int Requirement(HostOptions options, string[] args, TextWriter output)
    {
        if (args.Length == 0)
            throw new ArgumentException("usage: requirement TYPE [Prop=Value ...]");
        var context = CreateContext(options);
        var requirement = (PromotionRequirement)Activator.CreateInstance(FindComponent<PromotionRequirement>(args[0]));
        SetProperties(requirement, Pairs(args.Skip(1)));
        var promotion = new PromotionContext
        {
            ApplicationId = context.ApplicationId ?? throw new ArgumentException("A promotion needs an application (--app)."),
            ReleaseNumber = context.ReleaseNumber,
            BuildNumber = context.BuildNumber,
            EnvironmentIds = context.EnvironmentId is int environmentId ? new[] { environmentId } : new int[0],
        };
        output.WriteLine(requirement.GetDescription());
        var status = requirement.GetStatusAsync(promotion).GetAwaiter().GetResult();
        output.WriteLine(status.State + ": " + status.Description);
        SaveData(options);
        return 0;
    }
}
