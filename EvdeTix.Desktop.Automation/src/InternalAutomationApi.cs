/*
 * Routes capability listings, actions and state queries to channel adapters through the registry.
 * An action goes to the adapter named by the request's channel. A state query first resolves the
 * state name in the probe catalog, whose definition supplies the channel. WaitForStateAsync
 * repeats that query until it gets a final status or reaches the timeout.
 */
using System.Diagnostics;

namespace EvdeTix.Desktop.Automation;

public sealed class InternalAutomationApi : IInternalAutomationApi
{
    private readonly AutomationChannelRegistry _registry;
    private readonly StateProbeCatalog _stateCatalog;

    public InternalAutomationApi(AutomationChannelRegistry registry, StateProbeCatalog stateCatalog)
    {
        _registry = registry;
        _stateCatalog = stateCatalog;
    }

    public IReadOnlyList<AutomationCapability> GetCapabilities()
    {
        return _registry.GetCapabilities();
    }

    public Task<AutomationActionResult> ExecuteAsync(AutomationActionRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // An unknown channel throws NotSupportedException here, and the adapter's task is returned
        // without being awaited.
        return _registry.GetRequired(request.Channel).ExecuteAsync(request, cancellationToken);
    }

    public async Task<StateProbeResult> QueryStateAsync(string state, CancellationToken cancellationToken = default)
    {
        if (!_stateCatalog.TryGet(state, out var definition))
        {
            throw new KeyNotFoundException($"State '{state}' is not registered.");
        }

        return await _registry.GetRequired(definition.Channel).QueryStateAsync(definition, cancellationToken);
    }

    public async Task<StateProbeResult> WaitForStateAsync(string state, TimeSpan timeout, TimeSpan pollInterval, CancellationToken cancellationToken = default)
    {
        // A zero timeout is allowed: the loop still queries once and then returns that result as
        // timed out.
        if (timeout < TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout), "State wait timeout must be between 0 and 60 seconds.");
        }

        if (pollInterval < TimeSpan.FromMilliseconds(50) || pollInterval > TimeSpan.FromSeconds(5))
        {
            throw new ArgumentOutOfRangeException(nameof(pollInterval), "State wait poll interval must be between 50 ms and 5 seconds.");
        }

        var stopwatch = Stopwatch.StartNew();
        StateProbeResult? latest = null;
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            latest = await QueryStateAsync(state, cancellationToken);
            // These statuses end the wait at once, and any other status keeps polling.
            if (latest.Status is "matched" or "unavailable" or "ambiguous" or "error")
            {
                return latest with { ElapsedMs = stopwatch.ElapsedMilliseconds };
            }

            if (stopwatch.Elapsed >= timeout)
            {
                // The status from the last query is kept, and only the elapsed time and summary
                // text change.
                return latest with { ElapsedMs = stopwatch.ElapsedMilliseconds, Summary = latest.Summary + " The wait timed out." };
            }

            // For example, with a 1000 ms timeout, a 300 ms interval and 900 ms elapsed, the delay
            // shrinks to 100 ms, so the last query runs near the deadline.
            var remaining = timeout - stopwatch.Elapsed;
            await Task.Delay(remaining < pollInterval ? remaining : pollInterval, cancellationToken);
        }
    }
}
