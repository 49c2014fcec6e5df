/*
 * Dispatches each workflow activity to a handler by its type string and carries out the desktop
 * input activities: click, type, hover, scroll, hotkey, delay, element reads and element waits.
 * When the scope holds a browser and the activity targets it, the activity is forwarded to the
 * browser as a string property map before the type switch is reached. Input handlers first call
 * ResolveTargetAsync, which may activate windows, retry resolution and reject desktop-level hits,
 * then send mouse or keyboard input through the input dispatcher. DescribeActivity builds the
 * RuntimeActivityDescriptor these handlers read, merging alternate JSON property names and scope
 * variables into one selector, window title and coordinate set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Selectors;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Desktop.Runtime;

public sealed partial class WorkflowRuntimeHost
{
    private async Task<ActivityExecutionResult> ExecuteActivityAsync(
        RuntimeActivityDescriptor activity,
        RuntimeExecutionScope scope,
        Func<RuntimeExecutionNotification, Task>? notifyAsync,
        CancellationToken cancellationToken)
    {
        // The browser route is checked before the type switch, so any activity that BrowserTarget
        // accepts never reaches its desktop handler while a browser is open in the scope; app
        // scopes clear the browser so their children fall through to the switch.
        if (scope.Browser is not null && BrowserTarget(activity))
        {
            // Every property is flattened to a string: string values get scope variables
            // substituted, while numbers, booleans, objects and arrays are passed as their raw
            // JSON text, for example 5 becomes "5" and {"a":1} stays as that literal text.
            Dictionary<string, string> properties = activity.Properties.EnumerateObject()
                .ToDictionary(property => property.Name, property => property.Value.ValueKind == JsonValueKind.String
                    ? ResolveVariables(property.Value.GetString(), scope.Variables)!
                    : property.Value.GetRawText(), StringComparer.Ordinal);
            // Both delays are clamped to 0..60000 ms, so a missing or negative value means no wait
            // and 90000 waits 60000.
            await Task.Delay(Math.Clamp(GetInt(activity, "delayBefore") ?? 0, 0, 60_000), cancellationToken);
            string? browserResult = await scope.Browser.ExecuteAsync(new WorkflowBrowserRequest(activity.Type, properties), cancellationToken);
            await Task.Delay(Math.Clamp(GetInt(activity, "delayAfter") ?? 0, 0, 60_000), cancellationToken);
            // A null browser reply produces an empty result; any other reply may be stored in a
            // variable by WriteVariableIfRequested.
            return browserResult is null ? ActivityExecutionResult.None : WriteVariableIfRequested(activity, scope, browserResult);
        }

        switch (activity.Type)
        {
            case "app":
            case "app_scope":
                return await ExecuteAppScopeAsync(activity, scope, notifyAsync, cancellationToken);
            case "click":
                return await ExecuteClickAsync(activity, cancellationToken);
            case "type":
                return await ExecuteTypeAsync(activity, scope, cancellationToken);
            case "hover":
                return await ExecuteHoverAsync(activity, cancellationToken);
            case "scroll":
                return await ExecuteScrollAsync(activity, cancellationToken);
            case "hotkey":
                return await ExecuteHotkeyAsync(activity, cancellationToken);
            case "delay":
                return await ExecuteDelayAsync(activity, cancellationToken);
            case "get_element":
                return await ExecuteGetElementAsync(activity, scope, cancellationToken);
            case "wait_element":
                return await ExecuteWaitElementAsync(activity, cancellationToken);
            case "read_text":
                return await ExecuteReadTextAsync(activity, scope, cancellationToken);
            case "set_value":
            case "set_checked":
            case "select_item":
                return await ExecuteSemanticAsync(activity, scope, cancellationToken);
            case "get_credential":
                return ExecuteCredential(activity, scope, cancellationToken);
            case "upload_file":
            case "find_elements":
            case "extract_table":
            case "wait_download":
                // These types have no desktop handler, so they only work when the browser route
                // above takes them.
                throw new NotSupportedException("Use this activity inside Open Browser with Browser DOM targeting.");
            case "invoke_workflow":
                return await ExecuteInvokeWorkflowAsync(activity, scope, notifyAsync, cancellationToken);
            case "comment":
            case "breakpoint":
                return ActivityExecutionResult.None;
            case "datetime_now":
            case "datetime_add":
            case "datetime_parse":
            case "datetime_diff":
            case "datetime_format":
                return ExecuteDate(activity, scope);
            case "datatable_sort":
            case "datatable_create":
            case "datatable_filter":
            case "datatable_add_row":
            case "datatable_get_row":
            case "datatable_get_cell":
            case "datatable_set_cell":
                return ExecuteTable(activity, scope, cancellationToken);
            case "for_each_row":
                return await ExecuteForEachRowAsync(activity, scope, notifyAsync, cancellationToken);
            case "http_request":
            case "file_operation":
            case "json_operation":
            case "csv_operation":
            case "parse_data":
                return await ExecuteFileDataAsync(activity, scope, cancellationToken);
            case "drag_drop":
            case "clipboard":
            case "wait_window":
            case "run_command":
            case "focus_window":
            case "window_action":
            case "run_script":
            case "open_application":
            case "close_application":
                return await ExecuteDesktopAsync(activity, scope, notifyAsync, cancellationToken);
            case "excel_write":
            case "excel_read":
                return await ExecuteExcelAsync(activity, scope, cancellationToken);
            case "database_query":
                return await ExecuteDatabaseAsync(activity, scope, cancellationToken);
            case "send_email":
            case "read_email":
                return await ExecuteMailAsync(activity, scope, cancellationToken);
            case "message_box":
            case "input_dialog":
            case "wait_for_input":
                return await ExecuteDialogAsync(activity, scope, notifyAsync, cancellationToken);
            case "screenshot":
                return await ExecuteScreenshotAsync(activity, scope, cancellationToken);
            case "open_browser":
                return await ExecuteBrowserScopeAsync(activity, scope, notifyAsync, cancellationToken);
            case "navigate_url":
            case "browser_action":
                // Navigation and generic browser actions are rejected here because they are only
                // meant to be handled through the browser route inside an Open Browser scope.
                throw new InvalidOperationException("Put browser actions inside Open Browser.");
            case "regex":
            case "list_length":
            case "dict_set_key":
            case "dict_get_key":
            case "list_contains":
            case "list_add_item":
            case "list_get_item":
            case "dict_get_keys":
            case "dict_remove_key":
            case "list_clear":
            case "string_operation":
            case "list_remove_item":
            case "dict_contains_key":
                return ExecuteData(activity, scope, cancellationToken);
            case "log":
                return ExecuteLog(activity, scope);
            case "set_variable":
                return ExecuteSetVariable(activity, scope);
            case "math_operation":
                return ExecuteMath(activity, scope);
            case "get_env":
                return ExecuteEnvironment(activity, scope);
            case "read_file":
                return await ExecuteReadFileAsync(activity, scope, cancellationToken);
            case "write_file":
                return await ExecuteWriteFileAsync(activity, scope, cancellationToken);
            case "list_files":
                return ExecuteListFiles(activity, scope, cancellationToken);
            case "if":
                return await ExecuteIfAsync(activity, scope, notifyAsync, cancellationToken);
            case "loop":
                return await ExecuteLoopAsync(activity, scope, notifyAsync, cancellationToken);
            case "try_catch":
                return await ExecuteTryCatchAsync(activity, scope, notifyAsync, cancellationToken);
            case "break":
                // Break and continue unwind as a LoopSignal exception rather than returning a
                // result; the flag is true for continue and false for break.
                throw new LoopSignal(false);
            case "continue":
                throw new LoopSignal(true);
            default:
                // Any type not listed, including an empty type string from DescribeActivity, fails
                // the activity here.
                throw new NotSupportedException($"Activity type '{activity.Type}' is not implemented in the C# runtime yet.");
        }
    }

    /// <summary>
    /// Activates a window by title, then runs the child activities with that window as the scope's
    /// window title and no browser.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteAppScopeAsync(
        RuntimeActivityDescriptor activity,
        RuntimeExecutionScope scope,
        Func<RuntimeExecutionNotification, Task>? notifyAsync,
        CancellationToken cancellationToken)
    {
        // The first non-empty of four alternate property names is used, so an activity that sets
        // only processName still passes that value as the window to activate.
        string requestedWindow = FirstNonEmpty(
            GetString(activity, "windowTitle"),
            GetString(activity, "title"),
            GetString(activity, "appTitle"),
            GetString(activity, "processName"))!;

        if (string.IsNullOrWhiteSpace(requestedWindow))
        {
            throw new InvalidOperationException("App scope activity is missing a window title.");
        }

        WindowActivationResult activation = await _windowManager.ActivateWindowAsync(requestedWindow, cancellationToken);
        if (!activation.Success)
        {
            throw new InvalidOperationException($"Unable to activate app scope '{requestedWindow}': {activation.FailureReason}");
        }

        // The matched title replaces the requested one so children target the window that was
        // actually found; dropping the browser keeps children on the desktop path.
        RuntimeExecutionScope resolved = scope
            .WithWindowTitle(activation.MatchedTitle ?? requestedWindow)
            .WithoutBrowser();
        await ExecuteActivitiesAsync(activity.Children, resolved, notifyAsync, cancellationToken);

        return ActivityExecutionResult.None;
    }

    /// <summary>
    /// Clicks a resolved point, either found by OCR or from the selector target, with optional
    /// offsets, button choice and surrounding delays.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteClickAsync(RuntimeActivityDescriptor activity, CancellationToken cancellationToken)
    {
        await Task.Delay(Math.Clamp(GetInt(activity, "delayBefore") ?? 0, 0, 60_000), cancellationToken);

        ScreenPoint point;
        if (GetString(activity, "selectorEngine") == "ocr")
        {
            point = await ResolveOcrPointAsync(activity, cancellationToken);
        }
        else
        {
            ResolvedTarget target = await ResolveTargetAsync(activity, true, cancellationToken);
            // When the resolved element is a top-level window itself (its handle equals its window
            // handle), no click is sent; ResolveTargetAsync has already brought that window
            // forward, so only delayAfter runs.
            if (target.Element is { ControlType: "Window", WindowHandle: not 0 } targetElement
                && targetElement.Handle.ToInt64() == targetElement.WindowHandle)
            {
                await Task.Delay(Math.Clamp(GetInt(activity, "delayAfter") ?? 0, 0, 60_000), cancellationToken);
                return ActivityExecutionResult.None;
            }
            // RecordedClickPoint picks the screen point from the recorded activity properties and
            // the resolved target.
            point = RecordedClickPoint.Resolve(activity.Properties, target);
        }

        // Offsets are applied after resolution to either source, so a point of (400, 300) with
        // offsetX 10 and offsetY -5 becomes (410, 295).
        point = new ScreenPoint(
            point.X + (GetInt(activity, "offsetX") ?? 0),
            point.Y + (GetInt(activity, "offsetY") ?? 0));
        // The button property wins over clickType, and left is the default when neither is set.
        string clickType = GetString(activity, "button") ?? GetString(activity, "clickType") ?? "left";
        await _inputDispatcher.ClickAsync(point, ParseMouseButton(clickType), cancellationToken);
        // A double click is the first click with the parsed button followed, 50 ms later, by a
        // second left click at the same point.
        if (clickType.Equals("double", StringComparison.OrdinalIgnoreCase))
        {
            await Task.Delay(50, cancellationToken);
            await _inputDispatcher.ClickAsync(point, MouseButton.Left, cancellationToken);
        }
        await Task.Delay(Math.Clamp(GetInt(activity, "delayAfter") ?? 0, 0, 60_000), cancellationToken);
        return ActivityExecutionResult.None;
    }

    /// <summary>
    /// Types text into a resolved and focused target by one of three entry modes, with optional
    /// field clearing, a trailing hotkey and an Escape press.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteTypeAsync(
        RuntimeActivityDescriptor activity,
        RuntimeExecutionScope scope,
        CancellationToken cancellationToken)
    {
        // Fails fast when none of text, value or keys is present; an empty string still counts as
        // present and types nothing.
        string raw = GetString(activity, "text") ?? GetString(activity, "value") ?? GetString(activity, "keys")
            ?? throw new InvalidOperationException("Type activity is missing text/value content.");
        // Mode validation happens before any delay or targeting, so an unknown typingMode throws
        // ArgumentException without touching the screen.
        string mode = TextEntryMode(GetString(activity, "typingMode"));
        if (mode == "clipboard")
        {
            // This check runs on the unresolved text because the {{name}} tokens are what identify
            // sensitive variables; after substitution only the secret value would remain.
            if (GetBoolean(activity, "sensitive") || NamesSensitiveVariable(raw, scope))
            {
                throw new InvalidOperationException("Traditional paste is disabled for secure text. Use Type or Paste text.");
            }
        }
        string text = ResolveVariables(raw, scope.Variables)!;
        // Only the sanitized diagnostic summary is logged, not the text itself, which may hold
        // substituted secrets.
        var diagnostics = TextInputDiagnostics.FromText(text);
        _logger.Log(AppLogLevel.Info, $"Type activity received {diagnostics.ToSanitizedString()}.");
        // The trailing hotkey is parsed before any input is sent, so a bad key list fails the
        // activity before the target is touched.
        IReadOnlyList<ushort> afterKeys = ParseKeyList(GetString(activity, "hotkeyAfter"));

        await Task.Delay(Math.Clamp(GetInt(activity, "delayBefore") ?? 0, 0, 60_000), cancellationToken);
        ResolvedTarget initial = await ResolveTargetAsync(activity, true, cancellationToken);
        ScreenPoint point = ResolvePoint(initial);
        string targetCategory = initial.Element is not null ? "uia" : initial.Coordinates is not null ? "coordinates" : "unknown";
        _logger.Log(AppLogLevel.Info, $"Type target resolved category={targetCategory}, window={SanitizeWindowIdentity(activity.WindowTitle)}.");
        // Focus goes through the resolved screen point, and a failed focus aborts before any
        // keystroke so text is not typed into whatever window happens to be active.
        TargetFocusResult focus = await _targetFocusService.FocusAsync(point, cancellationToken);
        _logger.Log(focus.Success ? AppLogLevel.Info : AppLogLevel.Warning, $"Type target focus attempted={focus.Attempted}, success={focus.Success}, controlType={focus.ControlType ?? "unknown"}.");
        if (!focus.Success)
        {
            throw new InvalidOperationException("Unable to focus the resolved type target.");
        }

        await Task.Delay(Math.Clamp(GetInt(activity, "focusDelayMs") ?? 0, 0, 60_000), cancellationToken);
        if (GetBoolean(activity, "clearBefore") || GetBoolean(activity, "emptyField"))
        {
            // These are Windows virtual-key codes: Ctrl+A selects the field content and the
            // following Backspace deletes it.
            await _inputDispatcher.SendChordAsync([17, 65], cancellationToken);
            await _inputDispatcher.SendChordAsync([8], cancellationToken);
        }

        if (mode == "clipboard")
        {
            await _inputDispatcher.PasteTextAsync(text, cancellationToken);
        }
        else if (mode == "bulk")
        {
            await _inputDispatcher.TypeTextAsync(text, cancellationToken);
        }
        else
        {
            // Example: mode "slow" with no keyDelay waits 200 ms between characters, plain "type"
            // waits 20 ms, and an explicit keyDelay of 5000 is clamped to 2000.
            int keyDelay = TextEntryDelay(GetString(activity, "typingMode"), GetInt(activity, "keyDelay"));
            bool firstKey = true;
            // Iterating runes keeps surrogate pairs such as emoji together as one typed unit
            // instead of splitting them into two halves.
            foreach (Rune character in text.EnumerateRunes())
            {
                // The delay goes between characters only, so "ab" at 20 ms sends a, waits 20 ms,
                // then sends b.
                if (!firstKey)
                {
                    await Task.Delay(keyDelay, cancellationToken);
                }

                await _inputDispatcher.TypeTextAsync(character.ToString(), cancellationToken);
                firstKey = false;
            }
        }

        // A short settle pause follows non-empty text, longer after a paste, before the
        // after-hotkey or Escape is sent; empty text skips it.
        if (text.Length > 0)
        {
            await Task.Delay(mode == "clipboard" ? 120 : 40, cancellationToken);
        }

        if (afterKeys.Count > 0)
        {
            await _inputDispatcher.SendChordAsync(afterKeys, cancellationToken);
        }
        if (GetBoolean(activity, "deselectAfter"))
        {
            // Escape is sent, as virtual-key code 27, when deselectAfter is set.
            await _inputDispatcher.SendChordAsync([27], cancellationToken);
        }

        await Task.Delay(Math.Clamp(GetInt(activity, "delayAfter") ?? 0, 0, 60_000), cancellationToken);
        return ActivityExecutionResult.None;
    }

    /// <summary>Whether the unresolved text has a {{token}} naming a variable marked sensitive.</summary>
    private static bool NamesSensitiveVariable(string raw, RuntimeExecutionScope scope)
        => VariableToken.Matches(raw).Any(match => scope.SensitiveVariables.Contains(match.Groups["name"].Value));

    /// <summary>
    /// Maps the typingMode property to one of three modes: missing or empty becomes bulk, slow
    /// shares the per-character type path, and any other value throws.
    /// </summary>
    internal static string TextEntryMode(string? mode) => (mode ?? string.Empty) switch
    {
        "type" or "slow" => "type",
        "clipboard" => "clipboard",
        "" or "instant" or "bulk" => "bulk",
        _ => throw new ArgumentException("Unknown text entry mode."),
    };

    /// <summary>
    /// Per-character delay in ms: an explicit delay wins, otherwise 200 for slow and 20 for
    /// anything else, always clamped to 0..2000.
    /// </summary>
    internal static int TextEntryDelay(string? mode, int? delay) =>
        Math.Clamp(delay ?? (mode == "slow" ? 200 : 20), 0, 2_000);

    /// <summary>
    /// Moves the pointer to the target without clicking; requireTarget is false here, so resolution
    /// may accept a looser match than click or type do.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteHoverAsync(RuntimeActivityDescriptor activity, CancellationToken cancellationToken)
    {
        ResolvedTarget target = await ResolveTargetAsync(activity, false, cancellationToken);
        ScreenPoint point = ResolvePoint(target);
        await _inputDispatcher.MoveMouseAsync(point, cancellationToken);
        return ActivityExecutionResult.None;
    }

    private async Task<ActivityExecutionResult> ExecuteScrollAsync(RuntimeActivityDescriptor activity, CancellationToken cancellationToken)
    {
        ResolvedTarget target = await ResolveTargetAsync(activity, false, cancellationToken);
        ScreenPoint point = ResolvePoint(target);
        await _inputDispatcher.MoveMouseAsync(point, cancellationToken);

        // Scroll amount counts wheel notches at 120 units each; the sign is dropped, so -2 still
        // scrolls two notches.
        int amount = Math.Abs(GetInt(activity, "amount") ?? 3);
        var direction = (GetString(activity, "direction") ?? "down").Trim().ToLowerInvariant();
        int configuredDelta = Math.Abs(GetInt(activity, "wheelDelta") ?? GetInt(activity, "wheel_delta") ?? 0);
        // An explicit wheelDelta overrides the notch count; otherwise amount 3 gives 360 and
        // amount 0 gives 120, because at least one notch is always used.
        int delta = configuredDelta > 0 ? configuredDelta : Math.Max(amount, 1) * 120;
        switch (direction)
        {
            case "up":
                await _inputDispatcher.ScrollAsync(delta, false, cancellationToken);
                break;
            case "left":
                await _inputDispatcher.ScrollAsync(-delta, true, cancellationToken);
                break;
            case "right":
                await _inputDispatcher.ScrollAsync(delta, true, cancellationToken);
                break;
            // Any direction other than up, left or right, including a misspelled one, scrolls
            // down.
            default:
                await _inputDispatcher.ScrollAsync(-delta, false, cancellationToken);
                break;
        }

        return ActivityExecutionResult.None;
    }

    /// <summary>
    /// Sends a key chord, first focusing the target or activating the window when the activity
    /// names one.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteHotkeyAsync(RuntimeActivityDescriptor activity, CancellationToken cancellationToken)
    {
        IReadOnlyList<ushort> keys = ParseHotkeyKeys(activity);
        if (keys.Count == 0)
        {
            throw new InvalidOperationException("Hotkey activity did not include any keys.");
        }

        // Global system/shell shortcuts must reach the focused surface as-is.
        if (KeyboardTargetPolicy.IsSystemChord(keys)
            || KeyboardTargetPolicy.IsShellDismiss(
                keys, activity.SelectorParts.FirstOrDefault(part => part.Enabled && part.Key == "process_name")?.Value))
        {
            // System and shell-dismiss chords bypass targeting and are sent to whatever surface
            // currently has focus; the process name comes from the first enabled process_name
            // selector part.
            await _inputDispatcher.SendChordAsync(keys, cancellationToken);
            return ActivityExecutionResult.None;
        }

        // Targeting is tried in order of precision: selector or coordinates first, else window
        // title only, else the chord goes to the current foreground.
        if (!string.IsNullOrWhiteSpace(activity.Selector)
            || activity.SelectorParts.Count > 0
            || activity.Coordinates is not null)
        {
            ResolvedTarget target = await ResolveTargetAsync(activity, true, cancellationToken);
            TargetFocusResult focus = await _targetFocusService.FocusAsync(ResolvePoint(target), cancellationToken);
            _logger.Log(focus.Success ? AppLogLevel.Info : AppLogLevel.Warning, $"Hotkey target focus attempted={focus.Attempted}, success={focus.Success}, controlType={focus.ControlType ?? "unknown"}.");
            if (!focus.Success)
            {
                throw new InvalidOperationException("Unable to focus the resolved hotkey target.");
            }
        }
        else if (!string.IsNullOrWhiteSpace(activity.WindowTitle))
        {
            WindowActivationResult activation = await _windowManager.ActivateWindowAsync(activity.WindowTitle, cancellationToken);
            if (!activation.Success)
            {
                throw new InvalidOperationException($"Unable to activate hotkey window: {activation.FailureReason}");
            }
        }

        await _inputDispatcher.SendChordAsync(keys, cancellationToken);
        return ActivityExecutionResult.None;
    }

    /// <summary>
    /// Waits duration ms, 1000 when unset; negatives become zero and there is no upper cap, unlike
    /// the clamped delays elsewhere.
    /// </summary>
    private static async Task<ActivityExecutionResult> ExecuteDelayAsync(RuntimeActivityDescriptor activity, CancellationToken cancellationToken)
    {
        await Task.Delay(Math.Max(0, GetInt(activity, "duration") ?? 1000), cancellationToken);
        return ActivityExecutionResult.None;
    }

    private async Task<ActivityExecutionResult> ExecuteGetElementAsync(
        RuntimeActivityDescriptor activity,
        RuntimeExecutionScope scope,
        CancellationToken cancellationToken)
    {
        ResolvedTarget target = await ResolveTargetAsync(activity, true, cancellationToken);
        // Reads the named attribute, text by default, from the resolved element and optionally
        // stores it in a variable.
        return WriteVariableIfRequested(activity, scope, ExtractElementAttribute(target.Element!, GetString(activity, "attribute") ?? "text"));
    }

    private async Task<ActivityExecutionResult> ExecuteReadTextAsync(
        RuntimeActivityDescriptor activity,
        RuntimeExecutionScope scope,
        CancellationToken cancellationToken)
    {
        // The source name is trimmed and lowercased, so " OCR " selects the ocr branch; unknown
        // sources throw.
        var source = (GetString(activity, "source") ?? "element").Trim().ToLowerInvariant();
        string result = source switch
        {
            "ocr" => (await ReadOcrAsync(activity, cancellationToken)).Text,
            "clipboard" => await RunStaAsync(() => System.Windows.Forms.Clipboard.ContainsText()
                ? System.Windows.Forms.Clipboard.GetText()
                : string.Empty, cancellationToken),
            "element" => ExtractElementAttribute(
                (await ResolveTargetAsync(activity, true, cancellationToken)).Element!,
                GetString(activity, "attribute") ?? "text"),
            _ => throw new NotSupportedException($"Read Text source '{source}' is not implemented in the C# runtime yet.")
        };
        // ResultText is set on the returned result even when no output variable was requested.
        return WriteVariableIfRequested(activity, scope, result) with { ResultText = result };
    }

    /// <summary>
    /// Polls the target until it appears, becomes enabled or disappears, failing with the last
    /// error seen once the deadline passes.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteWaitElementAsync(RuntimeActivityDescriptor activity, CancellationToken cancellationToken)
    {
        int timeoutMs = Math.Max(0, GetInt(activity, "timeout") ?? 30_000);
        // Polling never runs faster than every 50 ms; timeout defaults to 30 seconds and a
        // negative one becomes zero.
        int pollMs = Math.Max(50, GetInt(activity, "pollIntervalMs") ?? 200);
        string waitFor = (GetString(activity, "waitFor") ?? "visible").Trim().ToLowerInvariant();
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs);
        string? lastError = null;

        // The first attempt runs before the deadline is checked, so a timeout of zero still gets one
        // resolution attempt. Each attempt can itself retry for the resolver's own timeout, so real
        // waits can run past timeoutMs.
        for (bool first = true; first || DateTimeOffset.UtcNow <= deadline; first = false)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Only RuntimeTargetResolutionException becomes null here; other resolution
                // failures, such as a desktop-level hit or failed window activation, land in the
                // catch below and are kept as lastError.
                ResolvedTarget? target = await TryResolveTargetAsync(activity, cancellationToken);
                // Coordinates alone count as existing, and without an element the enabled check
                // simply equals existence.
                bool exists = target is not null && (target.Element is not null || target.Coordinates is not null);
                bool enabled = target?.Element?.IsEnabled ?? exists;

                // Any waitFor value other than hidden or enabled, including the default visible,
                // is satisfied by existence alone.
                if (waitFor == "hidden")
                {
                    if (!exists)
                    {
                        return ActivityExecutionResult.None;
                    }
                }
                else if (waitFor == "enabled")
                {
                    if (exists && enabled)
                    {
                        return ActivityExecutionResult.None;
                    }
                }
                else if (exists)
                {
                    return ActivityExecutionResult.None;
                }
            }
            catch (Exception exception)
            {
                // Errors are swallowed so polling continues; only the latest message is reported
                // if the wait times out.
                lastError = exception.Message;
            }

            await Task.Delay(pollMs, cancellationToken);
        }

        throw new InvalidOperationException(lastError is null
            ? $"Wait Element timeout after {timeoutMs}ms"
            : $"Wait Element timeout after {timeoutMs}ms ({lastError})");
    }

    /// <summary>
    /// Resolves an activity's selector to an element or coordinates, activating windows along the
    /// way and retrying briefly while nothing matches.
    /// </summary>
    private async Task<ResolvedTarget> ResolveTargetAsync(RuntimeActivityDescriptor activity, bool requireTarget, CancellationToken cancellationToken)
    {
        var criteria = _selectorParser.ToCriteria(_selectorParser.Parse(activity.Selector, activity.SelectorParts).Definition);
        // A target whose recorded window class is the desktop or a shell flyout, or whose process
        // is a transient shell process, is treated as a shell surface: title activation is
        // skipped, coordinate fallback is off and the retry window is longer.
        bool shellSurface = (criteria.TryGetValue("window_class", out var capturedClass)
                && (DesktopElementContext.IsDesktopClass(capturedClass) || Win32WindowManager.IsShellFlyoutClass(capturedClass)))
            || (criteria.TryGetValue("process_name", out var capturedProcess) && DesktopElementContext.IsTransientShellProcess(capturedProcess));
        if (!shellSurface && !string.IsNullOrWhiteSpace(activity.WindowTitle))
        {
            WindowActivationResult activation = await _windowManager.ActivateWindowAsync(activity.WindowTitle, cancellationToken);
            if (!activation.Success)
            {
                // The target is resolved by its own selector below, so a failed
                // title activation must not hard-block element actions.
                if (activity.Type is "click" or "type" or "hotkey")
                {
                    _logger.Log(AppLogLevel.Warning, $"Target window activation was not confirmed; continuing with selector resolution. window={SanitizeWindowIdentity(activity.WindowTitle)}.");
                }
                else
                {
                    throw new InvalidOperationException($"Unable to activate target window '{activity.WindowTitle}': {activation.FailureReason}");
                }
            }
        }

        var request = new TargetRequest(
            activity.Type,
            activity.Selector,
            activity.SelectorParts,
            activity.WindowTitle,
            activity.PolicyMode,
            activity.Coordinates,
            requireTarget,
            activity.AllowCoordinateFallback && !shellSurface);
        // Retry budget defaults to 1500 ms, or 4000 ms on shell surfaces, and any explicit timeout
        // is clamped to 0..30000 ms.
        int timeoutMs = Math.Clamp(GetInt(activity, "timeout") ?? (shellSurface ? 4_000 : 1_500), 0, 30_000);
        DateTimeOffset deadline = DateTimeOffset.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            try
            {
                ResolvedTarget resolved = await _targetingService.ResolveAsync(request, cancellationToken);
                // A hit on the desktop window itself is rejected before any input is sent, since
                // clicking or typing there would not reach the recorded control.
                if (resolved.Element is { } resolvedElement
                    && DesktopElementContext.IsDesktopClass(resolvedElement.WindowClass)
                    && resolvedElement.WindowHandle != 0 && resolvedElement.Handle.ToInt64() == resolvedElement.WindowHandle)
                {
                    throw new InvalidOperationException("The selector resolved to the desktop itself, not the recorded control. Choose the target again. No input was sent.");
                }
                // Foreground the chosen element's actual window so the click can
                // land even when the selected window title has drifted.
                if (resolved.Element is { } owner && owner.WindowHandle != 0
                    && !DesktopElementContext.IsDesktopClass(owner.WindowClass)
                    && !Win32WindowManager.IsShellFlyoutClass(owner.WindowClass))
                {
                    WindowActivationResult elementActivation = await _windowManager.ActivateResolvedWindowAsync(owner.WindowHandle, owner.WindowTitle, cancellationToken);
                    if (!elementActivation.Success)
                    {
                        throw new InvalidOperationException($"Resolved target window could not be activated. {elementActivation.FailureReason} No input was sent.");
                    }
                }
                return resolved;
            }
            catch (RuntimeTargetResolutionException exception)
            when (exception.Resolution?.CandidateCount < 2 && DateTimeOffset.UtcNow < deadline)
            {
                await Task.Delay(100, cancellationToken);
            }
        }
    }

    /// <summary>
    /// Returns null instead of throwing when resolution fails with
    /// RuntimeTargetResolutionException; any other exception still propagates.
    /// </summary>
    private async Task<ResolvedTarget?> TryResolveTargetAsync(RuntimeActivityDescriptor activity, CancellationToken cancellationToken)
    {
        try
        {
            return await ResolveTargetAsync(activity, true, cancellationToken);
        }
        catch (RuntimeTargetResolutionException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the runtime descriptor from an activity's JSON, accepting several alternate property
    /// names and substituting scope variables into the selector and window title.
    /// </summary>
    private RuntimeActivityDescriptor DescribeActivity(JsonElement activity, RuntimeExecutionScope scope)
    {
        JsonElement properties = GetProperties(activity);
        string type = NormalizeActivityType(FirstNonEmpty(TryGetString(activity, "type"), TryGetString(activity, "activityType"), TryGetString(activity, "kind"), TryGetString(properties, "type")) ?? string.Empty);
        string rawSelector = ResolveVariables(FirstNonEmpty(TryGetString(properties, "selector"), TryGetString(properties, "targetSelector"), TryGetString(properties, "desktopSelector"), TryGetString(activity, "selector")), scope.Variables) ?? string.Empty;
        var selectorParts = ParseSelectorParts(properties);
        string resolvedSelector = rawSelector;
        // The coordinates engine drops both the selector and its parts so only the recorded point
        // can be used for targeting.
        if (TryGetString(properties, "selectorEngine") == "coordinates")
        {
            resolvedSelector = string.Empty;
            selectorParts = Array.Empty<SelectorPart>();
        }
        SelectorParseResult selectorResult = _selectorParser.Parse(resolvedSelector, selectorParts);
        // The window title falls back to the enclosing scope's title, which is how children of an
        // app scope inherit the activated window.
        string windowTitle = ResolveVariables(FirstNonEmpty(TryGetString(properties, "windowTitle"), TryGetString(properties, "window_title"), TryGetString(properties, "title"), TryGetString(activity, "windowTitle"), scope.WindowTitle), scope.Variables) ?? string.Empty;
        ScreenPoint? coordinates = ParseCoordinates(properties);
        // A recorded point of (0, 0) under a selector-based engine is treated as never captured
        // and discarded, unless allowCoordinateFallback is set.
        bool coordinatesAppearMissing = coordinates is { X: 0, Y: 0 } &&
            TryGetString(properties, "selectorEngine") is "selector" or "uia" or "auto";
        if (coordinatesAppearMissing && !GetBoolean(properties, "allowCoordinateFallback"))
            coordinates = null;

        // Display name falls back to label and then to the type; the custom name is empty when
        // neither customName nor name is set; the window title from properties wins over one
        // carried in the selector.
        return new RuntimeActivityDescriptor(
            type,
            FirstNonEmpty(TryGetString(activity, "defaultName"), TryGetString(activity, "label"), type) ?? type,
            FirstNonEmpty(TryGetString(activity, "customName"), TryGetString(activity, "name")) ?? string.Empty,
            FirstNonEmpty(windowTitle, selectorResult.Definition.WindowTitle) ?? string.Empty,
            resolvedSelector,
            selectorResult.Definition.Parts,
            ParsePolicyMode(properties),
            coordinates,
            GetBoolean(properties, "allowCoordinateFallback"),
            activity,
            properties,
            ExtractChildActivities(activity));
    }
}
