using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Servers;

/// <summary>
/// Takes a server from the pool of a token (or of a role) for the execution, waiting while all are
/// held by other executions.
/// </summary>
[DisplayName("Acquire Server")]
[Description("Acquires a server of a role from a pool shared by executions, waiting until one is free.")]
[ScriptAlias("Acquire-Server")]
[Tag("servers")]
public sealed class AcquireServerOperation : ExecuteOperation
{
    [ScriptAlias("Token")]
    [PlaceholderText("the role name")]
    public string Token { get; set; }

    [ScriptAlias("Role")]
    [PlaceholderText("any server")]
    public string RoleName { get; set; }

    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        var server = await ServerPoolManager.AcquireServerAsync(this.Token, this.RoleName, context, this).ConfigureAwait(false);
        this.LogInformation($"Acquired server {server.Name}.");
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
        new(new RichDescription("Acquire a server of ", new Hilite(AH.CoalesceString(config[nameof(RoleName)], "any role"))));
}

/// <summary>
/// Gives back what the execution holds in the pool of a token (or of a role).
/// </summary>
[DisplayName("Release Server")]
[Description("Releases the server the execution acquired from a pool.")]
[ScriptAlias("Release-Server")]
[Tag("servers")]
public sealed class ReleaseServerOperation : ExecuteOperation
{
    [ScriptAlias("Token")]
    [PlaceholderText("the role name")]
    public string Token { get; set; }

    [ScriptAlias("Role")]
    public string RoleName { get; set; }

    public override Task ExecuteAsync(IOperationExecutionContext context)
    {
        ServerPoolManager.ReleaseServer(context, AH.CoalesceString(this.Token, this.RoleName, "_AllServers"));
        this.LogInformation("Server released.");
        return Complete;
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config) =>
        new(new RichDescription("Release the server of ", new Hilite(AH.CoalesceString(config[nameof(Token)], config[nameof(RoleName)], "any role"))));
}
