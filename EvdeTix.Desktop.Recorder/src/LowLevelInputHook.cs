using System.ComponentModel;
using System.Runtime.InteropServices;

namespace EvdeTix.Desktop.Recorder;

/// <summary>
/// Low-level mouse and keyboard hooks on a thread of their own with a message loop. Handlers run
/// on that thread, must return quickly, and return true to swallow the input.
/// </summary>
internal sealed class LowLevelInputHook : IDisposable
{
    public const int KeyDown = 0x100, KeyUp = 0x101, SysKeyDown = 0x104, SysKeyUp = 0x105;
    public const int MouseMove = 0x200, LeftDown = 0x201, LeftUp = 0x202, RightDown = 0x204, MiddleDown = 0x207, Wheel = 0x20A, HorizontalWheel = 0x20E;

    public delegate bool MouseHandler(int message, int x, int y, uint mouseData);
    public delegate bool KeyboardHandler(int message, uint virtualKey, uint scanCode);

    private delegate nint HookProc(int code, nint wParam, nint lParam);

    private readonly MouseHandler? _mouse;
    private readonly KeyboardHandler? _keyboard;
    // Kept in fields so the delegates outlive the native hooks that call them.
    private readonly HookProc _mouseProc;
    private readonly HookProc _keyboardProc;
    private readonly Thread _thread;
    private uint _threadId;

    public LowLevelInputHook(MouseHandler? mouse, KeyboardHandler? keyboard)
    {
        _mouse = mouse;
        _keyboard = keyboard;
        _mouseProc = MouseProc;
        _keyboardProc = KeyboardProc;
        Exception? failure = null;
        var ready = new ManualResetEventSlim();
        _thread = new Thread(() =>
        {
            _threadId = GetCurrentThreadId();
            var module = GetModuleHandle(null);
            var mouseHook = mouse is null ? 0 : SetWindowsHookEx(14, _mouseProc, module, 0);
            if (mouse is not null && mouseHook == 0) failure = new Win32Exception(Marshal.GetLastWin32Error());
            var keyboardHook = keyboard is null ? 0 : SetWindowsHookEx(13, _keyboardProc, module, 0);
            if (keyboard is not null && keyboardHook == 0) failure = new Win32Exception(Marshal.GetLastWin32Error());
            ready.Set();
            if (failure is null)
                while (GetMessage(out _, 0, 0, 0) > 0) { }
            if (mouseHook != 0) UnhookWindowsHookEx(mouseHook);
            if (keyboardHook != 0) UnhookWindowsHookEx(keyboardHook);
        }) { IsBackground = true, Name = "Recorder input hooks" };
        _thread.Start();
        ready.Wait();
        ready.Dispose();
        if (failure is not null) throw failure;
    }

    public void Dispose()
    {
        PostThreadMessage(_threadId, 0x12, 0, 0);
        _thread.Join(1000);
    }

    // An exception must not unwind into the native hook chain, so a failing handler passes the
    // input on.
    private nint MouseProc(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code >= 0 && Marshal.PtrToStructure<MouseHookData>(lParam) is var data && _mouse!((int)wParam, data.X, data.Y, data.MouseData)) return 1;
        }
        catch (Exception)
        {
        }

        return CallNextHookEx(0, code, wParam, lParam);
    }

    private nint KeyboardProc(int code, nint wParam, nint lParam)
    {
        try
        {
            if (code >= 0 && Marshal.PtrToStructure<KeyboardHookData>(lParam) is var data && _keyboard!((int)wParam, data.VirtualKey, data.ScanCode)) return 1;
        }
        catch (Exception)
        {
        }

        return CallNextHookEx(0, code, wParam, lParam);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseHookData { public int X; public int Y; public uint MouseData; public uint Flags; public uint Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData { public uint VirtualKey; public uint ScanCode; public uint Flags; public uint Time; public nint ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct Message { public nint Window; public uint Id; public nint WParam; public nint LParam; public uint Time; public int X; public int Y; }

    [DllImport("user32.dll", SetLastError = true)] private static extern nint SetWindowsHookEx(int hook, HookProc proc, nint module, uint threadId);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] private static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] private static extern int GetMessage(out Message message, nint window, uint first, uint last);
    [DllImport("user32.dll")] private static extern bool PostThreadMessage(uint threadId, uint message, nint wParam, nint lParam);
    [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern nint GetModuleHandle(string? name);
}

internal static class RecorderNative
{
    [StructLayout(LayoutKind.Sequential)]
    public struct Point { public int X; public int Y; }

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect { public int Left; public int Top; public int Right; public int Bottom; }

    [DllImport("user32.dll")] public static extern bool GetCursorPos(out Point point);
    [DllImport("user32.dll")] public static extern nint WindowFromPoint(Point point);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint window, uint flags);
    [DllImport("user32.dll")] public static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint window);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint window, out Rect rect);
}
