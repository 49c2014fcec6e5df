/*
 * Edits the target of a workflow activity: which property keys count as selector data, the compact
 * summary row in the properties panel, and a modal editor that works on a deep copy of the
 * properties. Inside EditSelector each field editor registers a callback that writes its value
 * into a JsonObject; highlight and test runs apply those callbacks to the draft, and Save applies
 * them to the live properties before re-rendering. RenderSelectorEdit rebuilds the fields and the
 * callback list together from the draft, so after choosing a target again the fields show the new
 * values. CreateHighlightRequest turns properties into the live highlight payload, and
 * DescribeHighlight turns its result into feedback text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Threading.Tasks;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Transport;
using WinIo = System.IO.File;
using WinPath = System.IO.Path;

namespace EvdeTix.Station.Native;

public sealed partial class NativeWindow {
    /// <summary>
    /// A key belongs to the selector editor if it mentions "selector", starts with "anchor", is one
    /// of the fixed target keys, or is a position key on an element target; "x" counts for an
    /// element but not for a window.
    /// </summary>
    private static bool IsSelectorField(JsonObject activity, string key) {
        return key.Contains("selector", StringComparison.OrdinalIgnoreCase) || key.StartsWith("anchor", StringComparison.OrdinalIgnoreCase) ||
            key is "windowTitle" or "processName" or "strictScope" or "focusWindow" or "elementInfo" or "window_title" or "strictTarget" or "matchType" or "findInMinimized" or "previewEvidence" or "allowFallbackCoordinates" or "hideRpaStationOnIndicate" or "allowCoordinateFallback" or "indicateWithSpace" or "ocrText" or "ocrMinConfidence" or "screenshotPath" ||
            (key is "left" or "top" or "imagePath" or "offsetX" or "offsetY" or "x" or "y" && TargetKind(activity) == "element");
    }

    /// <summary>
    /// Checks in order: the target kind, then whether the catalog definition declares a field whose
    /// key contains "selector", then whether the saved properties already hold one of four selector
    /// keys.
    /// </summary>
    private static bool UsesSelectorEditor(JsonObject activity) {
        var targetKind = TargetKind(activity);
        if (targetKind is "element" or "window" or "browser") return true;
        var definition = ActivityCatalog.Find(activity["type"].ToString());
        if (definition?["fields"] is JsonArray fields && fields.OfType<JsonObject>().Any(field => field["key"]?.ToString().Contains("selector", StringComparison.OrdinalIgnoreCase) == true)) return true;
        return ((JsonObject)activity["properties"]).Any(pair => pair.Key is "selector" or "selectorParts" or "targetSelector" or "desktopSelector");
    }

    private void AddSelectorEditorRow(JsonObject activity, Panel panel) {
        var properties = (JsonObject)activity["properties"];
        var parts = properties["selectorParts"] as JsonArray;
        // Summary precedence: a coordinates engine shows the point, then the count of selector
        // parts, then the first non-blank selector, frame selector or window title; three parts
        // give "3 selector attributes".
        var description = properties["selectorEngine"]?.ToString() == "coordinates"
            ? $"Screen point ({properties["x"]}, {properties["y"]})"
            : (parts != null && parts.Count > 0 ? $"{parts.Count} selector attributes" : (FirstTargetText(properties, "selector", "targetSelector", "desktopSelector", "frameSelector", "windowTitle") ?? "No target selected"));
        var summary = Label(description, 12, true);
        summary.TextWrapping = TextWrapping.NoWrap;
        summary.TextTrimming = TextTrimming.CharacterEllipsis;
        summary.VerticalAlignment = VerticalAlignment.Center;
        summary.Margin = new Thickness(0);
        // The tooltip keeps the full text readable when the label is cut with an ellipsis.
        summary.ToolTip = description;
        var edit = Action("Edit", () => EditSelector(activity), false, true);
        MarkHelp(edit, "Edit selector", "Edit target attributes, targeting method and coordinates in one window.");
        System.Windows.Automation.AutomationProperties.SetName(edit, "Edit selector");
        // Keep a fixed-size action in its own cell and let the status text yield first.
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(edit, Dock.Right);
        row.Children.Add(edit);
        row.Children.Add(summary);
        panel.Children.Add(Label("Selector", 12, true));
        panel.Children.Add(row);
    }

    private void EditSelector(JsonObject activity) {
        var properties = (JsonObject)activity["properties"];
        // Highlight, test and target picking work on this clone; the live properties change only
        // when Save runs the editors against them or a test returns new properties.
        var draft = (JsonObject)properties.DeepClone();
        var kind = TargetKind(activity);
        // Fresh highlights must use only live AutomationElementInfo.
        var targetReselected = false;
        var fields = new StackPanel();
        var feedback = Label("", 12, true);
        var controls = new WrapPanel { Margin = new Thickness(0, 12, 0, 0) };
        var content = new DockPanel { Margin = new Thickness(20) };
        var actionArea = new StackPanel();
        actionArea.Children.Add(feedback);
        actionArea.Children.Add(controls);
        DockPanel.SetDock(actionArea, Dock.Bottom);
        content.Children.Add(actionArea);
        // Keep supplemental action controls reachable at the smallest supported height.
        content.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var dialog = new Window {
            Owner = this,
            Title = "Edit selector · " + activity["name"]?.ToString(),
            Width = 660,
            Height = 610,
            MinWidth = 440, MinHeight = 330,
            MaxHeight = SystemParameters.WorkArea.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ShowInTaskbar = false,
            Style = (Style)FindResource(typeof(Window)),
            Content = content
        };
        // Each entry copies one field's current value into the JsonObject it is given; the list is
        // refilled on every render.
        var editors = new List<Action<JsonObject>>();
        // True only while a highlight request is awaited; ShowHighlight clears it in finally.
        var pending = false;
        // Closing while a highlight request is awaited fails the pending selector requests.
        dialog.Closing += (_, _) => {
            if (pending) FailPendingSelectorRequests("{$station.ui.m.a184}");
        };

        void AddButton(string text, Func<Task> action, bool primary = false) {
            // Handlers run through WithDialogBusy and the task is discarded, so the click returns
            // at once.
            var button = Action(text, () => _ = WithDialogBusy(action), primary, false);
            button.MinWidth = 136; button.Height = 34; button.Margin = new Thickness(0, 0, 12, 12);
            controls.Children.Add(button);
        }
        if (kind is "element" or "window") {
            AddButton("Highlight element", ShowHighlight, false);
            AddButton("Choose again", async () => {
                targetReselected = true;
                // Takes the element now under the cursor, merges it into the draft and rebuilds
                // the fields so they show it.
                ApplyTarget(draft, await ExecuteSelectorCommand("act-once", "elementAtCursor"));
                RenderSelectorEdit();
            }, false);
        }
        AddButton("Save", SaveAndClose, true);
        controls.Children.Add(Action("Cancel", dialog.Close, false, false));

        async Task TestActivity() {
            // Unsaved field values go to the draft first, so the fields rebuilt below keep them.
            foreach (var apply in editors) apply(draft);
            // The test runs the live activity with the dialog as owner; a non-null result replaces
            // the live properties and refreshes the main panel.
            var result = await ExecuteActivityForTest(activity, dialog);
            if (result != null) {
                properties.CopyFrom((JsonObject)result.Properties.DeepClone());
                RenderProperties();
            }
            RenderSelectorEdit();
        }

        async Task ShowHighlight() {
            foreach (var apply in editors) apply(draft);
            pending = true;
            try {
                // Built from the draft, so unsaved edits are what gets highlighted; errors while
                // building it, such as a missing window title, propagate to WithDialogBusy.
                var result = await RequestHighlight(CreateHighlightRequest(draft, kind), targetReselected);
                feedback.Text = DescribeHighlight(result);
            } finally {
                pending = false;
            }
        }

        Task SaveAndClose() {
            // Only values held by the editors reach the live properties; other draft keys are not
            // copied.
            foreach (var apply in editors) apply(properties);
            RenderWorkflow();
            RenderProperties();
            // Setting DialogResult to true makes ShowDialog below return true, which renders the
            // workflow and properties once more.
            dialog.DialogResult = true;
            dialog.Close();
            return Task.CompletedTask;
        }

        void RenderSelectorEdit() {
            // Clearing both lists together keeps each visible field paired with exactly one editor
            // callback.
            fields.Children.Clear();
            editors.Clear();
            // Each key gets one editor: the card edits the engine and the parts, the loops below the rest.
            var edited = new HashSet<string>();
            if (kind is "element" or "window" or "browser") {
                edited.UnionWith(["selectorEngine", "selectorParts"]);
                fields.Children.Add(SelectorAttributesCard(draft, activity["type"]?.ToString(), editors,
                    () => _ = WithDialogBusy(ShowHighlight),
                    () => _ = WithDialogBusy(TestActivity),
                    () => _ = WithDialogBusy(async () => {
                        targetReselected = true;
                        ApplyTarget(draft, await ExecuteSelectorCommand("act-once", "elementAtCursor"));
                        RenderSelectorEdit();
                    })));
                fields.Children.Add(Label(T("{$station.ui.m.a188}"), 12, true));
                // Attribute rows are seeded from the draft's selectorParts; a missing array starts
                // with no rows.
                AddSelectorParts(fields, draft["selectorParts"] as JsonArray, editors);
            }

            // Catalog fields with "selector" in their key get a generic editor unless the
            // attributes card already owns that key.
            var definition = ActivityCatalog.Find(activity["type"].ToString());
            if (definition?["fields"] is JsonArray definitionFields) {
                foreach (var field in definitionFields.OfType<JsonObject>()) {
                    var key = field["key"]?.ToString();
                    if (key != null && key.Contains("selector", StringComparison.OrdinalIgnoreCase) && edited.Add(key)) {
                        editors.Add(SelectorField(fields, draft, key, field["label"]?.ToString()));
                    }
                }
            }
            // Only the four listed keys already present in the saved properties, and not edited
            // above, get an editor here; catalog fields above add the rest.
            foreach (var pair in ((JsonObject)activity["properties"]).ToList()) {
                if (pair.Key is "selector" or "selectorParts" or "targetSelector" or "desktopSelector" && edited.Add(pair.Key)) {
                    editors.Add(SelectorField(fields, draft, pair.Key, pair.Key));
                }
            }
        }

        // Renders once before showing; ShowDialog blocks until Save or Cancel closes the window.
        RenderSelectorEdit();
        if (dialog.ShowDialog().GetValueOrDefault()) { RenderWorkflow(); RenderProperties(); }
    }

    /// <summary>
    /// Each row contributes a reader that builds one part object; the editor registered at the end
    /// replaces selectorParts with the parts of the rows that remain, in the order they were added.
    /// </summary>
    private void AddSelectorParts(Panel panel, JsonArray original, List<Action<JsonObject>> editors) {
        panel.Children.Add(Label("When attributes are present, Station uses them instead of parsing the selector text.", 12, true));

        var rows = new StackPanel();
        var parts = new List<Func<JsonObject>>();

        void AddPart(JsonObject part) {
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 4) };
            var type = new ComboBox { Width = 120, MinHeight = 32, ItemsSource = new[] { "auto_id", "title", "control_type", "class_name", "process_name", "window_class", "ancestor_name", "ancestor_auto_id" }, SelectedItem = part?["key"]?.ToString() ?? "title" };
            var value = new TextBox { Width = 260, MinHeight = 32, Text = part?["value"]?.ToString() ?? "", Margin = new Thickness(6, 0, 6, 0) };
            // Declared before the Remove action so that action can drop this same reader from
            // parts once it is assigned below.
            Func<JsonObject> read = null;
            var remove = Action("{$station.ui.m.a191}", () => { rows.Children.Remove(row); parts.Remove(read); });
            DesignerCore.ApplyControlStyle(type); DesignerCore.ApplyControlStyle(value);
            var match = new ComboBox { Width = 120, MinHeight = 32, ItemsSource = new[] { "exact", "contains", "startsWith", "regex" }, SelectedItem = part?["match"]?.ToString() ?? "exact" };
            DesignerCore.ApplyControlStyle(match);
            row.Children.Add(type);
            row.Children.Add(value);
            row.Children.Add(match);
            row.Children.Add(remove);
            rows.Children.Add(row);
            // Values are trimmed. A missing selection falls back to "title" and "exact"; a recorded
            // part keeps its enabled state and label.
            read = () => new JsonObject { ["key"] = type.SelectedItem?.ToString() ?? "title", ["value"] = value.Text.Trim(), ["enabled"] = part?["enabled"]?.DeepClone() ?? true, ["label"] = part?["label"]?.DeepClone(), ["match"] = match.SelectedItem?.ToString() ?? "exact" };
            parts.Add(read);
        }

        panel.Children.Add(rows);
        // One row per object in the original array; entries that are not objects are skipped.
        foreach (var part in original?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>()) AddPart(part);

        var buttons = new WrapPanel();
        buttons.Children.Add(Action("Add attribute", () => AddPart(null), false, false));
        // Removes every row, so the editor writes an empty selectorParts array and the selector
        // text is used.
        buttons.Children.Add(Action("Use selector text only", () => { rows.Children.Clear(); parts.Clear(); }, false, false));
        panel.Children.Add(buttons);

        editors.Add(properties => properties["selectorParts"] = new JsonArray(parts.Select(p => (JsonNode)p()).ToArray()));
    }

    /// <summary>
    /// Returns the first value, in key order, that is not null, empty or white space; null if none.
    /// </summary>
    private static string FirstTargetText(JsonObject properties, params string[] keys) =>
        keys.Select(key => properties[key]?.ToString()).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    private static EvdeTix.Desktop.Contracts.HighlightElementPayload CreateHighlightRequest(JsonObject properties, string kind, string requestId = null, bool clickOffsets = false) {
        var engine = properties["selectorEngine"]?.ToString();
        var selector = FirstTargetText(properties, "selector", "targetSelector", "desktopSelector");
        var window = FirstTargetText(properties, "windowTitle", "window_title");
        // A window target with no selector text and no parts is highlighted by its title alone.
        if (kind == "window" && string.IsNullOrWhiteSpace(selector) &&
            (properties["selectorParts"] is not JsonArray parts || parts.Count == 0)) {
            if (window == null) throw new ArgumentException("Enter a window title before highlighting.");
            return new HighlightElementPayload("window", null, null, window, null, null, false, true, requestId, null);
        }
        // These engines are rejected before any coordinate handling.
        if (engine is "browser" or "ocr" or "image") throw new InvalidOperationException("Live highlight is available for desktop selectors and screen coordinates. This targeting method needs its own runtime session.");
        // Coordinates mode applies when the engine says so or the selector text starts with
        // "coordinates:" in any case.
        var isCoordinatesSelector = engine == "coordinates" || selector?.StartsWith("coordinates:", StringComparison.OrdinalIgnoreCase) == true;
        // x falls back to left and y to top; text that is not an integer leaves the coordinate
        // null.
        var x = int.TryParse(FirstTargetText(properties, "x", "left"), out var parsedX) ? parsedX : (int?)null;
        var y = int.TryParse(FirstTargetText(properties, "y", "top"), out var parsedY) ? parsedY : (int?)null;
        var selectorParts = isCoordinatesSelector ? null :
            properties["selectorParts"]?.Deserialize<SelectorPartContract[]>();
        var useProvidedMetadata = !isCoordinatesSelector && (selector != null || (selectorParts?.Length ?? 0) > 0);
        // Outside coordinates mode the point is dropped when it is 0,0 with no elementInfo, or
        // when selector metadata exists and allowCoordinateFallback is not "true"; a selector with
        // saved point (120, 40) and no fallback sends only the selector.
        if (!isCoordinatesSelector && ((x == 0 && y == 0 && properties["elementInfo"] == null) ||
            (useProvidedMetadata && properties["allowCoordinateFallback"]?.ToString() != "true")))
            x = y = null;
        // Without selector metadata a complete point is required.
        if (!useProvidedMetadata && (x == null || y == null)) throw new InvalidOperationException("Choose a target or enter both screen coordinates before highlighting.");
        if (clickOffsets) {
            var offsetX = int.TryParse(properties["offsetX"]?.ToString(), out var parsedOffsetX) ? parsedOffsetX : 0;
            var offsetY = int.TryParse(properties["offsetY"]?.ToString(), out var parsedOffsetY) ? parsedOffsetY : 0;
            // Offsets default to 0 and are added only when requested: x 100 with offsetX -10 gives
            // 90; checked makes an overflowing sum throw instead of wrapping.
            x = x == null ? null : checked(x.Value + offsetX);
            y = y == null ? null : checked(y.Value + offsetY);
        }
        // With metadata the saved engine and selector text are sent; otherwise the engine is
        // "coordinates" and the selector text is left out.
        return new HighlightElementPayload(useProvidedMetadata ? engine : "coordinates", useProvidedMetadata ? selector : null, selectorParts, window,
            x, y, false, true, requestId,
            FirstTargetText(properties, "selectorPolicy", "selectorPolicyMode"));
    }

    /// <summary>
    /// An error message wins, then the fallback notice, then a count above zero means success; zero
    /// matches gives the choose-again hint.
    /// </summary>
    private static string DescribeHighlight(EvdeTix.Desktop.Contracts.HighlightResultPayload result) =>
        result.Error ?? (result.UsedCoordinatesFallback
            ? "Selector not found. Highlighted the saved fallback point."
            : result.Count > 0 ? "Target highlighted." : "No unique visible target found. Check the selector or choose again.");
}
