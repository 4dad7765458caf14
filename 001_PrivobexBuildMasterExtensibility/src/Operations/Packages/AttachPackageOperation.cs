/*
 * Attaches a package to the current build by one of two routes, chosen by the package source's
 * format. For UPack sources it makes a single DB call with the build and execution ids and
 * returns. For BuildMaster-format sources it calls BuildModel.AttachPackageAsync, then reads the
 * stored package back to log its name and version. A source that cannot be found, or any other
 * format, stops the operation with an ExecutionFailureException.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.Operations;
using Privobex.Extensions.PackageSources;
using Privobex.ExecutionEngine.Executer;
using Privobex.Web;

#nullable enable

namespace Privobex.BuildMaster.Extensibility.Operations.Packages;

/// <summary>
/// Attaches a package to the current build.
/// </summary>
[DisplayName("Attach Package")]
[Description("Attaches a package to a build.")]
[ScriptNamespace("Packages")]
[ScriptAlias("Attach-Package")]
public sealed class AttachPackageOperation : ExecuteOperation
{
    /// <summary>
    /// Gets or sets the package name.
    /// </summary>
    [Required]
    [ScriptAlias("Name")]
    [DisplayName("Package name")]
    [SuggestableValue(typeof(PackageNameSuggestionProvider))]
    public string? Name { get; set; }
    /// <summary>
    /// Gets or sets the package version.
    /// </summary>
    [ScriptAlias("Version")]
    [DisplayName("Version")]
    [PlaceholderText("latest")]
    public string? Version { get; set; }
    /// <summary>
    /// Gets or sets the name of the package source.
    /// </summary>
    [ScriptAlias("Source")]
    [DisplayName("Package source")]
    [PlaceholderText("Default")]
    public string? PackageSourceName { get; set; }

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        // A missing source throws here instead of logging, so the operation fails before either
        // route runs.
        var packageSource = await AhPackages.GetPackageSourceAsync(this.PackageSourceName, context)
            ?? throw new ExecutionFailureException($"Package source \"{this.PackageSourceName}\" was not found.");
        var packageSourceId = packageSource.SourceId;
        if (packageSourceId.Format == PackageSourceIdFormat.UPack)
        {
            // The UPack route uses a direct cast, so a context that is not an IBuildMasterContext
            // throws InvalidCastException here. It also skips the build-id check and the logging
            // below.
            DB.Packages_CreatePackage(
                this.Name!,
                this.PackageSourceName!,
                this.Version,
                ((IBuildMasterContext)context).BuildId,
                context.ExecutionId,
                null,
                PackageTypes.FromPackageSource(packageSource),
                null
            );
            return;
        }
        else if (packageSourceId.Format != PackageSourceIdFormat.BuildMaster)
        {
            // From here on, only BuildMaster-format sources remain.
            throw new ExecutionFailureException($"Package source \"{PackageSourceName}\" has an invalid format: {packageSourceId.Format}.");
        }

        this.LogInformation($"Attaching \"{Name}\" package to the current build...");


        var bm = context as IBuildMasterContext;

        // Without a build id, this route logs an error and returns instead of throwing.
        if (!bm!.BuildId.HasValue)
        {
            this.LogError("This operation requires build in the current context.");
            return;
        }

        if (packageSource == null)
        {
            this.LogError($"Package source \"{this.PackageSourceName}\" was not found.");
            return;
        }

        this.LogDebug($"Using package source: {packageSource}");

        var buildModel = new BuildModel(bm.BuildId.Value);
        // AttachPackageAsync receives the source's string form, the package name, the possibly
        // null Version and the execution id, and returns the id used to read the package back.
        int packageId = await buildModel.AttachPackageAsync(packageSource.ToString()!, Name!, Version, context.ExecutionId);
        var pkg = await DB.Packages_GetPackageAsync(packageId);

        // The logged name and version come from the stored record, not from this operation's
        // properties.
        this.LogInformation($"Package {pkg.Package_Name} version {pkg.Version_Text} attached to build.");
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        // The description highlights the configured package name.
        return new ExtendedRichDescription(
            new RichDescription(
                "Attach ",
                new Hilite(config[nameof(this.Name)]),
                " package to build"
                )
            );
    }
}
