/*
 * Builds the scheduler view and the dialog that creates or edits station schedules.
 * RefreshScheduleList redraws the notice and one card per schedule from _schedules, matching each
 * ProjectId against the projects that ScheduledProjects finds on disk. Row actions and the dialog
 * never change a schedule in place: they build a new record with `with` or the constructor and
 * pass it to ReplaceSchedule or SaveSchedules. EditSchedule reads the same project list, so a
 * schedule can only point at a saved automation file that has at least one activity.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MediaBrush = System.Windows.Media.Brush;
using EvdeTix.Desktop.Contracts;
using Path = System.IO.Path;


namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow {
    /// <summary>
    /// Returns early unless the scheduler mode is shown and both target controls exist, so callers
    /// can invoke it after any schedule change whatever the visible mode.
    /// </summary>
    private void RefreshScheduleList() {
        if (_mode != "scheduler" || _scheduleList == null || _schedulerNotice == null) return;
        // The notice shows the first that applies: a schedule error, a wake error, an active wake
        // request, or whether keep awake is waiting or off.
        _schedulerNotice.Text = _scheduleError ??
            _wakeError ??
            (_wakeRequest != null ? "Keep awake is active." :
                (_schedules.KeepAwake ? "Keep awake is waiting for an enabled schedule." : "Keep awake is off."));
        _scheduleList.Children.Clear();
        if (_schedules.Schedules.Length == 0) _scheduleList.Children.Add(Label("No schedules yet.", 13, true));

        // Keyed by Id so each row can look up its project; a schedule whose file is gone or has no
        // activities shows "Saved project unavailable".
        var projects = ScheduledProjects().ToDictionary(p => p.Id);
        // Schedules without a NextRun, such as disabled ones, sort after all others because they
        // compare as DateTimeOffset.MaxValue.
        foreach (var item in _schedules.Schedules.OrderBy(s => s.NextRun ?? DateTimeOffset.MaxValue)) {
            var row = new StackPanel();
            var known = projects.TryGetValue(item.ProjectId, out var project);
            row.Children.Add(Label(known ? project.Name : "Saved project unavailable", 16, false));
            string cadence = item.Frequency switch {
                ScheduleFrequency.Daily => $"Daily at {item.LocalTime:HH:mm}",
                ScheduleFrequency.Interval => $"Every {item.IntervalMinutes} min",
                _ => "Once"
            };
            row.Children.Add(Label(cadence + (item.Enabled ? $" · Next: {item.NextRun?.ToLocalTime():g}" : " · Disabled"), 13, true));
            if (!string.IsNullOrWhiteSpace(item.LastResult)) row.Children.Add(Label("Last: " + item.LastResult, 12, true));
            var actions = new WrapPanel();
            actions.Children.Add(Action("Edit", () => EditSchedule(item)));
            // Disabling also clears NextRun, so a disabled schedule carries no pending time.
            if (item.Enabled) actions.Children.Add(Action("Disable", () => ReplaceSchedule(item with { Enabled = false, NextRun = null })));
            else {
                var enable = Action("Enable", () => {
                    // A one-time schedule goes through the dialog instead, since its stored time
                    // may already have passed and it needs a new date.
                    if (item.Frequency == ScheduleFrequency.Once) { EditSchedule(item); return; }
                    var now = DateTimeOffset.UtcNow;
                    // Daily schedules get the next local occurrence of LocalTime; interval
                    // schedules start one interval from now, e.g. 15 minutes at 10:00 UTC gives
                    // 10:15 UTC.
                    DateTimeOffset? next = item.Frequency == ScheduleFrequency.Daily
                        ? StationSchedule.NextDaily(now, item.LocalTime, TimeZoneInfo.Local)
                        : now.AddMinutes(item.IntervalMinutes);
                    ReplaceSchedule(item with { Enabled = true, NextRun = next });
                });
                // Enabling is blocked when the project cannot be resolved.
                enable.IsEnabled = known;
                actions.Children.Add(enable);
            }
            actions.Children.Add(Action("Remove", () => SaveSchedules(_schedules with {
                Schedules = _schedules.Schedules.Where(s => s.Id != item.Id).ToArray()
            })));
            // Every action on a row is disabled while the schedule file failed to load, while this
            // schedule is the one running, or while the window is busy.
            actions.IsEnabled = !_scheduleReadFailed && item.Id != _activeScheduleId && !_busy;
            row.Children.Add(actions);
            _scheduleList.Children.Add(Card(row));
        }
    }

    /// <summary>
    /// Lazily yields one entry per automation file named as a 32-digit "N" format GUID plus
    /// ".station.json", e.g. "0f8fad5bd9cb469fa16570867728950e.station.json"; that GUID becomes the
    /// project Id.
    /// </summary>
    private IEnumerable<ScheduledProject> ScheduledProjects() {
        foreach (var path in _store.AutomationFiles()) {
            var fileName = Path.GetFileName(path);
            if (!fileName.EndsWith(".station.json", StringComparison.OrdinalIgnoreCase) ||
                !Guid.TryParseExact(fileName[..^".station.json".Length], "N", out var id)) continue;
            System.Text.Json.Nodes.JsonObject workflow;
            try {
                workflow = WorkspaceStore.Parse(File.ReadAllText(path));
            } catch (Exception ex) when (IsScheduleFileError(ex) || ex is InvalidOperationException) {
                continue;
            }
            // Only workflows with a non-empty activities array count as schedulable; a missing
            // name shows as "Automation".
            if (workflow["activities"] is JsonArray activities && activities.Count > 0)
                yield return new ScheduledProject(id, workflow["name"]?.ToString() ?? "Automation");
        }
    }

    /// <summary>
    /// A null item opens the dialog for a new schedule; otherwise the fields start from the item
    /// and saving replaces the record with the same Id.
    /// </summary>
    private void EditSchedule(StationSchedule item) {
        var projects = ScheduledProjects()
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // Throwing here keeps the dialog from opening with an empty project list.
        if (projects.Length == 0) throw new InvalidOperationException("Save a project with activities before creating a schedule.");
        var nextRun = item?.NextRun?.ToLocalTime();
        // New schedules default to two minutes from now, so a one-time schedule saved unchanged
        // still lies in the future.
        var defaultRun = DateTime.Now.AddMinutes(2);
        var content = new StackPanel { Margin = new Thickness(22) };
        var dialog = new Window {
            Owner = this,
            Title = item == null ? "New schedule" : "Edit schedule",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            MaxHeight = SystemParameters.WorkArea.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        dialog.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var project = new ComboBox { ItemsSource = projects, SelectedItem = projects.FirstOrDefault(p => p.Id == item?.ProjectId) ?? projects[0] };
        var frequencies = new[] { "Once", "Daily", "Every N minutes" };
        // The selected index is cast straight to and from ScheduleFrequency, so the label order
        // here has to follow the enum's numeric values.
        var frequency = new ComboBox { ItemsSource = frequencies, SelectedIndex = (int)(item?.Frequency ?? ScheduleFrequency.Once) };
        var date = new DatePicker { SelectedDate = nextRun?.Date ?? defaultRun.Date };
        // Daily schedules show their stored LocalTime; other kinds show the time of the next run
        // or of the two-minute default.
        var time = new TextBox { Text = item?.Frequency == ScheduleFrequency.Daily ? item.LocalTime.ToString("HH:mm", CultureInfo.InvariantCulture) : (nextRun?.DateTime ?? defaultRun).ToString("HH:mm", CultureInfo.InvariantCulture) };
        // A missing or non-positive interval is shown as 15 minutes.
        var minutes = new TextBox { Text = (item?.IntervalMinutes > 0 ? item.IntervalMinutes : 15).ToString(CultureInfo.InvariantCulture) };
        var enabled = new CheckBox { Content = "Enabled", IsChecked = item?.Enabled ?? true, Margin = new Thickness(0, 8, 0, 8) };
        var error = Label("", 12, false);

        // Adds a captioned field to the dialog and returns its wrapper so the whole field can be
        // shown or hidden.
        UIElement Labeled(string label, UIElement control) {
            var field = new StackPanel();
            field.Children.Add(Label(label, 12, true));
            field.Children.Add(control);
            content.Children.Add(field);
            return field;
        }

        Labeled("Saved project", project);
        Labeled("Repeat", frequency);
        var dateField = Labeled("Local date", date);
        var timeField = Labeled("Local time (HH:mm)", time);
        var intervalField = Labeled("Interval in minutes", minutes);

        // Once shows date and time, Daily shows only time, Interval shows only the minute count.
        void UpdateFields() {
            var selected = (ScheduleFrequency)frequency.SelectedIndex;
            dateField.Visibility = selected == ScheduleFrequency.Once ? Visibility.Visible : Visibility.Collapsed;
            timeField.Visibility = selected == ScheduleFrequency.Interval ? Visibility.Collapsed : Visibility.Visible;
            intervalField.Visibility = selected == ScheduleFrequency.Interval ? Visibility.Visible : Visibility.Collapsed;
        }

        UpdateFields();
        frequency.SelectionChanged += (_, _) => UpdateFields();
        content.Children.Add(enabled);
        content.Children.Add(error);
        content.Children.Add(Row(Action("Save schedule", () => {
            // Date, time and interval are validated even when hidden, against the values they were
            // pre-filled with.
            if (date.SelectedDate is not DateTime selectedDate || !TimeOnly.TryParseExact(time.Text.Trim(), "HH:mm",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var parsed)) { error.Text = ScheduleText(SettingsService.Language).InvalidTime; return; }
            if (!int.TryParse(minutes.Text, out var interval) || interval < 1) { error.Text = ScheduleText(SettingsService.Language).InvalidTime; return; }
            // The picked date and time carry no time zone, so the offset becomes the machine's
            // local offset.
            var localStart = new DateTimeOffset(selectedDate.Date + parsed.ToTimeSpan());
            var frequencyValue = (ScheduleFrequency)frequency.SelectedIndex;
            var now = DateTimeOffset.UtcNow;
            DateTimeOffset? next = frequencyValue switch {
                ScheduleFrequency.Daily => StationSchedule.NextDaily(now, parsed, TimeZoneInfo.Local),
                ScheduleFrequency.Interval => now.AddMinutes(interval),
                _ => localStart
            };
            var enable = enabled.IsChecked == true;
            // Only an enabled one-time schedule must lie in the future; choosing 09:30 today at
            // 10:00 gives the TimePassed message, while a disabled one may keep a past time.
            if (enable && frequencyValue == ScheduleFrequency.Once && next <= now) {
                error.Text = ScheduleText(SettingsService.Language).TimePassed;
                return;
            }
            var selectedProject = (ScheduledProject)project.SelectedItem;
            // NextRun is stored only when enabled; a new schedule gets a fresh Id.
            var updated = item == null
                ? new StationSchedule(Guid.NewGuid(), selectedProject.Id, selectedProject.Name, next, parsed, frequencyValue, interval, enable, enable ? next : null)
                : item with { ProjectId = selectedProject.Id, ProjectName = selectedProject.Name, Frequency = frequencyValue, LocalTime = parsed, IntervalMinutes = interval, Enabled = enable, NextRun = enable ? next : null };
            // Dropping any entry with the same Id before appending makes an edit a replacement and
            // a new schedule an addition.
            SaveSchedules(_schedules with { Schedules = _schedules.Schedules.Where(s => s.Id != updated.Id).Append(updated).ToArray() });
            dialog.Close();
        }, true), Action("Cancel", dialog.Close, false)));
        dialog.ShowDialog();
    }
}
