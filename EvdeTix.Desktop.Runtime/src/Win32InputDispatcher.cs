using System.Runtime.InteropServices;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Desktop.Runtime;

/// <summary>
/// Sends mouse and keyboard input through the Win32 SendInput API. Text goes out as Unicode key
/// events, so it does not depend on the keyboard layout; newlines and tabs are sent as Enter and Tab.
/// </summary>
public sealed class Win32InputDispatcher : IInputDispatcher
{
    private const uint InputMouse = 0, InputKeyboard = 1;
    private const uint KeyUp = 0x0002, KeyUnicode = 0x0004, KeyExtended = 0x0001;
    private const uint MouseLeftDown = 0x0002, MouseLeftUp = 0x0004, MouseRightDown = 0x0008, MouseRightUp = 0x0010,
        MouseMiddleDown = 0x0020, MouseMiddleUp = 0x0040, MouseWheel = 0x0800, MouseHorizontalWheel = 0x1000;
    private readonly IAppLogger _logger;

    public Win32InputDispatcher(IAppLogger logger)
    {
        _logger = logger;
    }

    public Task MoveMouseAsync(ScreenPoint point, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        MoveCursor(point);
        return Task.CompletedTask;
    }

    public Task ClickAsync(ScreenPoint point, MouseButton button = MouseButton.Left, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        MoveCursor(point);
        var (down, up) = button switch
        {
            MouseButton.Right => (MouseRightDown, MouseRightUp),
            MouseButton.Middle => (MouseMiddleDown, MouseMiddleUp),
            _ => (MouseLeftDown, MouseLeftUp),
        };
        Send([Mouse(down), Mouse(up)]);
        return Task.CompletedTask;
    }

    public Task TypeTextAsync(string text, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var inputs = new List<Input>();
        foreach (var character in text)
        {
            if (character == '\r') continue;
            if (character is '\n' or '\t')
            {
                var key = (ushort)(character == '\n' ? 0x0D : 0x09);
                inputs.Add(Key(key, 0)); inputs.Add(Key(key, KeyUp));
                continue;
            }
            inputs.Add(Key(0, KeyUnicode, character)); inputs.Add(Key(0, KeyUnicode | KeyUp, character));
        }
        if (inputs.Count > 0) Send(inputs.ToArray());
        return Task.CompletedTask;
    }

    public Task SendChordAsync(IReadOnlyList<ushort> virtualKeys, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Keys go down in the given order and come up in reverse, so modifiers wrap the last key.
        var inputs = virtualKeys.Select(key => Key(key, Extended(key))).Concat(virtualKeys.Reverse().Select(key => Key(key, Extended(key) | KeyUp))).ToArray();
        if (inputs.Length > 0) Send(inputs);
        return Task.CompletedTask;
    }

    public Task ScrollAsync(int delta, bool horizontal = false, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Send([Mouse(horizontal ? MouseHorizontalWheel : MouseWheel, unchecked((uint)delta))]);
        return Task.CompletedTask;
    }

    public async Task DragAsync(ScreenPoint start, ScreenPoint end, int durationMs, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        MoveCursor(start);
        Send([Mouse(MouseLeftDown)]);
        try
        {
            // The pointer moves in steps of about 10 ms so the target sees a real drag.
            var steps = Math.Max(1, durationMs / 10);
            for (var step = 1; step <= steps; step++)
            {
                await Task.Delay(durationMs / steps, cancellationToken);
                MoveCursor(new ScreenPoint(start.X + (end.X - start.X) * step / steps, start.Y + (end.Y - start.Y) * step / steps));
            }
        }
        finally { Send([Mouse(MouseLeftUp)]); }
    }

    public async Task PasteTextAsync(string text, CancellationToken cancellationToken = default)
    {
        // A busy clipboard is retried 10 times, 50 ms apart.
        await WorkflowRuntimeHost.RunStaAsync(() => { System.Windows.Forms.Clipboard.SetDataObject(text, true, 10, 50); return ""; }, cancellationToken);
        await SendChordAsync([0x11, 0x56], cancellationToken);
    }

    private void MoveCursor(ScreenPoint point)
    {
        if (!SetCursorPos(point.X, point.Y)) Fail("The mouse pointer could not be moved.");
    }

    private void Send(Input[] inputs)
    {
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>());
        // Windows blocks input into windows of higher integrity without saying so beyond the count.
        if (sent != inputs.Length) Fail($"Windows accepted {sent} of {inputs.Length} input events. The target may be running as administrator.");
    }

    private void Fail(string message)
    {
        _logger.Log(AppLogLevel.Error, "Input dispatch failed: " + message);
        throw new InvalidOperationException(message);
    }

    private static uint Extended(ushort key) => key is >= 0x21 and <= 0x28 or 0x2D or 0x2E or 0x5B or 0x5C or 0x5D ? KeyExtended : 0;

    private static Input Mouse(uint flags, uint data = 0) => new() { Type = InputMouse, Data = new InputUnion { Mouse = new MouseInput { Flags = flags, MouseData = data } } };

    private static Input Key(ushort key, uint flags, char scan = '\0') => new() { Type = InputKeyboard, Data = new InputUnion { Keyboard = new KeyboardInput { VirtualKey = key, ScanCode = scan, Flags = flags } } };

    [StructLayout(LayoutKind.Sequential)]
    private struct Input { public uint Type; public InputUnion Data; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyboardInput Keyboard; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int X; public int Y; public uint MouseData; public uint Flags; public uint Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort VirtualKey; public ushort ScanCode; public uint Flags; public uint Time; public nint ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SetCursorPos(int x, int y);
}
