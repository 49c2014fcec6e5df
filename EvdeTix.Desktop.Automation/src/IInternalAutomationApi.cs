namespace EvdeTix.Desktop.Automation;

public interface IInternalAutomationApi
{
    IReadOnlyList<AutomationCapability> GetCapabilities();

    Task<AutomationActionResult> ExecuteAsync(AutomationActionRequest request, CancellationToken cancellationToken = default);

    Task<StateProbeResult> QueryStateAsync(string state, CancellationToken cancellationToken = default);

    Task<StateProbeResult> WaitForStateAsync(string state, TimeSpan timeout, TimeSpan pollInterval, CancellationToken cancellationToken = default);
}
