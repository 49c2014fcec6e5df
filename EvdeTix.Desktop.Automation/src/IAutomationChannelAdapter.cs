namespace EvdeTix.Desktop.Automation;

public interface IAutomationChannelAdapter : IAsyncDisposable
{
    string Channel { get; }

    AutomationCapability GetCapability();

    Task<AutomationActionResult> ExecuteAsync(AutomationActionRequest request, CancellationToken cancellationToken = default);

    Task<StateProbeResult> QueryStateAsync(StateProbeDefinition definition, CancellationToken cancellationToken = default);
}
