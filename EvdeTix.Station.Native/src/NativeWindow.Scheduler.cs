/*
 * Drives the Station window's scheduler and its run-time prompts. InitializeScheduler loads the
 * stored schedules and marks any run left as "Running" as interrupted, then starts a timer. On
 * each tick, TickSchedulerAsync decides for every due schedule whether to wait, start, skip or
 * mark it missed, and records the outcome through ReplaceSchedule and SaveSchedules. SaveSchedules
 * persists the settings and then refreshes the keep-awake power request, the Scheduler list and
 * the Home preview. _activeScheduleId is set when a scheduled run starts and is cleared by
 * FinishScheduledRun, and the keep-awake request depends on it. A failed load sets
 * _scheduleReadFailed, which stops the timer from starting and makes every later save throw.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using EvdeTix.Desktop.Contracts;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    /// <summary>
    /// Builds the prompt for a paused run. A message dialog gets one button per choice, and any
    /// other input type gets a control, a hidden validation label and a Submit button. A Stop run
    /// button is always appended last, and the output variable's current value is used only to
    /// prefill the control.
    /// </summary>
    private void RenderRunDialog(DebugPausePayload pause, ExecutionDialogPayload dialog, Panel panel)
    {
        panel.Children.Add(PanelHeading("MessageSquare", dialog.Title, "Respond to continue the automation."));
        panel.Children.Add(Label(dialog.Prompt, 13, false));
        // Do not send the current value back on unrelated updates. Secure values could then be
        // copied into bounded run history. A submission explicitly includes the typed response.
        pause.Variables.TryGetValue(dialog.OutputVariable, out var current);
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        if (dialog.InputType == "message")
        {
            foreach (var choice in dialog.Buttons)
            {
                // "ok" is special-cased to "OK", and other choices are title-cased with the
                // invariant culture, so "cancel" becomes "Cancel".
                var text = choice == "ok" ? "OK" : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(choice);
                // Only the first button is marked primary, because Children.Count is zero only
                // before the first Add. Each lambda captures its own loop variable, so each button
                // submits its own choice.
                row.Children.Add(AsyncAction(text, () => SubmitDialogAsync(choice), row.Children.Count == 0, false));
            }
        }
        else
        {
            // A dropdown preselects the current value only if it is one of the options, and
            // otherwise the first option, which is null when there are none. Password and text
            // boxes are prefilled with the current value or empty text.
            var control = dialog.InputType == "dropdown"
                ? (Control)new ComboBox { ItemsSource = dialog.Options, SelectedItem = dialog.Options.Contains(current ?? "") ? current : dialog.Options.FirstOrDefault() }
                : dialog.InputType == "password"
                    ? new PasswordBox { Password = current ?? "", MaxLength = 65536 }
                    : new TextBox { Text = current ?? "", MaxLength = 65536 };
            AutomationProperties.SetName(control, dialog.Title); panel.Children.Add(control);
            // The reader is chosen once, so the Submit handler does not need to know the control
            // type. A combo item that is not a string reads as null and is turned into "" below.
            Func<string?> read = control switch
            {
                ComboBox combo => () => combo.SelectedItem as string,
                PasswordBox password => () => password.Password,
                TextBox text => () => text.Text,
                _ => () => ""
            };
            var validation = Label("", 12, false);
            validation.Visibility = Visibility.Collapsed;
            panel.Children.Add(validation);
            row.Children.Add(AsyncAction("Submit", async () =>
            {
                // A run-input value is capped at 64 KiB of UTF-8 text. PasswordBox/TextBox
                // MaxLength counts UTF-16 chars, not encoded bytes, so a 35k-char emoji string
                // stays just under MaxLength while encoding to >64 KiB. Such a value is refused
                // here, before it is sent, and the prompt stays open.
                var value = read() ?? "";
                // For example, 40,000 copies of "é" are 40,000 UTF-16 chars, which is under
                // MaxLength, but they encode to 80,000 UTF-8 bytes, so this check refuses the
                // value.
                if (Encoding.UTF8.GetByteCount(value) > 65536)
                {
                    validation.Text = "Use 65536 bytes or fewer."; validation.Visibility = Visibility.Visible; return;
                }
                await SubmitDialogAsync(value);
            }, true, false));
        }
        row.Children.Add(AsyncAction("Stop run", StopAsync, false, false));
        panel.Children.Add(row);
    }
    /// <summary>
    /// The ??= records the state to restore only on the first call. If the window is already
    /// minimized and the call is not scheduled, Normal is recorded, so a later restore brings the
    /// window back. A scheduled call keeps the real state, so a window that started minimized
    /// returns to minimized.
    /// </summary>
    private void MinimizeRunWindow(bool scheduled = false)
    {
        _runWindowState ??= scheduled || WindowState != WindowState.Minimized ? WindowState : WindowState.Normal;
        WindowState = WindowState.Minimized;
    }
    private void RestoreRunWindow(bool revealPrompt = false)
    {
        // The restore happens at most once per saved state and is skipped while closing. Clearing
        // the saved state first makes repeated calls no-ops.
        if (_runWindowState is not { } state || _closing || _closed) return;
        _runWindowState = null;
        // revealPrompt turns a saved Minimized state into Normal so that a dialog prompt can be
        // seen. Show and Activate run only when the window ends up visible.
        WindowState = revealPrompt && state == WindowState.Minimized ? WindowState.Normal : state;
        if (WindowState != WindowState.Minimized) { Show(); Activate(); }
    }
    private void InitializeScheduler()
    {
        // TickSchedulerAsync compares this time with each NextRun: a slot earlier than the
        // window's open time is classed as Missed and never started.
        _schedulerOpenedAt = DateTimeOffset.UtcNow;
        _scheduleStore = new StationScheduleStore(_store.Profile);
        try
        {
            // No project is stored here. On load, a run from a closed Station is explicitly marked interrupted.
            _schedules = _scheduleStore.Load();
            // Any schedule still marked "Running" at load was not finished by an earlier Station
            // session. The file is rewritten only when at least one record changed.
            var cleaned = _schedules.Schedules.Select(s => s.LastResult != "Running" ? s : s with
            {
                LastResult = "Interrupted · Station closed before the run finished."
            }).ToArray();
            if (!cleaned.SequenceEqual(_schedules.Schedules)) SaveSchedules(_schedules with { Schedules = cleaned });
        }
        catch (Exception error) when (IsScheduleFileError(error))
        {
            // After this flag is set, the timer never starts, SaveSchedules throws, and the UI
            // disables editing.
            _scheduleReadFailed = true;
            _scheduleError = "Schedules could not be opened. The file was retained. " + error.Message;
        }
        // The handler is an async lambda. TickSchedulerAsync catches its own exceptions, so none
        // escapes into the dispatcher.
        _scheduleTimer.Tick += async (_, _) => await TickSchedulerAsync();
        // A lock or disconnect often sends no resume callback back to a minimized window. Polling
        // refreshes that state after unlock while still never starting an automation.
        SystemEvents.PowerModeChanged += SchedulerPowerModeChanged;
        // SystemEvents is static, so the handler is removed on close. Otherwise the static event
        // would keep referencing this window. The wake request is also released here.
        Closed += (_, _) => { _scheduleTimer.Stop(); SystemEvents.PowerModeChanged -= SchedulerPowerModeChanged; _wakeRequest?.Dispose(); };
        UpdateWakeRequest();
        if (!_scheduleReadFailed) _scheduleTimer.Start();
    }
    /// <summary>
    /// These are the error kinds treated as schedule-file problems rather than scheduler bugs.
    /// </summary>
    private static bool IsScheduleFileError(Exception error) => error is IOException or UnauthorizedAccessException or System.Text.Json.JsonException or InvalidDataException;
    private void SaveSchedules(StationScheduleSettings settings)
    {
        if (_scheduleReadFailed) throw new InvalidOperationException("Repair or restore schedules.json before editing schedules.");
        // The store is written before the in-memory copy is replaced, so a failed Save leaves
        // _schedules unchanged. After that the wake request and both lists are refreshed.
        _scheduleStore.Save(settings); _schedules = settings; _scheduleError = null; UpdateWakeRequest(); RefreshScheduleList(); RefreshHomeSchedules();
    }
    /// <summary>
    /// A wake request is held only while keep-awake is on, the file was read, the window is not
    /// closing, and a scheduled run is active or some schedule is enabled. renew drops the existing
    /// request so that a new one is made. A rejected request is reported through _wakeError instead
    /// of throwing.
    /// </summary>
    private void UpdateWakeRequest(bool renew = false)
    {
        bool enabled = !_closing && !_scheduleReadFailed && _schedules.KeepAwake &&
            (_activeScheduleId is not null || _schedules.Schedules.Any(s => s.Enabled));
        if (!enabled || renew) { _wakeRequest?.Dispose(); _wakeRequest = null; }
        if (!enabled) { _wakeError = null; return; }
        if (_wakeRequest is null)
        {
            try { _wakeRequest = new SchedulerPowerRequest(); _wakeError = null; }
            catch (System.ComponentModel.Win32Exception error) { _wakeError = "Windows rejected Keep PC awake: " + error.Message; }
        }
    }
    private void SchedulerPowerModeChanged(object? sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode != PowerModes.Resume) return;
        // BeginInvoke moves the resume handling onto the window's dispatcher thread before any UI
        // or schedule state is touched.
        Dispatcher.BeginInvoke(() =>
        {
            if (_closing || _closed) return;
            // The display can sleep without suspending the process. Re-request while keep-awake is
            // enabled so resume also restores display/screen-saver prevention after that attempt.
            UpdateWakeRequest(renew: true); RefreshScheduleList();
        });
    }
    /// <summary>
    /// Matching is by Id. If no schedule has that Id, the list is saved unchanged.
    /// </summary>
    private void ReplaceSchedule(StationSchedule item) => SaveSchedules(_schedules with
    {
        Schedules = _schedules.Schedules.Select(s => s.Id == item.Id ? item : s).ToArray()
    });
    private void DisableSchedulesForRemovedProject(Guid projectId, bool archived)
    {
        // Nothing is saved when the removed project has no enabled schedule.
        if (!_schedules.Schedules.Any(s => s.ProjectId == projectId && s.Enabled)) return;
        try
        {
            SaveSchedules(_schedules with {Schedules = _schedules.Schedules.Select(s => s.ProjectId != projectId || !s.Enabled ? s :
                s with {Enabled = false, NextRun = null, LastResult = archived ? "Project archived" : "Project deleted"}).ToArray()});
        }
        catch (Exception error) when (IsScheduleFileError(error) || error is InvalidOperationException)
        {
            // The project has already been removed at this point, so a save failure, including the
            // InvalidOperationException thrown after a failed load, only produces a warning.
            MessageBox.Show(this, "Project removed. Station could not update its schedules: " + error.Message,
                "Station Scheduler", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
    private async Task TickSchedulerAsync()
    {
        // _scheduleTick stops a new tick from starting while an earlier one is still awaiting a
        // file read.
        if (_scheduleTick || _closing || _closed) return; _scheduleTick = true;
        try
        {
            var now = DateTimeOffset.UtcNow;
            // The loop works on a snapshot ordered by NextRun, so the earliest due schedule is
            // considered first. A Start ends the whole tick.
            foreach (var item in _schedules.Schedules.Where(s => s.Enabled && s.NextRun is not null).OrderBy(s => s.NextRun).ToArray())
            {
                // The window counts as busy while a run, recording, preparation, indication or
                // project removal is in progress, while a modal loop is open, or while the runtime
                // is not ready.
                bool busy = _busy || _recording || _recordingTransition || _preparingRun || _indicating || _projectRemovalPending
                            || ComponentDispatcher.IsThreadModal || !IsEnabled || !_runtime.IsReady;
                // Because of short-circuiting, SchedulerDesktop.IsInteractive is queried only when
                // the window is not busy.
                var decision = item.NextRun < _schedulerOpenedAt
                    ? ScheduleDecision.Missed
                    : item.Decide(now, busy, busy || SchedulerDesktop.IsInteractive());
                if (decision == ScheduleDecision.Wait) continue;
                if (decision == ScheduleDecision.Start)
                {
                    // Revalidate the durable project snapshot as its own JSON document.
                    JsonObject document;
                    try
                    {
                        // The project file name is the Id in "N" format (32 hex digits without
                        // hyphens) followed by ".station.json", inside the library directory.
                        var path = Path.Combine(_store.LibraryDirectory, item.ProjectId.ToString("N") + ".station.json");
                        document = WorkspaceStore.Parse(await File.ReadAllTextAsync(path));
                        if (!Guid.TryParse(document["projectId"]?.ToString(), out var recorded) || recorded != item.ProjectId)
                            throw new InvalidDataException("Saved project identity does not match.");
                        if (document["activities"] is not JsonArray || !document["activities"]!.AsArray().Any())
                            throw new InvalidDataException("Saved project has no activities.");
                        // A timer may have no one available to enter a secret. Refuse before setting
                        // Running; Start a run can prompt manually when inputs are needed.
                        if (MissingSecureRunInputs(document).Length > 0)
                            throw new InvalidDataException("Secure run inputs must be provided manually. Use Windows Credential Manager inside the workflow for scheduled runs.");
                    }
                    catch (Exception error) when (IsScheduleFileError(error) || error is InvalidOperationException)
                    {
                        // The failure is recorded only if this exact schedule record is still
                        // present, so a schedule edited during the await is not overwritten. The
                        // tick then ends, and other due items wait for the next tick.
                        if (!_closing && _schedules.Schedules.Contains(item)) ReplaceSchedule(item.Consume(DateTimeOffset.UtcNow, TimeZoneInfo.Local, "Could not start · " + error.Message));
                        return;
                    }
                    // The file read yielded control, so the state is checked again. If anything
                    // became busy, the tick returns without consuming the slot, and the next tick
                    // decides again.
                    if (_closing || !_schedules.Schedules.Contains(item) || _busy || _recording || _recordingTransition ||
                        _projectRemovalPending || _indicating || _preparingRun || ComponentDispatcher.IsThreadModal ||
                        !IsEnabled || !_runtime.IsReady) return;
                    if (!SchedulerDesktop.IsInteractive()) { ReplaceSchedule(item.Consume(DateTimeOffset.UtcNow, TimeZoneInfo.Local, "Skipped · Windows desktop became unavailable.")); return; }
                    // The active Id is set before "Running" is saved, so the UpdateWakeRequest
                    // call inside SaveSchedules keeps the wake request. If the save fails, the Id
                    // is cleared and the error goes to the outer catch.
                    _activeScheduleId = item.Id;
                    try { ReplaceSchedule(item.Consume(DateTimeOffset.UtcNow, TimeZoneInfo.Local, "Running")); }
                    catch { _activeScheduleId = null; UpdateWakeRequest(); throw; }
                    // The already validated document is passed on, so the run uses the snapshot
                    // that was checked above. A start failure is recorded through
                    // FinishScheduledRun, which also clears the active Id.
                    try { await RunAsync(true, document); return; }
                    catch (Exception error) { FinishScheduledRun("Could not start · " + error.Message); return; }
                }
                // Missed and skipped slots are consumed with the tick's start time, and the loop
                // continues to the next due schedule.
                ReplaceSchedule(item.Consume(now, TimeZoneInfo.Local, decision == ScheduleDecision.Missed
                    ? "Missed · Station was closed, asleep or busy at the scheduled time." : "Skipped · Windows desktop was locked, disconnected or unavailable."));
            }
        }
        catch (Exception error)
        {
            var message = "Scheduler could not advance safely: " + error.Message;
            // The message is logged only when it changes, so a fault that repeats on every tick is
            // not logged again each time.
            if (_scheduleError != message) Log(message);
            _scheduleError = message; RefreshScheduleList();
        }
        finally { _scheduleTick = false; }
    }
    private void FinishScheduledRun(string result)
    {
        // This is a no-op unless a scheduled run is active, so runs started by hand leave
        // schedules untouched.
        if (_activeScheduleId is not { } id) return;
        _activeScheduleId = null;
        try
        {
            // Do not overwrite a schedule selected while the automation was running.
            var current = _schedules.Schedules.FirstOrDefault(s => s.Id == id);
            // The record is looked up again by Id, so edits made during the run are kept and only
            // LastResult changes. If the schedule was deleted meanwhile, nothing is written.
            if (current is not null) ReplaceSchedule(current with { LastResult = result });
        }
        catch (Exception error) when (IsScheduleFileError(error))
        {
            _scheduleError = "Could not save schedule result: " + error.Message;
            Log(_scheduleError);
        }
        finally { UpdateWakeRequest(); RefreshScheduleList(); }
    }
    /// <summary>
    /// Rebuilds the Scheduler view from scratch. Pause and Stop appear only while a run is busy,
    /// and the execution panel appears only while the run is paused.
    /// </summary>
    private void RenderScheduler()
    {
        var panel = new StackPanel { MaxWidth = 900, Margin = new Thickness(24) };
        var back = Action("Back to Home", () => SetMode("home"), false, true);
        back.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(back);
        panel.Children.Add(Label("Scheduler", 24, false));
        panel.Children.Add(Label("Runs saved projects while Station is open (minimized is fine) and Windows is signed in and unlocked. If Station is busy, a due run waits up to 5 minutes. Older runs are skipped.", 13, true));
        // The same Execution & logs shortcut the editor and Bridge show in their run status row.
        var logs = Action("Execution & logs", OpenLogWindow, false, false);
        logs.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(logs);
        if (_busy)
        {
            panel.Children.Add(Row(AsyncAction("Pause", PauseAsync, false, false), AsyncAction("Stop", StopAsync, false, false)));
            if (_pause is not null) panel.Children.Add(BuildExecutionPanel());
        }
        var settings = new StackPanel();
        var awake = new CheckBox { Content = "Keep PC awake", IsChecked = _schedules.KeepAwake, IsEnabled = !_scheduleReadFailed };
        awake.Click += (_, _) =>
        {
            // _schedulerNotice is assigned further down, before any click can happen. If the save
            // fails, the checkbox is set back to the stored value.
            var previous = _schedules; var next = previous with { KeepAwake = awake.IsChecked == true }; bool saved = false;
            try { SaveSchedules(next); saved = true; } catch (Exception error) { _schedulerNotice!.Text = error.Message; }
            // A settings failure is local UI feedback, not an automation failure or a reason to
            // hide the persisted schedule list below.
            if (!saved) awake.IsChecked = previous.KeepAwake;
            RefreshScheduleList();
        };
        settings.Children.Add(awake);
        settings.Children.Add(Label("While a schedule is enabled or running, ask Windows to prevent idle sleep, display timeout and the idle screen saver. Use AC power on laptops. This does not override manual lock, lid close, or system policy.", 12, true));
        _schedulerNotice = Label("", 12, true); settings.Children.Add(_schedulerNotice);
        panel.Children.Add(Card(settings));
        var add = Action("New schedule", () => EditSchedule(null), true, true);
        // The &= keeps any disabled state set by Action. New schedules are also blocked when the
        // file is unreadable or 200 schedules already exist.
        add.IsEnabled &= !_scheduleReadFailed && _schedules.Schedules.Length < 200;
        add.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(add);
        // The list container is stored before RefreshScheduleList fills it.
        panel.Children.Add(_scheduleList = new StackPanel { Margin = new Thickness(0, 12, 0, 0) });
        _body.Content = new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        RefreshScheduleList();
    }
    // Read-only preview on Home. Never starts an automation — it opens the Scheduler view.
    private void RefreshHomeSchedules()
    {
        // The preview runs only in home mode and only when its container exists. Its content is
        // cleared on every call.
        if (_mode != "home" || _homeSchedules is null) return;
        _homeSchedules.Children.Clear();
        // Keep the disabled state visible and actionable even while the normal list is hidden.
        if (_schedules.Schedules.Length == 0 && !_scheduleReadFailed) return;
        var items = _schedules.Schedules.Where(s => s.Enabled && s.NextRun is not null)
            .OrderBy(s => s.NextRun).ToArray();
        var projects = ScheduledProjects().ToDictionary(p => p.Id);
        var panel = new StackPanel();
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        var open = Action("Open Scheduler", () => SetMode("scheduler"), false, true);
        open.Height = 28; open.FontSize = 12; open.Padding = new Thickness(8, 3, 8, 3);
        DockPanel.SetDock(open, Dock.Right);
        header.Children.Add(open);
        header.Children.Add(PanelHeading("Timer", "Scheduled", "Upcoming scheduled projects. Open Scheduler to edit the times, recurrence or Keep PC awake."));
        panel.Children.Add(header);
        if (_scheduleReadFailed) panel.Children.Add(Label("Station could not read the local schedule file. Open Scheduler for details.", 12, true));
        else if (items.Length == 0) panel.Children.Add(Label("No upcoming runs. Saved schedules are disabled or completed.", 12, true));
        // This is a preview, not a second editor: keep Home compact and clipped if a project name
        // is large, while the full Scheduler view remains the place to review and manage all rows.
        foreach (var item in items.Take(3))
        {
            var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // A schedule whose project is not among ScheduledProjects shows a fallback name
            // instead of failing.
            var name = projects.TryGetValue(item.ProjectId, out var project) ? project.Name : "Saved project unavailable";
            row.Children.Add(new TextBlock { Text = name, ToolTip = name, TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 12, 0), FontSize = 13 });
            // System format gives users an unambiguous local clock without inventing text layout.
            var next = Label(item.NextRun!.Value.ToLocalTime().ToString("g"), 12, true); next.Margin = new Thickness(0);
            Grid.SetColumn(next, 1); row.Children.Add(next);
            panel.Children.Add(row);
        }
        // For example, five upcoming items show three rows followed by "+2 more in Scheduler".
        if (items.Length > 3)
            panel.Children.Add(Label($"+{items.Length - 3} more in Scheduler", 12, true));
        var wrapper = Card(panel, new Thickness(0, 14, 0, 0)); wrapper.Padding = new Thickness(12, 9, 12, 9);
        _homeSchedules.Children.Add(wrapper);
    }
}
