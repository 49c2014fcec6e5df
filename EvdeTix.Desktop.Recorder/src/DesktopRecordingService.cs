using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Desktop.Recorder;

/// <summary>
/// Records the user's clicks, scrolls, shortcuts and typed text as recording events. The hooks only
/// queue raw input; one worker per recording inspects the targets and publishes in order. Input on
/// the Station's recording toolbar is ignored. F5 pauses or resumes and F6 asks the Station to stop.
/// </summary>
public sealed class DesktopRecordingService : IDisposable
{
    private static readonly TimeSpan DrainTimeout = TimeSpan.FromSeconds(5);
    private readonly DesktopElementInspector _inspector;
    private readonly PreviewCaptureCache _previews = new();
    private readonly PointerTargetCache _pointer = new();
    // Modifier keys held down, kept by the hook thread alone.
    private readonly List<uint> _modifiers = [];
    private LowLevelInputHook? _hook;
    private volatile Session? _session;
    private volatile bool _paused;
    private volatile bool _composePaused;
    private int _composeGeneration;
    private int _prefetching;
    private long _hover;

    public DesktopRecordingService(DesktopElementInspector inspector) => _inspector = inspector;

    public bool IsRecording => _hook is not null;
    public bool IsComposePaused => _composePaused;
    public int ComposeGeneration => _composeGeneration;
    public ElementInspectionResult? ComposeTarget { get; private set; }

    public void Start(Func<RecordingEventPayload, Task> publish, int ownerPid, nint toolbarHandle)
    {
        if (IsRecording) throw new InvalidOperationException("Recording is already running.");
        _paused = _composePaused = false;
        ComposeTarget = null;
        _modifiers.Clear();
        _pointer.Clear();
        _previews.BeginSession();
        var session = _session = new Session(this, publish, ownerPid, toolbarHandle);
        try { _hook = new LowLevelInputHook(OnMouse, OnKeyboard); }
        catch { session.Inputs.Writer.TryComplete(); throw; }
    }

    /// <summary>
    /// Input stops at once; what was already captured is still published in the background.
    /// </summary>
    public void Stop()
    {
        var hook = _hook;
        _hook = null;
        hook?.Dispose();
        _session?.Inputs.Writer.TryComplete();
        _paused = _composePaused = false;
        ComposeTarget = null;
    }

    public Task DrainAndStopAsync()
    {
        var session = _session;
        Stop();
        return session is null ? Task.CompletedTask : session.Worker.WaitAsync(DrainTimeout);
    }

    public void SetPaused(bool paused)
    {
        if (!IsRecording || _paused == paused) return;
        _paused = paused;
        _session?.Add(new(paused ? "recording_paused" : "recording_resumed"));
    }

    /// <summary>
    /// Pauses recording while the Station asks for the text to type into the focused field.
    /// </summary>
    public void BeginTextCompose()
    {
        if (!IsRecording || _composePaused) return;
        _composePaused = true;
        Interlocked.Increment(ref _composeGeneration);
        _session?.Add(new("text_compose"));
    }

    /// <summary>
    /// Ends the compose pause that <paramref name="generation"/> belongs to: the typed text becomes
    /// one step, an error is reported, and neither (cancel) just resumes.
    /// </summary>
    public void FinishTextCompose(string? text, string? error, int generation)
    {
        if (!_composePaused || generation != _composeGeneration) return;
        if (error is not null) _session?.Add(new("compose_error", Text: error));
        else if (text is not null && ComposeTarget is { } target) _session?.Add(new("composed", Text: text, Target: target));
        ComposeTarget = null;
        _composePaused = false;
    }

    public PreviewCaptureResult CapturePreview(ElementInspectionResult inspection, string captureKind) =>
        _previews.Capture(inspection, captureKind, crop =>
            _session?.Toolbar is { } toolbar && toolbar != 0 && RecorderNative.IsWindowVisible(toolbar) && RecorderNative.GetWindowRect(toolbar, out var rect)
            && crop.IntersectsWith(System.Drawing.Rectangle.FromLTRB(rect.Left, rect.Top, rect.Right, rect.Bottom)));

    public bool TryReadPreviewDataUrl(string path, ref string? dataUrl) => _previews.TryReadDataUrl(path, out dataUrl);

    public void Dispose()
    {
        Stop();
        _previews.Dispose();
    }

