/*
 * Pauses a running automation for a human debugger and later lets it resume, and enforces a
 * minimum gap between activities. RuntimeDebugger.WaitAsync publishes a DebugPause carrying a
 * fresh pause id, then blocks until Resume is called with that same id. Resume's edits are checked
 * against the variables that were shown and then written back into the caller's dictionary.
 * ShouldPause combines breakpoints, step mode and RequestPause into one decision, and Reset clears
 * step mode and any pending request. RuntimeTimingState delays a run so that at least minimumGapMs
 * passes after the last MarkCompleted.
 */
using EvdeTix.Desktop.Contracts;
using System.Collections.Concurrent;
using System.Diagnostics;

namespace EvdeTix.Desktop.Runtime;
public sealed record RuntimeExecutionNotification(string Status, int? Index, int? Total, RuntimeActivityDescriptor? Activity = null, string? Error = null, System.Text.Json.JsonElement? SelectorTrace = null, DateTimeOffset? StartedAt = null, DateTimeOffset? EndedAt = null, int? DurationMs = null, RuntimeVariableWrite? VariableWrite = null, string? ResultText = null, DebugPause? Debug = null);
public sealed record DebugPause(string PauseId, IReadOnlyDictionary<string, string> Variables, int OmittedVariables = 0, ExecutionDialogPayload? Dialog = null);
public sealed record DebugResume(IReadOnlyDictionary<string, string> Changes, bool Step);
public sealed class RuntimeDebugger
{
    private readonly object _gate = new();
    private TaskCompletionSource<DebugResume>? _pending;
    private string? _pauseId;
    private bool _step;
    private bool _pauseRequested;
    private HashSet<string> _editable = new(StringComparer.OrdinalIgnoreCase);

    public bool PauseRequested { get { lock (_gate) return _pauseRequested; } }
    // An activity's executionTimeoutMs bounds automation, not an indefinite human debugger
    // breakpoint. Suspend only the active timeout scope; cancellation remains effective.
    public async Task WaitAsync(Dictionary<string, string> variables, Func<DebugPause, Task> publish, CancellationToken token, ExecutionDialogPayload? dialog = null, IReadOnlySet<string>? sensitiveVariables = null)
    {
        using var suspendedBudgets = ActivityExecutionBudget.SuspendActive();
        TaskCompletionSource<DebugResume> pending;
        string pauseId;
        // RunContinuationsAsynchronously matters because Resume completes this source while
        // holding _gate, and the awaiting code here must not continue inline under that lock.
        lock (_gate) { _pending = pending = new(TaskCreationOptions.RunContinuationsAsynchronously); _pauseId = pauseId = Guid.NewGuid().ToString("N"); _pauseRequested = false; }
        try
        {
            var publishedVariables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var publishedBytes = 0;
            foreach (var item in variables)
            {
                // A dialog pause publishes only its output variable. An ordinary pause publishes
                // everything except sensitive variables.
                if (dialog is not null && item.Key != dialog.OutputVariable) continue;
                if (dialog is null && sensitiveVariables?.Contains(item.Key) == true) continue;
                var entryBytes = item.Key.Length + (item.Value?.Length ?? 0);
                // Entries are skipped rather than truncated once 1000 entries are published, once
                // a value exceeds 65,536 characters, or once the running key-plus-value size would
                // pass 262,144.
                if (publishedVariables.Count >= 1000 || (item.Value?.Length ?? 0) > 65_536 || publishedBytes + entryBytes > 262_144) continue;
                publishedVariables[item.Key] = item.Value;
                publishedBytes += entryBytes;
            }
            // Only published keys become editable, so Resume refuses edits to hidden or sensitive
            // variables.
            lock (_gate) _editable = new(publishedVariables.Keys, StringComparer.OrdinalIgnoreCase);
            // The omitted count includes sensitive and over-limit entries. With 1200 variables and
            // 1000 published, the pause reports 200.
            await publish(new DebugPause(pauseId, publishedVariables, dialog is null ? variables.Count - publishedVariables.Count : 0, dialog));
            var resume = await pending.Task.WaitAsync(token);
            // All changes are checked before any is applied, so one bad entry leaves every
            // variable unchanged.
            foreach (var item in resume.Changes) if (!variables.ContainsKey(item.Key) || item.Value?.Length > 65_536) throw new ArgumentException("Debug changes must reference existing variables and stay below 64 KiB.");
            foreach (var item in resume.Changes) variables[item.Key] = item.Value;
            // Only a normal pause updates step mode. Answering a dialog keeps the previous
            // stepping choice.
            lock (_gate) if (dialog is null) _step = resume.Step;
        }
        finally
        {
            // Clearing the id and pending source makes any late Resume for this pause return
            // false.
            lock (_gate) { _pending = null; _pauseId = null; _editable.Clear(); }
        }
    }
    public bool Resume(string pauseId, IReadOnlyDictionary<string, string> changes, bool step)
    {
        lock (_gate)
        {
            // A Resume with a stale or unknown id, more than 1000 changes, a key that was not
            // published, or an oversize value is rejected as a whole.
            if (_pending is null || _pauseId != pauseId || changes.Count > 1000 || changes.Any(change => !_editable.Contains(change.Key) || change.Value?.Length > 65_536)) return false;
            return _pending.TrySetResult(new(new Dictionary<string, string>(changes, StringComparer.OrdinalIgnoreCase), step));
        }
    }
    public void RequestPause() { lock (_gate) _pauseRequested = true; }
    public bool ShouldPause(bool breakpoint) { lock (_gate) return breakpoint || _step || _pauseRequested; }
    public void Reset() { lock (_gate) { _step = false; _pauseRequested = false; } }
}
public sealed class RuntimeTimingState
{
    private readonly int minimumGapMs; private long? _lastCompleted;
    public RuntimeTimingState(int minimumGapMs = 0) { this.minimumGapMs = minimumGapMs; }
    public async Task WaitAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // The first wait has no earlier completion and does not delay.
        if (_lastCompleted is { } last && minimumGapMs > 0)
        {
            // With minimumGapMs 500 and 320.4 ms elapsed, remaining is 179.6, which is rounded up
            // to a 180 ms delay.
            var remaining = minimumGapMs - Stopwatch.GetElapsedTime(last).TotalMilliseconds;
            if (remaining > 0) await Task.Delay((int)Math.Ceiling(remaining), token);
        }
    }
    public void MarkCompleted() => _lastCompleted = Stopwatch.GetTimestamp();
}
