namespace EvdeTix.Desktop.Recorder;

/// <summary>
/// Lets the user pick an element: the next left click (swallowed, so the target does not act on
/// it) or, with IndicateWithSpace, Space over the element while clicks pass through. Esc cancels;
/// a pick not made within 40 seconds, the Station's own limit, times out.
/// </summary>
public sealed class DesktopIndicationService : IDisposable
{
    private static readonly TimeSpan PickTimeout = TimeSpan.FromSeconds(40);
    private readonly DesktopElementInspector _inspector;
    private readonly IHighlightService _highlight;
    private TaskCompletionSource<(int X, int Y)>? _pick;

    public DesktopIndicationService(DesktopElementInspector inspector, IHighlightService highlight)
    {
        _inspector = inspector;
        _highlight = highlight;
    }

    public async Task<ElementInspectionResult> CaptureAsync(IndicateRequest request)
    {
        // A new request replaces one still waiting.
        _pick?.TrySetCanceled();
        var pick = _pick = new TaskCompletionSource<(int X, int Y)>(TaskCreationOptions.RunContinuationsAsynchronously);
        var restore = request.HideAssistant ? AssistantWindow.Hide() : null;
        try
        {
            var swallowUp = false;
            var released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            (int X, int Y) point;
            using (new LowLevelInputHook(
                (message, x, y, _) =>
                {
                    if (message == LowLevelInputHook.LeftUp && swallowUp)
                    {
                        swallowUp = false;
                        released.TrySetResult();
                        return true;
                    }

                    if (message != LowLevelInputHook.LeftDown || request.IndicateWithSpace) return false;
                    swallowUp = pick.TrySetResult((x, y));
                    return swallowUp;
                },
                (message, key, _) =>
                {
                    var down = message is LowLevelInputHook.KeyDown or LowLevelInputHook.SysKeyDown;
                    if (key == 0x1B)
                    {
                        if (down) pick.TrySetException(new OperationCanceledException("Choosing a target was cancelled."));
                        return true;
                    }

                    if (key != 0x20 || !request.IndicateWithSpace) return false;
                    if (down && RecorderNative.GetCursorPos(out var cursor)) pick.TrySetResult((cursor.X, cursor.Y));
                    return true;
                }))
            {
                point = await pick.Task.WaitAsync(PickTimeout);
                // The hook stays until the picking click's button-up has been swallowed too.
                if (!request.IndicateWithSpace) await released.Task;
            }

            var result = await Task.Run(() => _inspector.Inspect(point.X, point.Y));
            await _highlight.ShowAsync(new HighlightPresentation(result.Bounds, result.X, result.Y, "#ef4444", 800));
            return result with { CaptureField = request.CaptureField };
        }
        finally
        {
            restore?.Invoke();
        }
    }

    public void Dispose() => _pick?.TrySetCanceled();
}

/// <summary>
/// The Assistant's own window, hidden while the user picks or views a target on screen.
/// </summary>
internal static class AssistantWindow
{
    /// <summary>
    /// Returns the action that shows the window again, or null when no window was visible.
    /// </summary>
    public static Action? Hide()
    {
        var window = System.Windows.Application.Current?.MainWindow;
        if (window is not { IsVisible: true }) return null;
        window.Hide();
        return window.Show;
    }
}