    private bool OnMouse(int message, int x, int y, uint mouseData)
    {
        if (_paused || _composePaused || _session is not { } session) return false;
        if (message == LowLevelInputHook.MouseMove)
        {
            Prefetch(x, y, session.OwnerPid);
            return false;
        }

        var kind = message switch
        {
            LowLevelInputHook.LeftDown => "left",
            LowLevelInputHook.RightDown => "right",
            LowLevelInputHook.MiddleDown => "middle",
            LowLevelInputHook.Wheel => "wheel",
            LowLevelInputHook.HorizontalWheel => "hwheel",
            _ => null
        };
        if (kind is null || (session.Toolbar != 0 && RecorderNative.GetAncestor(RecorderNative.WindowFromPoint(new() { X = x, Y = y }), 2) == session.Toolbar)) return false;
        session.Add(new(kind, x, y, kind.EndsWith("wheel", StringComparison.Ordinal) ? MouseWheelCapture.DecodeDelta(mouseData) : 0));
        return false;
    }

    private bool OnKeyboard(int message, uint key, uint scanCode)
    {
        var down = message is LowLevelInputHook.KeyDown or LowLevelInputHook.SysKeyDown;
        if (key is 0x10 or 0x11 or 0x12 or >= 0xA0 and <= 0xA5 or 0x5B or 0x5C)
        {
            if (!down) _modifiers.Remove(key);
            else if (!_modifiers.Contains(key)) _modifiers.Add(key);
            return false;
        }

        if (!down || _composePaused || _session is not { } session) return false;
        if (key == 0x74 && _modifiers.Count == 0)
        {
            SetPaused(!_paused);
            return true;
        }

        if (key == 0x75 && _modifiers.Count == 0)
        {
            session.Add(new("recording_stop_requested"));
            return true;
        }

        if (_paused || (session.Toolbar != 0 && RecorderNative.GetForegroundWindow() == session.Toolbar)) return false;
        var modifiers = _modifiers.ToArray();
        session.Add(new("key", Key: key, Text: KeyboardTextTranslator.Translate(key, scanCode, modifiers), Modifiers: modifiers));
        return false;
    }

    /// <summary>
    /// Inspects the element under the resting pointer ahead of a click, one inspection at a time,
    /// so a control that vanishes on the click is still known.
    /// </summary>
    private void Prefetch(int x, int y, int ownerPid)
    {
        Interlocked.Exchange(ref _hover, ((long)x << 32) | (uint)y);
        if (Interlocked.Exchange(ref _prefetching, 1) == 1) return;
        _ = Task.Run(() =>
        {
            try
            {
                long point;
                do
                {
                    point = Interlocked.Read(ref _hover);
                    var tick = Environment.TickCount64;
                    _pointer.Store(_inspector.Inspect((int)(point >> 32), (int)point, ownerPid), tick);
                } while (Interlocked.Read(ref _hover) != point && IsRecording && !_paused);
            }
            catch (Exception)
            {
            }
            finally
            {
                Volatile.Write(ref _prefetching, 0);
            }
        });
    }

    private sealed record Input(string Kind, int X = 0, int Y = 0, int Delta = 0, uint Key = 0, string Text = "", IReadOnlyList<uint>? Modifiers = null, ElementInspectionResult? Target = null)
    {
        public long Tick { get; } = Environment.TickCount64;
        public double Timestamp { get; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;
    }

    private sealed record Pending(ElementInspectionResult? Target, PreviewCaptureResult? Preview, int X, int Y, long Tick, double Timestamp, string ClickType = "left", bool Horizontal = false, int Delta = 0);

    /// <summary>
    /// One recording: its queue and the worker that turns the queued input into events. A click
    /// waits for a possible second click and a scroll gathers its notches; both are published once no
    /// input follows within the double-click time, and text when any other action follows.
    /// </summary>
    private sealed class Session
    {
        private readonly DesktopRecordingService _owner;
        private readonly Func<RecordingEventPayload, Task> _publish;
        private readonly StringBuilder _typed = new();
        private Pending? _click;
        private Pending? _scroll;
        private Pending? _text;

        public Session(DesktopRecordingService owner, Func<RecordingEventPayload, Task> publish, int ownerPid, nint toolbar)
        {
            _owner = owner;
            _publish = publish;
            OwnerPid = ownerPid;
            Toolbar = toolbar;
            Worker = Task.Run(RunAsync);
        }

