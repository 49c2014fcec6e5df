/*
 * Keeps one channel adapter per channel name, with names matched case-insensitively, and routes
 * callers to the adapter registered for a name. Register rejects a second adapter for the same
 * name, and GetRequired throws rather than picking another adapter. DisposeAsync awaits disposal
 * of each adapter before emptying the map.
 */
namespace EvdeTix.Desktop.Automation;

public sealed class AutomationChannelRegistry : IAsyncDisposable
{
    private readonly Dictionary<string, IAutomationChannelAdapter> _adapters = new(StringComparer.OrdinalIgnoreCase);

    public void Register(IAutomationChannelAdapter adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        // TryAdd fails when the name already exists in any casing, so registering "Browser" after
        // "browser" throws instead of replacing the first adapter.
        if (!_adapters.TryAdd(adapter.Channel, adapter))
        {
            throw new InvalidOperationException($"Automation channel '{adapter.Channel}' is already registered.");
        }
    }

    public bool TryGet(string channel, out IAutomationChannelAdapter adapter)
    {
        return _adapters.TryGetValue(channel, out adapter!);
    }

    public IAutomationChannelAdapter GetRequired(string channel)
    {
        if (!_adapters.TryGetValue(channel, out var adapter))
        {
            throw new NotSupportedException($"Automation channel '{channel}' is not supported. No fallback was attempted.");
        }

        return adapter;
    }

    public IReadOnlyList<AutomationCapability> GetCapabilities()
    {
        // Sorting by each capability's Channel with ordinal comparison makes the list order
        // independent of dictionary order.
        return _adapters.Values.Select(adapter => adapter.GetCapability()).OrderBy(capability => capability.Channel, StringComparer.Ordinal).ToArray();
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var adapter in _adapters.Values.Reverse())
        {
            await adapter.DisposeAsync();
        }

        _adapters.Clear();
    }
}
