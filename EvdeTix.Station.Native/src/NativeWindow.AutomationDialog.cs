/*
 * Builds the editing controls for an automation activity's properties and lets the user pick a new
 * target element for that activity. Property adds a label and a fitting control for each key. It
 * also registers a callback in editors that writes the edited value into a result object, usually
 * only when it differs from draft. ChooseTarget asks the runtime to indicate an element and waits
 * for the matching reply through the shared _selectorIndication pair. RunWithoutProgress hides the
 * dialog, minimizes the window and disables content while that wait runs, then restores them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Globalization;
using EvdeTix.Desktop.Contracts;
using System.Runtime.CompilerServices;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using WpfApplication = System.Windows.Application;
using WpfCursors = System.Windows.Input.Cursors;
using WpfClipboard = System.Windows.Clipboard;
using WpfDataFormats = System.Windows.DataFormats;
using WpfDragDrop = System.Windows.DragDrop;
using WpfDragDropEffects = System.Windows.DragDropEffects;
using WpfMessageBox = System.Windows.MessageBox;
using WpfMessageBoxButton = System.Windows.MessageBoxButton;
using WpfMessageBoxResult = System.Windows.MessageBoxResult;
using WpfMouseButtonState = System.Windows.Input.MouseButtonState;
using WpfOrientation = System.Windows.Controls.Orientation;
using WpfKeyboard = System.Windows.Input.Keyboard;
using WpfModifierKeys = System.Windows.Input.ModifierKeys;
using WpfPanel = System.Windows.Controls.Panel;
using WpfStackPanel = System.Windows.Controls.StackPanel;
using WpfSystemParameters = System.Windows.SystemParameters;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow : Window
{
    private sealed partial class AutomationDialog
    {
        public void Property(WpfPanel panel, string key, JsonObject? definition)
        {
            var title = definition?["label"]?.ToString() ?? key;
            panel.Children.Add(Label(title, 12, true));
            // The dedicated selector-part editor is used only when the value is missing or is an
            // array of objects alone; any other array falls through to the JSON text box.
            if (key == "selectorParts" && (draft[key] is null || draft[key] is JsonArray parts && parts.All(node => node is JsonObject)))
            {
                window.AddSelectorParts(panel, draft[key] as JsonArray, editors);
                return;
            }

            if (definition?["options"] is JsonArray options && options.Count > 0)
            {
                var input = new ComboBox { Margin = new Thickness(0, 0, 0, 10) };
                foreach (var option in options.OfType<JsonObject>()) input.Items.Add(new ComboBoxItem { Content = option["label"]?.ToString(), Tag = option["value"]?.ToString() });
                var current = draft[key]?.ToString();
                var selected = input.Items.OfType<ComboBoxItem>().FirstOrDefault(item => Equals(item.Tag, current));
                // A current value that matches no option is inserted at the top and selected, so
                // opening the dialog does not silently drop it.
                if (selected is null && current is not null) input.Items.Insert(0, selected = new ComboBoxItem { Content = current, Tag = current });
                input.SelectedItem = selected;
                panel.Children.Add(input);
                AutomationProperties.SetName(input, title);
                editors.Add(result =>
                {
                    // Writes only when the selected tag differs from the draft value, so an
                    // unchanged choice leaves result untouched.
                    if (input.SelectedItem is ComboBoxItem choice && !Equals(choice.Tag, draft[key]?.ToString()))
                        result[key] = choice.Tag as string;
                });
                return;
            }

            // A checkbox appears only when the draft already holds a boolean; a key with no value
            // gets a text box instead.
            if (draft[key] is JsonValue value && value.TryGetValue<bool>(out var boolean))
            {
                var input = new CheckBox { IsChecked = boolean, Content = title, Margin = new Thickness(0, 0, 0, 10) };
                panel.Children.Add(input);
                // Unlike the other editors, this one always writes the checkbox state, even when
                // it is unchanged.
                editors.Add(result => result[key] = input.IsChecked == true);
                return;
            }

            // Objects, arrays and keys of kind "json" are edited as serialized JSON text with
            // multiple lines.
            var json = draft[key] is JsonObject || draft[key] is JsonArray || definition?["kind"]?.ToString() == "json";
            var original = json ? draft[key]?.ToJsonString() ?? "" : draft[key]?.ToString() ?? "";
            var box = new TextBox { Text = original, AcceptsReturn = json, TextWrapping = TextWrapping.Wrap, MaxHeight = 150, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 0, 0, 10) };
            AutomationProperties.SetName(box, title);
            panel.Children.Add(box);
            editors.Add(result =>
            {
                // Untouched text keeps the original value and type in result, so a number shown as
                // "5" is not rewritten as a string.
                if (box.Text == original) return;
                // Clearing the box removes the key entirely rather than storing an empty string.
                if (string.IsNullOrWhiteSpace(box.Text)) result.Remove(key);
                else if (json)
                {
                    // Parse errors surface as ArgumentException naming the field; the text "null"
                    // parses to a null node.
                    try { result[key] = JsonNode.Parse(box.Text); }
                    catch (JsonException) { throw new ArgumentException(title + " must contain valid JSON."); }
                }
                else if (key is "left" or "top" or "offsetX" or "offsetY" or "anchorOffsetX" or "anchorOffsetY" or "x" or "y")
                {
                    // Coordinate keys must be whole numbers in invariant culture, so "12" is
                    // accepted and "12.5" or "1,000" is rejected.
                    if (!int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)) throw new ArgumentException(title + " must be a whole number.");
                    result[key] = number;
                }
                else if (definition?["kind"]?.ToString() == "number")
                {
                    // Invariant culture means "1.5" is accepted and "1,5" is rejected; NaN and
                    // infinities are refused by the finiteness check.
                    if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number)) throw new ArgumentException(title + " must be a number.");
                    result[key] = number;
                }
                else result[key] = box.Text;
            });
        }

        public async Task ChooseTarget()
        {
            // The chosen target is applied to this deep copy, so draft stays unchanged until the
            // user saves.
            var snapshot = draft!.DeepClone().AsObject();
            // The unique id lets the reply from the runtime be matched to this request.
            var id = SelectorIndicationPrefix + Guid.NewGuid().ToString("N");
            // Continuations run asynchronously, so completing this source from the reply handler
            // does not run the rest of this method inline.
            var result = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
            window._selectorIndication = (id, result);
            window._indicating = true;
            try
            {
                await RunWithoutProgress(async () =>
                {
                    // A single 40-second token covers both sending the request and waiting for the
                    // pick; on timeout, cancellation propagates to the caller.
                    using var expiry = new CancellationTokenSource(TimeSpan.FromSeconds(40));
                    await window._runtime.SendAsync("webapp_indicate_element", new { id, enabled = true }, expiry.Token);
                    var picked = await result.Task.WaitAsync(expiry.Token);
                    // A reply that carries an "error" property is turned into an exception instead
                    // of being applied.
                    if (picked.TryGetProperty("error", out var error)) throw new InvalidOperationException(error.GetString());
                    var target = new JsonObject { ["type"] = activity["type"]?.ToString(), ["properties"] = snapshot };
                    window.ApplyChosenTarget(target, picked);
                    targetReselected = true;
                    Render(snapshot);
                    feedback.Text = "New target selected. Save to apply.";
                });
            }
            finally
            {
                // These are cleared even on failure or timeout, so a late reply no longer finds a
                // pending request.
                window._indicating = false;
                window._selectorIndication = null;
            }
        }

        public async Task RunWithoutProgress(Func<Task> action)
        {
            // The prior state is saved so a maximized or normal window returns exactly as it was.
            var state = window.WindowState;
            pending = true;
            content.IsEnabled = false;
            try
            {
                // The dialog is made transparent and the main window minimized for the whole
                // action.
                dialog.Opacity = 0;
                window.WindowState = WindowState.Minimized;
                await action();
            }
            finally
            {
                // Restoring happens in finally, so the window and dialog return even when the
                // action throws.
                window.WindowState = state;
                dialog.Opacity = 1;
                content.IsEnabled = true;
                pending = false;
                dialog.Activate();
            }
        }
    }
}