        public Channel<Input> Inputs { get; } = Channel.CreateUnbounded<Input>(new UnboundedChannelOptions { SingleReader = true });
        public int OwnerPid { get; }
        public nint Toolbar { get; }
        public Task Worker { get; }

        public void Add(Input input) => Inputs.Writer.TryWrite(input);

        private async Task RunAsync()
        {
            while (true)
            {
                using var idle = new CancellationTokenSource(_click is null && _scroll is null ? Timeout.Infinite : System.Windows.Forms.SystemInformation.DoubleClickTime + 100);
                try
                {
                    if (!await Inputs.Reader.WaitToReadAsync(idle.Token)) break;
                }
                catch (OperationCanceledException)
                {
                    await Guard(() => FlushPointerAsync());
                    continue;
                }

                while (Inputs.Reader.TryRead(out var input)) await Guard(() => HandleAsync(input));
            }

            await Guard(() => FlushAllAsync());
        }

        // A failed inspection or send drops that one event; recording goes on.
        private static async Task Guard(Func<Task> work)
        {
            try { await work(); }
            catch (Exception) { }
        }

        private async Task HandleAsync(Input input)
        {
            switch (input.Kind)
            {
                case "left" or "right" or "middle":
                    await ClickAsync(input);
                    break;
                case "wheel" or "hwheel":
                    await ScrollAsync(input);
                    break;
                case "key":
                    await KeyAsync(input);
                    break;
                case "composed":
                    await PublishAsync("type", new { text = input.Text, source = "composed", x = input.Target!.X, y = input.Target.Y, sensitive = IsPassword(input.Target) }, input.Target, null, input.Timestamp);
                    break;
                case "compose_error":
                    await PublishAsync("compose_error", new { error = input.Text }, null, null, input.Timestamp);
                    break;
                case "text_compose":
                    await FlushAllAsync();
                    _owner.ComposeTarget = _owner._inspector.InspectFocused(OwnerPid);
                    await PublishAsync(input.Kind, new { }, null, null, input.Timestamp);
                    break;
                default:
                    await FlushAllAsync();
                    await PublishAsync(input.Kind, new { }, null, null, input.Timestamp);
                    break;
            }
        }

        private async Task ClickAsync(Input input)
        {
            await FlushTextAsync();
            await FlushScrollAsync();
            var size = System.Windows.Forms.SystemInformation.DoubleClickSize;
            if (input.Kind == "left" && _click is { ClickType: "left" } previous && input.Tick - previous.Tick <= System.Windows.Forms.SystemInformation.DoubleClickTime
                && Math.Abs(previous.X - input.X) <= size.Width / 2 && Math.Abs(previous.Y - input.Y) <= size.Height / 2)
            {
                _click = previous with { ClickType = "double" };
                await FlushClickAsync();
                return;
            }

            await FlushClickAsync();
            var cached = _owner._pointer.Get(input.X, input.Y, input.Tick);
            var target = RecordedClickCapture.RejectLateContainer(cached ?? _owner._inspector.Inspect(input.X, input.Y, OwnerPid), input.X, input.Y, cached is not null);
            _click = new Pending(target, _owner.CapturePreview(target, "click"), input.X, input.Y, input.Tick, input.Timestamp, input.Kind);
        }

        private async Task ScrollAsync(Input input)
        {
            await FlushTextAsync();
            await FlushClickAsync();
            var horizontal = input.Kind == "hwheel";
            if (_scroll is { } current && current.Horizontal == horizontal && Math.Sign(current.Delta) == Math.Sign(input.Delta)
                && Math.Abs(current.X - input.X) <= 3 && Math.Abs(current.Y - input.Y) <= 3)
            {
                _scroll = current with { Delta = current.Delta + input.Delta };
                return;
            }

            await FlushScrollAsync();
            var target = _owner._pointer.Get(input.X, input.Y, input.Tick) ?? _owner._inspector.Inspect(input.X, input.Y, OwnerPid);
            _scroll = new Pending(target, _owner.CapturePreview(target, "scroll"), input.X, input.Y, input.Tick, input.Timestamp, Horizontal: horizontal, Delta: input.Delta);
        }

