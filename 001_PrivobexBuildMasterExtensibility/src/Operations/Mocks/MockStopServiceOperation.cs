// This operation is here to continue to demonstrate dynamic replacement.

using System.ComponentModel;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.BuildMaster.Extensibility.Operations.Mocks;

/// <summary>
/// Mock counterpart to the start operation, registered as Mocks::Stop-Service; it only logs and
/// waits and never touches a real service.
/// </summary>
[Description("Stops a mock Windows service.")]
[DisplayName("Mock Stop Service")]
[ScriptAlias("Stop-Service")]
[ScriptNamespace("Mocks", PreferUnqualified = false)]
[DefaultProperty(nameof(Name))]
[MockOperation]
[Undisclosed]
public sealed class MockStopServiceOperation : ExecuteOperation
{
    [ScriptAlias("Name")]
    [Description("The name of the service to start.")]
    [Required]
    public string? Name { get; set; }

    /// <summary>
    /// Logs the service name, waits one second, then logs that the service has stopped.
    /// </summary>
    public override async Task ExecuteAsync(IOperationExecutionContext context)
    {
        this.LogInformation($"This operation mocks stopping a Windows service named {this.Name} " +
            "and would be replaced by the Windows::Stop-Service operation.");

        this.LogInformation("Running mock stop service operation...");

        // Cancelling the execution throws here, so the "stopped" message is skipped.
        await Task.Delay(1000, context.CancellationToken);

        this.LogInformation($"{this.Name} service stopped.");
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        // The service name in the description comes from the configured value of Name.
        return new ExtendedRichDescription(
            new RichDescription("Stop Mock Windows Service"),
            new RichDescription("named ", config[nameof(this.Name)])
        );
    }
}
