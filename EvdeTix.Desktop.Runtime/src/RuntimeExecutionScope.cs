/*
 * Carries per-run workflow state: window title, variables, loop depth, timing, optional browser
 * and the names of sensitive variables. The With methods return new scopes that share the same
 * Variables dictionary, Timing object and sensitive-name set, so writes made in a child scope are
 * visible to its parent.
 */
namespace EvdeTix.Desktop.Runtime;

public sealed class RuntimeExecutionScope
{
    /// <summary>
    /// When no timing is passed, a new state is built with 0. When no sensitive set is passed, a
    /// new empty case-insensitive set is made.
    /// </summary>
    public RuntimeExecutionScope(string windowTitle, Dictionary<string, string> variables, int loopDepth = 0, RuntimeTimingState? timing = null, IWorkflowBrowser? browser = null, HashSet<string>? sensitiveVariables = null) { WindowTitle = windowTitle; Variables = variables; LoopDepth = loopDepth; Timing = timing ?? new(0); Browser = browser; SensitiveVariables = sensitiveVariables ?? new(StringComparer.OrdinalIgnoreCase); }
    public HashSet<string> SensitiveVariables { get; }
    public string WindowTitle { get; }
    public Dictionary<string, string> Variables { get; }
    public int LoopDepth { get; }
    public RuntimeTimingState Timing { get; }
    public IWorkflowBrowser? Browser { get; }
    /// <summary>
    /// Attaching a browser clears the window title, even when the browser passed in is null.
    /// </summary>
    public RuntimeExecutionScope WithBrowser(IWorkflowBrowser? browser) => new(string.Empty, Variables, LoopDepth, Timing, browser, SensitiveVariables);
    public RuntimeExecutionScope WithoutBrowser() => new(WindowTitle, Variables, LoopDepth, Timing, null, SensitiveVariables);
    public RuntimeExecutionScope WithLoop() => new(WindowTitle, Variables, LoopDepth + 1, Timing, Browser, SensitiveVariables);
    /// <summary>
    /// The caller's variables are copied into a case-insensitive dictionary, so keys that differ
    /// only by case make the constructor throw.
    /// </summary>
    public static RuntimeExecutionScope CreateRoot(IReadOnlyDictionary<string, string>? variables = null, int minimumGapMs = 0) => new(string.Empty, variables is null ? new(StringComparer.OrdinalIgnoreCase) : new(variables, StringComparer.OrdinalIgnoreCase), 0, new(minimumGapMs), null, null);
    /// <summary>
    /// A blank title returns this same instance, so the current title stays.
    /// </summary>
    public RuntimeExecutionScope WithWindowTitle(string? title) => string.IsNullOrWhiteSpace(title) ? this : new(title, Variables, LoopDepth, Timing, Browser, SensitiveVariables);
}

public sealed record WindowActivationResult(bool Success, string RequestedTitle, string? MatchedTitle, string? FailureReason = null);
