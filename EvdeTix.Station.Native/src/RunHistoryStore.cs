using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace EvdeTix.Station.Native;

public sealed record RunHistoryEntry(string Id, string Name, string Source, DateTimeOffset StartedAt, DateTimeOffset? EndedAt, bool? Success, JsonObject Workflow);

/// <summary>
/// Keeps the latest runs, newest first, in run-history.json in the profile. A run is written when
/// it starts and again when it ends, so a run cut short by a closed Station stays without a result.
/// </summary>
public sealed class RunHistoryStore(string profile)
{
    const int MaxRuns = 50;
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
    readonly string _path = Path.Combine(profile, "run-history.json");
    readonly SemaphoreSlim _writes = new(1, 1);

    public async Task<string> BeginAsync(JsonObject workflow, string source)
    {
        var entry = new RunHistoryEntry(Guid.NewGuid().ToString("N"), workflow["name"]?.ToString() ?? "Workflow", source,
            DateTimeOffset.UtcNow, null, null, WorkspaceStore.PublicSnapshot(workflow));
        await ChangeAsync(runs => runs.Insert(0, entry));
        return entry.Id;
    }

    /// <summary>
    /// An id that is no longer kept is ignored.
    /// </summary>
    public Task CompleteAsync(string runId, bool success) => ChangeAsync(runs =>
    {
        var index = runs.FindIndex(r => r.Id == runId);
        if (index >= 0) runs[index] = runs[index] with { EndedAt = DateTimeOffset.UtcNow, Success = success };
    });

    public IReadOnlyList<RunHistoryEntry> Recent(int count) => Read().Take(count).ToArray();

    List<RunHistoryEntry> Read() => File.Exists(_path)
        ? JsonSerializer.Deserialize<List<RunHistoryEntry>>(File.ReadAllText(_path), Options) ?? []
        : [];

    async Task ChangeAsync(Action<List<RunHistoryEntry>> change)
    {
        await _writes.WaitAsync();
        try
        {
            var runs = Read();
            change(runs);
            await WorkspaceStore.SaveAtomicAsync(_path, JsonSerializer.SerializeToNode(runs.Take(MaxRuns), Options)!);
        }
        finally { _writes.Release(); }
    }
}