        /// <summary>
        /// Text gathers into one step for the field focused at its first character; Backspace
        /// takes back a gathered character. Any other key is a shortcut.
        /// </summary>
        private async Task KeyAsync(Input input)
        {
            var modifiers = input.Modifiers ?? [];
            if (KeyboardTextTranslator.IsTextInput(input.Text, modifiers))
            {
                await FlushPointerAsync();
                if (_text is null)
                {
                    var target = _owner._inspector.InspectFocused(OwnerPid);
                    _text = new Pending(target, target is null ? null : _owner.CapturePreview(target, "type"), target?.X ?? 0, target?.Y ?? 0, input.Tick, input.Timestamp);
                    _typed.Clear();
                }

                _typed.Append(input.Text);
                return;
            }

            if (input.Key == 0x08 && modifiers.Count == 0 && _text is not null && _typed.Length > 0)
            {
                _typed.Length--;
                return;
            }

            // A key that the runtime can't send (an OEM, media or browser key, or a dead key that
            // gave no text) gives no step and leaves the gathered text as it is.
            if (KeyName(input.Key) is not { } name) return;
            await FlushAllAsync();
            var focused = _owner._inspector.InspectFocused(OwnerPid);
            var keys = modifiers.Select(KeyName).Distinct().Append(name).ToArray();
            await PublishAsync("hotkey", new { keys, x = focused?.X, y = focused?.Y }, focused, focused is null ? null : _owner.CapturePreview(focused, "hotkey"), input.Timestamp);
        }

        private async Task FlushAllAsync()
        {
            await FlushTextAsync();
            await FlushPointerAsync();
        }

        private async Task FlushPointerAsync()
        {
            await FlushClickAsync();
            await FlushScrollAsync();
        }

        private async Task FlushClickAsync()
        {
            if (_click is not { } click) return;
            _click = null;
            await PublishAsync("click", new { x = click.X, y = click.Y, click_type = click.ClickType }, click.Target, click.Preview, click.Timestamp);
        }

        private async Task FlushScrollAsync()
        {
            if (_scroll is not { } scroll) return;
            _scroll = null;
            // Up and right are positive deltas, as the runtime replays them.
            var direction = scroll.Horizontal ? (scroll.Delta > 0 ? "right" : "left") : (scroll.Delta > 0 ? "up" : "down");
            await PublishAsync("scroll", new { x = scroll.X, y = scroll.Y, direction, amount = Math.Max(1, Math.Abs(scroll.Delta) / 120), horizontal = scroll.Horizontal, wheel_delta = scroll.Delta },
                scroll.Target, scroll.Preview, scroll.Timestamp);
        }

        private async Task FlushTextAsync()
        {
            if (_text is not { } text) return;
            _text = null;
            if (_typed.Length == 0) return;
            await PublishAsync("type", new { text = _typed.ToString(), x = text.Target?.X, y = text.Target?.Y, sensitive = IsPassword(text.Target) }, text.Target, text.Preview, text.Timestamp);
        }

        private Task PublishAsync(string kind, object data, ElementInspectionResult? target, PreviewCaptureResult? preview, double timestamp) =>
            _publish(new RecordingEventPayload(kind, timestamp, JsonSerializer.SerializeToElement(data),
                target is null ? null : JsonSerializer.SerializeToElement(target.Metadata), preview?.Path, null, preview?.Evidence));

        private static bool IsPassword(ElementInspectionResult? target) => target?.Metadata.GetValueOrDefault("is_password") is true;

        /// <summary>
        /// Names that the runtime's hotkey step reads back: the modifiers and a few keys by their
        /// short names, any other key below LShiftKey by its Keys name, and null for a key that the
        /// runtime can't send.
        /// </summary>
        private static string? KeyName(uint key) => key switch
        {
            0x10 or 0xA0 or 0xA1 => "Shift",
            0x11 or 0xA2 or 0xA3 => "Ctrl",
            0x12 or 0xA4 or 0xA5 => "Alt",
            0x5B or 0x5C => "Win",
            0x0D => "Enter",
            0x1B => "Esc",
            0x08 => "Backspace",
            0x20 => "Space",
            0x21 => "PageUp",
            0x22 => "PageDown",
            > 0 and < 0xA0 when Enum.IsDefined((System.Windows.Forms.Keys)key) => ((System.Windows.Forms.Keys)key).ToString(),
            _ => null
        };
    }
}
