/*
 * Gives each activity a cancellation token, linked to an outer token, that fires once its
 * millisecond limit of running time is used up. Budgets nest through an async-local chain that the
 * constructor pushes onto and Dispose pops. SuspendActive pauses the whole chain until its handle
 * is disposed.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.Threading;
namespace EvdeTix.Desktop.Runtime;
internal sealed class ActivityExecutionBudget : IDisposable
{ private readonly ActivityExecutionBudget? _parent; private readonly CancellationTokenSource _source; private readonly int _limit; private static readonly AsyncLocal<ActivityExecutionBudget?> Active = new(); private int _suspended; private readonly Stopwatch _elapsed = new();
 public ActivityExecutionBudget(int limit, CancellationToken outer) { _limit = limit; _source = CancellationTokenSource.CreateLinkedTokenSource(outer); _parent = Active.Value; Active.Value = this; Resume(); }
 public CancellationToken Token => _source.Token;
 /// <summary>
 /// Suspensions nest by count, and while suspended the timer is disarmed and the stopwatch stopped,
 /// so paused time does not count.
 /// </summary>
 public void Suspend() { _suspended++; _source.CancelAfter(Timeout.InfiniteTimeSpan); _elapsed.Stop(); }
 /// <summary>
 /// Only the last Resume restarts timing: with limit 500 and 300 ms used, it cancels after 200 ms,
 /// and an overrun gives 1 ms. A limit of zero or less never arms the timer.
 /// </summary>
 public void Resume() { if (_suspended > 0) _suspended--; if (_suspended == 0 && _limit > 0) { _elapsed.Start(); _source.CancelAfter((int)Math.Max(1, _limit - _elapsed.ElapsedMilliseconds)); } }
 public static IDisposable SuspendActive() { var budgets = new List<ActivityExecutionBudget>(); for (var current = Active.Value; current is not null; current = current._parent) { current.Suspend(); budgets.Add(current); } return new Suspension(budgets); }
 private sealed class Suspension(List<ActivityExecutionBudget> budgets) : IDisposable { public void Dispose() { foreach (var budget in budgets) budget.Resume(); } }
 public void Dispose() { Active.Value = _parent; _source.Dispose(); }
}
