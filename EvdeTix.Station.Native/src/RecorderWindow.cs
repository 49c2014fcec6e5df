using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Station.Native;

/// <summary>
/// Records desktop steps through a worker of its own. The steps go after InsertAfterActivity, in
/// that activity's list; without one they go into a new project saved to the library. This window
/// is the recording toolbar, so clicks on it are not recorded.
/// </summary>
public sealed class RecorderWindow : Window
{
    readonly string _runtimePath;
    readonly DesktopPipeServer _worker = new();
    readonly TextBlock _status = new() { Text = "Starting the recorder…", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
    readonly Button _button = new() { Content = "Start recording", IsEnabled = false, Padding = new Thickness(12, 6, 12, 6), HorizontalAlignment = HorizontalAlignment.Left };
    RecordingInsertion? _cursor;
    JsonObject? _project;
    bool _recording;
    int _steps;

    public RecorderWindow(string runtimePath)
    {
        _runtimePath = runtimePath;
        Title = "Record steps";
        Width = 340;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        Topmost = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        if (TryFindResource(typeof(Window)) is Style style) Style = style;
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(_status);
        panel.Children.Add(_button);
        Content = panel;
        // The one button toggles between start and stop. Guard turns a failure into status text
        // instead of an exception.
        _button.Click += async (_, _) => await Guard(() => _recording ? StopAsync() : StartAsync());
        // Worker events may arrive off the UI thread, so they are handed to the dispatcher before
        // touching controls.
        _worker.MessageReceived += (_, message) => Dispatcher.BeginInvoke(() => Receive(message));
        _worker.Disconnected += (_, reason) => Dispatcher.BeginInvoke(() => Fail("The recorder stopped: " + reason));
        Loaded += async (_, _) => await Guard(async () =>
        {
            await _worker.StartAsync(_runtimePath);
            // Recording can only start once the worker has started.
            _button.IsEnabled = true;
            _status.Text = "Ready. Start, work in the application, then stop.";
        });
        // The worker lives only as long as this window.
        Closed += async (_, _) => await _worker.DisposeAsync();
    }

    public JsonObject? InsertAfterActivity { get; set; }

    async Task StartAsync()
    {
        // An activity can only take steps after it when it sits in an array. Otherwise the steps
        // go into a new project.
        if (InsertAfterActivity?.Parent is JsonArray steps) _cursor = new RecordingInsertion(steps, InsertAfterActivity);
        else
        {
            _project = WorkspaceStore.Empty(WorkspaceStore.NewProjectName(DateTime.Now));
            _cursor = new RecordingInsertion((JsonArray)_project["activities"]!, null);
        }
        // The worker gets this window's handle so clicks on the toolbar are left out of the
        // recording.
        await _worker.SendAsync("start_recording", new { toolbarHandle = new WindowInteropHelper(this).Handle.ToInt64() });
        // This is set only after the worker accepted the start, so input events before that are
        // dropped.
        _recording = true;
        _button.Content = "Stop recording";
        _status.Text = "Recording…";
    }

    async Task StopAsync()
    {
        // The button stays disabled until the worker reports the stop. FinishAsync then closes the
        // window or enables the button again.
        _button.IsEnabled = false;
        await _worker.SendAsync("stop_recording", new EmptyPayload());
    }

    void Receive(DesktopMessageEnvelope message)
    {
        if (message.Type != "helper_recording_event" || JsonNode.Parse(message.Payload.GetRawText()) is not JsonObject recording) return;
        switch (recording["event_type"]?.ToString())
        {
            case "recording_stop_requested":
                // A stop requested from the worker side takes the same path as the Stop button.
                _ = Guard(StopAsync);
                return;
            case "recording_stopped" or "recording_error":
                _ = Guard(() => FinishAsync(recording["data"]?["error"]?.ToString()));
                return;
            // Input events are ignored unless a recording is running.
            case "click" or "type" or "hotkey" or "scroll" when _recording:
                _cursor!.Insert(NativeWindow.RecordedStep(recording["event_type"]!.ToString(), recording));
                // The count also decides whether FinishAsync saves a new project.
                _status.Text = $"Recording… {++_steps} steps";
                return;
        }
    }

    /// <summary>
    /// A new project is saved only when it received steps. Without a warning the window closes.
    /// </summary>
    async Task FinishAsync(string? warning)
    {
        _recording = false;
        // A new project with no steps is dropped and never written to the library.
        if (_project is not null && _steps > 0) await new WorkspaceStore(WorkspaceStore.DefaultProfile).SaveAutomationAsync(_project);
        if (warning is null) { Close(); return; }
        _status.Text = warning;
        _button.Content = "Start recording";
        _button.IsEnabled = true;
    }

    async Task Guard(Func<Task> action)
    {
        try { await action(); }
        catch (Exception error) { Fail(error.Message); }
    }

    void Fail(string message)
    {
        _recording = false;
        _status.Text = message;
        _button.Content = "Start recording";
        // The button is enabled again only if the worker can still take commands.
        _button.IsEnabled = _worker.IsReady;
    }
}
