/*
 * Holds the helper objects behind the window's dialogs and run view: typed-input validation, a
 * due-schedule filter, run-view button handlers, the schedule editor and the target selector
 * editor. The schedule editor reads its controls in Save, works out the next run time and writes
 * through window.SaveSchedules or ReplaceSchedule, closing only on success. The selector editor
 * keeps a JSON draft plus a list of editor callbacks that RenderFields rebuilds; BuildDraft
 * applies those callbacks to a deep copy, and SaveAsync copies selector fields back into the
 * activity properties. The objects share window state such as _schedules, _activeScheduleId and
 * _selectorHighlight.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    private sealed partial class InputSubmission
    {
        /// <summary>
        /// A null read counts as no choice. For number inputs the text must parse with the
        /// invariant culture and be finite, so "1e3" passes while "1,5", "NaN" and "Infinity" fail.
        /// Any other input type accepts any non-null text, including an empty string.
        /// </summary>
        internal async Task SubmitAsync()
        {
            string text = read();
            if (text == null || state.dialog.InputType == "number" && (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)))
            {
                validation.Text = state.dialog.InputType == "number" ? "Enter a finite number using a decimal point." : "Choose a value.";
                validation.Visibility = Visibility.Visible;
                return;
            }
            // Only text that passed the checks above reaches the dialog state; a failed check
            // returns early with the message shown.
            await state.SubmitAsync(text);
        }
    }

    /// <summary>
    /// Predicate object that carries a fixed now and the window, so every schedule in one pass is
    /// compared against the same instant.
    /// </summary>
    private sealed class DueScheduleQuery
    {
        public NativeWindow window;
        public DateTimeOffset now;
        internal bool IsDue(StationSchedule schedule)
        {
            if (schedule.Enabled)
            {
                DateTimeOffset? nextRun = schedule.NextRun;
                // A schedule is due only when enabled, with a NextRun at or before now, and not
                // the one whose Id matches _activeScheduleId; disabled schedules and those without
                // NextRun are never due.
                if (nextRun.HasValue && nextRun.GetValueOrDefault() <= this.now)
                {
                    var activeScheduleId = this.window._activeScheduleId;
                    if (!activeScheduleId.HasValue)
                        return true;
                    return schedule.Id != activeScheduleId.GetValueOrDefault();
                }
            }
            return false;
        }
    }

    private sealed class RunViewHandlers
    {
        public NativeWindow window;
        public CheckBox awake;
        internal void GoHome()
        {
            window.SetMode("home");
        }

        /// <summary>
        /// Pause and stop send an empty object payload; the returned task lets the caller await the
        /// send and see its failure.
        /// </summary>
        internal Task PauseAsync()
        {
            return window._runtime.SendAsync("run.control.pause", new { });
        }

        internal Task StopAsync()
        {
            return window._runtime.SendAsync("run.control.stop", new { });
        }

        internal void OnKeepAwakeChanged(object sender, RoutedEventArgs args)
        {
            try
            {
                // Saves a copy of the schedule settings with only KeepAwake changed; an
                // indeterminate checkbox counts as false.
                window.SaveSchedules(window._schedules with { KeepAwake = awake.IsChecked.GetValueOrDefault() });
            }
            catch (Exception exception) when (NativeWindow.IsScheduleFileError(exception))
            {
                // On a schedule file error the checkbox goes back to the stored value and the
                // message is kept for the schedule list to show.
                awake.IsChecked = window._schedules.KeepAwake;
                window._scheduleError = "Could not save Keep PC awake: " + exception.Message;
                window.RefreshScheduleList();
            }
        }

        internal void AddSchedule()
        {
            // Passing null asks EditSchedule for a new schedule instead of editing one.
            window.EditSchedule(null);
        }
    }

    private sealed class ScheduleDialog
    {
        public StationSchedule item;
        public StackPanel content;
        public StackPanel dateField;
        public ComboBox frequency;
        public StackPanel timeField;
        public StackPanel intervalField;
        public ComboBox project;
        public TextBox minutes;
        public TextBox time;
        public DatePicker date;
        public CheckBox enabled;
        public NativeWindow window;
        public Window dialog;
        public TextBlock errorText;
        /// <summary>
        /// Returns false when creating a schedule (item is null) or when the item has no ProjectId.
        /// </summary>
        internal bool IsSelectedProject(NativeWindow.ScheduledProject candidate)
        {
            Guid? projectId = this.item?.ProjectId;
            if (!projectId.HasValue)
                return false;
            return candidate.Id == projectId.GetValueOrDefault();
        }

        /// <summary>
        /// Labels the control and gives it the same automation name, then returns the wrapper panel
        /// so callers can keep it and toggle its visibility.
        /// </summary>
        internal StackPanel AddField(string caption, Control control)
        {
            StackPanel field = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            field.Children.Add(NativeWindow.Label(caption, 13, false));
            AutomationProperties.SetName(control, caption);
            field.Children.Add(control);
            this.content.Children.Add(field);
            return field;
        }

        internal void UpdateFieldVisibility()
        {
            // Save casts SelectedIndex to ScheduleFrequency, so the combo order must match the
            // enum: index 0 shows the date, index 2 shows the interval and hides the time.
            this.dateField.Visibility = this.frequency.SelectedIndex == 0 ? Visibility.Visible : Visibility.Collapsed;
            this.timeField.Visibility = this.frequency.SelectedIndex == 2 ? Visibility.Collapsed : Visibility.Visible;
            this.intervalField.Visibility = this.frequency.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void OnFrequencyChanged(object sender, SelectionChangedEventArgs args) => UpdateFieldVisibility();

        internal void Save()
        {
            try
            {
                // Each validation failure below throws ArgumentException, whose message the catch
                // block puts in errorText while the dialog stays open.
                var selected = this.project.SelectedItem as NativeWindow.ScheduledProject ?? throw new ArgumentException("Choose a saved project.");
                ScheduleFrequency frequency = (ScheduleFrequency)this.frequency.SelectedIndex;
                var now = DateTimeOffset.UtcNow;
                // Interval schedules skip time parsing and keep this 09:00 default. The interval
                // stays 0 for every non-interval schedule.
                var localTime = new TimeOnly(9, 0);
                var intervalMinutes = 0;
                if (frequency == ScheduleFrequency.Interval)
                {
                    if (!int.TryParse(this.minutes.Text, out intervalMinutes) || intervalMinutes < 1 || intervalMinutes > 525600)
                        throw new ArgumentException("Enter an interval from 1 to 525600 minutes.");
                }
                else if (!TimeOnly.TryParseExact(this.time.Text.Trim(), "HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out localTime))
                    throw new ArgumentException("Enter a time such as 09:30.");
                DateTimeOffset nextRun;
                // Frequencies other than Daily and Interval, including index -1 from an empty
                // selection, take the default branch and need a chosen date. With an interval of
                // 90 at 10:00 UTC, the next run is 11:30 UTC.
                switch (frequency)
                {
                    case ScheduleFrequency.Daily:
                        nextRun = StationSchedule.NextDaily(now, localTime, TimeZoneInfo.Local);
                        break;
                    case ScheduleFrequency.Interval:
                        nextRun = now.AddMinutes(intervalMinutes);
                        break;
                    default:
                        DateTime? selectedDate = this.date.SelectedDate;
                        if (selectedDate.HasValue)
                        {
                            nextRun = StationSchedule.ResolveLocal(selectedDate.GetValueOrDefault().Date.Add(localTime.ToTimeSpan()), TimeZoneInfo.Local);
                            break;
                        }
                        throw new ArgumentException("Choose a local date.");
                }
                // Only enabled schedules must lie in the future; a disabled one is kept with a
                // null NextRun. Interval schedules always pass, being at least one minute ahead.
                if (this.enabled.IsChecked.GetValueOrDefault() && nextRun <= now)
                    throw new ArgumentException("Choose a time in the future.");
                // Editing keeps the existing Id and LastResult, while a new schedule gets a fresh
                // Id and no result.
                var id = this.item != null ? this.item.Id : Guid.NewGuid();
                var enabled = this.enabled.IsChecked.GetValueOrDefault();
                DateTimeOffset? storedNextRun = enabled ? nextRun : null;
                var schedule = new StationSchedule(id, selected.Id, frequency, intervalMinutes, localTime, enabled, storedNextRun, this.item?.LastResult);
                if (this.item == null)
                {
                    // New schedules are appended to a new list in a copy of the settings; edits go
                    // through ReplaceSchedule instead.
                    this.window.SaveSchedules(this.window._schedules with { Schedules = [.. this.window._schedules.Schedules, schedule] });
                }
                else
                    this.window.ReplaceSchedule(schedule);
                // DialogResult is set only after a successful write, so any thrown error leaves
                // the dialog open.
                this.dialog.DialogResult = true;
            }
            catch (Exception exception) when (exception is ArgumentException || NativeWindow.IsScheduleFileError(exception))
            {
                this.errorText.Text = exception.Message;
            }
        }

        internal void Cancel()
        {
            this.dialog.DialogResult = false;
        }
    }

    private sealed partial class SelectorDialog
    {
        /// <summary>
        /// pending blocks closing and further commands; draft is the working copy and editors write
        /// control values onto a copy of it.
        /// </summary>
        public bool pending;
        public JsonObject draft;
        public List<Action<JsonObject>> editors;
        public NativeWindow window;
        public TextBlock feedback;
        public WrapPanel controls;
        public DockPanel content;
        public Window dialog;
        public string kind;
        public JsonObject activity;
        public bool targetReselected;
        public JsonObject properties;
        public StackPanel fields;
        /// <summary>
        /// While a command is pending, closing the window is cancelled.
        /// </summary>
        internal void OnClosing(object _, CancelEventArgs e) => e.Cancel = this.pending;

        internal JsonObject BuildDraft()
        {
            // Editors run on a deep copy in registration order, so draft is untouched and a later
            // editor writing the same key wins.
            JsonObject result = (JsonObject)this.draft.DeepClone();
            foreach (Action<JsonObject> editor in this.editors)
                editor(result);
            return result;
        }

        internal void LoadDraft(JsonObject source)
        {
            // Draft is refilled in place, so the object stays the same instance, and values are
            // deep-copied; RenderFields then rebuilds controls and editors to match.
            this.draft.Clear();
            foreach (KeyValuePair<string, JsonNode> pair in source)
                this.draft[pair.Key] = pair.Value?.DeepClone();
            this.RenderFields();
        }

        internal Button AddCommand(string label, Func<Task> execute, bool primary = false)
        {
            // The button gets a no-op callback; the real work runs in the Click handler, which
            // ignores clicks while pending and shows any exception message in feedback after
            // clearing it.
            Button button = this.window.Action(label, () => {}, primary, false);
            button.Click += async (_, e) => {
                if (this.pending)
                    return;
                try
                {
                    this.feedback.Text = "";
                    await execute();
                }
                catch (Exception ex)
                {
                    this.feedback.Text = ex.Message;
                }
            };
            this.controls.Children.Add(button);
            return button;
        }

        internal async Task HighlightAsync()
        {
            // A 32-character hex id tags the request; the completion source stored in
            // _selectorHighlight is the one the matching result must complete.
            string correlationId = Guid.NewGuid().ToString("N");
            HighlightElementPayload request = NativeWindow.CreateHighlightRequest(this.BuildDraft(), this.kind, correlationId, this.activity["type"]?.ToString() == "click");
            // Continuations run asynchronously, so completing the source does not run the rest of
            // this method inline on the completer's thread.
            var completion = new TaskCompletionSource<HighlightResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
            this.window._selectorHighlight = (correlationId, completion);
            try
            {
                await this.RunPendingAsync(async () => {
                    // One 8-second token bounds both the send and the wait for the result; the
                    // finally block clears the slot even after a timeout or error.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(8));
                    await this.window._runtime.SendAsync("webapp_highlight_element", request, timeout.Token);
                    this.feedback.Text = NativeWindow.DescribeHighlight(await completion.Task.WaitAsync(timeout.Token));
                });
            }
            finally
            {
                this.window._selectorHighlight = null;
            }
        }

        internal Task SaveAsync()
        {
            JsonObject edited = this.BuildDraft();
            // Selector keys missing from the edited draft are removed from properties. ToArray
            // collects the keys first so removal does not change the collection being enumerated.
            foreach (string key in this.properties.Select(pair => pair.Key).Where(this.IsSelectorKey).ToArray())
            {
                if (!edited.ContainsKey(key))
                    this.properties.Remove(key);
            }
            // Only selector fields are copied, so other properties stay as they were; e.g. with a
            // non-selector key delay=5, delay is untouched.
            foreach (KeyValuePair<string, JsonNode> pair in edited.Where(this.IsSelectorPair))
                this.properties[pair.Key] = pair.Value?.DeepClone();
            // The screenshot region is copied only when the target was chosen again.
            if (this.targetReselected && this.activity["type"]?.ToString() == "screenshot")
                this.properties["region"] = edited["region"]?.DeepClone();
            this.window.Changed();
            this.dialog.DialogResult = true;
            return Task.CompletedTask;
        }

        internal bool IsSelectorKey(string key) => NativeWindow.IsSelectorField(this.activity, key);

        internal bool IsSelectorPair(KeyValuePair<string, JsonNode> pair) => NativeWindow.IsSelectorField(this.activity, pair.Key);

        internal void Cancel()
        {
            this.dialog.DialogResult = false;
        }

        internal void RenderFields()
        {
            // Clearing first stops repeated calls from stacking duplicate controls or stale
            // editors.
            this.editors.Clear();
            this.fields.Children.Clear();
            this.fields.Children.Add(NativeWindow.Label(this.kind == "browser" || this.kind == "none" ? "Use CSS or XPath. Live highlight is unavailable for DOM selectors outside an active Station browser session." : "Highlight previews the draft without clicking. To choose again, hover over the new target and press Space (Esc cancels).", 12, true));
            // With no catalog entry or fields array, definitions is empty and draft keys still get
            // editors; duplicate selector keys in the catalog make ToDictionary throw.
            Dictionary<string, JsonObject> definitions = ActivityCatalog.Find(this.activity["type"].ToString())?["fields"] is JsonArray source ? source.OfType<JsonObject>().Where(field => NativeWindow.IsSelectorField(this.activity, field["key"].ToString())).ToDictionary(field => field["key"].ToString()) : new Dictionary<string, JsonObject>();
            List<string> keys = definitions.Keys.Concat(this.draft.Select(pair => pair.Key).Where(key => NativeWindow.IsSelectorField(this.activity, key))).Distinct().ToList();
            // Fixed keys are shown first in this order, if present; any other selector keys go
            // into the expander, and selectorBackup never gets an editor.
            foreach (string key in new[] { "selectorEngine", "selector", "targetSelector", "desktopSelector", "frameSelector", "selectorParts", "windowTitle", "matchType", "processName", "x", "y", "left", "top" }.Where(keys.Contains))
                this.AddFieldEditor(this.fields, key, definitions.GetValueOrDefault(key));
            StackPanel moreFields = new StackPanel
            {
                Margin = new Thickness(0, 6, 0, 0)
            };
            foreach (string key in keys.Except(new[]
            {
                "selectorEngine",
                "selector",
                "targetSelector",
                "desktopSelector",
                "frameSelector",
                "selectorParts",
                "windowTitle",
                "matchType",
                "processName",
                "x",
                "y",
                "left",
                "top"
            }).Where(key => key != "selectorBackup"))
                this.AddFieldEditor(moreFields, key, definitions.GetValueOrDefault(key));
            if (moreFields.Children.Count > 0)
                this.fields.Children.Add(new Expander()
                {
                    Header = "Target options & captured details",
                    Content = moreFields
                });
            // The "none" kind ends here without the backup buttons.
            if (this.kind == "none")
                return;
            Button restore = this.window.Action("Restore target backup", () =>
            {
                // Backup is read from draft, but the current edits come from BuildDraft; each
                // target field is removed, then restored only if the backup has it.
                if (this.draft["selectorBackup"] is not JsonObject backup)
                    return;
                JsonObject restored = this.BuildDraft();
                foreach (string targetField in NativeWindow.TargetFields)
                {
                    restored.Remove(targetField);
                    if (backup.ContainsKey(targetField))
                        restored[targetField] = backup[targetField]?.DeepClone();
                }
                this.LoadDraft(restored);
                this.feedback.Text = "Backup loaded. Save to apply.";
            }, false, false);
            // Enabled state reflects draft at render time; LoadDraft re-renders, so staging a
            // backup enables this button.
            restore.IsEnabled = this.draft["selectorBackup"] is JsonObject;
            Button save = this.window.Action("Save target backup", () =>
            {
                JsonObject staged = this.BuildDraft();
                // An existing backup is replaced only after the user confirms.
                if (staged["selectorBackup"] != null && MessageBox.Show(this.dialog, "Replace the saved target backup?", "Target backup", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    return;
                JsonObject backup = new JsonObject();
                // Only target fields present in the staged draft are copied into the new backup,
                // which takes effect only when the dialog is saved.
                foreach (string targetField in NativeWindow.TargetFields.Where(staged.ContainsKey))
                    backup[targetField] = staged[targetField]?.DeepClone();
                staged["selectorBackup"] = backup;
                this.LoadDraft(staged);
                this.feedback.Text = "Backup staged. Save to apply.";
            }, false, false);
            this.fields.Children.Add(new WrapPanel()
            {
                Children = {
                    save,
                    restore
                }
            });
        }
    }
}
