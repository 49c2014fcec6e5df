/*
 * Validates a tree of JSON activity definitions before a run and executes single activities
 * against a shared runtime scope. Validation walks children and the then, else, try and catch
 * branch arrays, tracking loop and browser nesting depth, and throws before any activity has run.
 * Executors read properties through Value and RequiredValue, which replace {{name}} tokens with
 * scope variables, and most publish their result through WriteVariableIfRequested. List and
 * dictionary activities keep their collection as JSON text in a scope variable, parse it on each
 * call and write it back after a change. A browser scope starts a browser, navigates, runs its
 * children with the browser attached to the scope, then disposes it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Windows.Automation;
using System.Xml.Linq;
using ClosedXML.Excel;
using MailKit;
using MailKit.Net.Smtp;
using MailKit.Net.Imap;
using MailKit.Net.Pop3;
using MailKit.Security;
using Microsoft.Data.Sqlite;
using MimeKit;
using OpenQA.Selenium;
using EvdeTix.Desktop.Contracts;
using EvdeTix.Desktop.Selectors;
using EvdeTix.Desktop.Transport;

namespace EvdeTix.Desktop.Runtime;

public sealed partial class WorkflowRuntimeHost
{
    /// <summary>
    /// One client shared by all workflow HTTP activities: no proxy, redirects are not followed,
    /// every supported compression is decoded, connecting is capped at 10 seconds, and pooled
    /// connections are replaced every 10 minutes.
    /// </summary>
    private static readonly HttpClient WorkflowHttp = new(new SocketsHttpHandler
    {
        Proxy = null,
        UseProxy = false,
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.All,
        ConnectTimeout = TimeSpan.FromSeconds(10),
        PooledConnectionLifetime = TimeSpan.FromMinutes(10),
    })
    {
        // The client timeout is infinite, so a request ends only when it completes or when the
        // caller's cancellation token fires.
        Timeout = Timeout.InfiniteTimeSpan,
    };

    private readonly IElementActionService _elementActions;
    /// <summary>
    /// Matches a {{ name }} token with optional inner whitespace; the name starts with a letter or
    /// underscore and has at most 80 characters of letters, digits, underscores or hyphens. For
    /// example "{{ user_id }}" captures "user_id", while "{{9x}}" is left as plain text. The 100 ms
    /// limit makes a slow match throw instead of running on.
    /// </summary>
    private static readonly Regex VariableToken = new(
        "\\{\\{\\s*(?<name>[A-Za-z_][A-Za-z0-9_\\-]{0,79})\\s*\\}\\}",
        RegexOptions.CultureInvariant,
        TimeSpan.FromMilliseconds(100));
    /// <summary>
    /// Key names are looked up case-insensitively, so "Ctrl" and "CTRL" give the same code.
    /// </summary>
    private static readonly Dictionary<string, ushort> VirtualKeyMap =
        new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase)
        {
            ["ctrl"] = 0x11, ["shift"] = 0x10, ["alt"] = 0x12, ["win"] = 0x5B,
            ["enter"] = 0x0D, ["esc"] = 0x1B, ["tab"] = 0x09, ["space"] = 0x20,
            ["backspace"] = 0x08, ["delete"] = 0x2E, ["insert"] = 0x2D, ["home"] = 0x24,
            ["end"] = 0x23, ["pageup"] = 0x21, ["pagedown"] = 0x22, ["up"] = 0x26,
            ["down"] = 0x28, ["left"] = 0x25, ["right"] = 0x27, ["application"] = 0x5D,
        };
    private readonly SelectorTargetingService _targetingService;
    private readonly IInputDispatcher _inputDispatcher;
    private readonly IWindowManager _windowManager;
    private readonly ITargetFocusService _targetFocusService;
    private readonly IAppLogger _logger;
    private readonly IOfflineOcrModule _ocrModule;
    private readonly IWorkflowBrowserFactory _browserFactory;

    /// <summary>
    /// Decides whether an element activity goes to the browser instead of desktop automation. For
    /// example, a click with no selectorEngine (read as "auto"), no selector parts and the selector
    /// "#submit" returns true, while the same click with a selector starting "uia:" returns false.
    /// </summary>
    private static bool BrowserTarget(RuntimeActivityDescriptor activity)
    {
        // These types only make sense in a page, so they are always routed to the browser.
        if (activity.Type is "navigate_url" or "browser_action" or "find_elements" or "extract_table" or "upload_file" or "wait_download") return true;
        // Any other type that is not an element interaction never uses the browser.
        if (activity.Type is not ("set_value" or "read_text" or "set_checked" or "select_item" or "get_element" or "click" or "hover" or "type" or "scroll" or "hotkey" or "wait_element")) return false;
        // System chords go to the operating system, not to the page.
        if (activity.Type == "hotkey" && KeyboardTargetPolicy.IsSystemChord(ParseHotkeyKeys(activity))) return false;
        // A read_text without a source falls through to the engine check; clipboard or ocr sources
        // stay off the browser.
        if (activity.Type == "read_text" && GetString(activity, "source") is string source && source != "element") return false;
        var engine = GetString(activity, "selectorEngine") ?? "auto";
        // With "auto" or "selector", only a plain selector string counts as a browser target;
        // structured selector parts or a "uia:" prefix mean a desktop element.
        return engine == "browser" || ((engine is "auto" or "selector") && activity.SelectorParts.Count == 0
                                      && !activity.Selector.StartsWith("uia:", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Defaults are the "edge" browser and the "default" profile. incognito and headless are read
    /// as raw booleans, without variable substitution.
    /// </summary>
    private async Task<ActivityExecutionResult> ExecuteBrowserScopeAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, Func<RuntimeExecutionNotification, Task> notify, CancellationToken token)
    {
        var options = new WorkflowBrowserOptions(Value(activity, scope, "browser", "edge"), GetBoolean(activity, "incognito"), Value(activity, scope, "driverPath"),
            Value(activity, scope, "browserPath"), Value(activity, scope, "profileName", "default"), GetBoolean(activity, "headless"), Value(activity, scope, "downloadDirectory"));
        // The browser exists from here on, so every later step is inside the try block that
        // disposes it.
        var browser = await _browserFactory.StartAsync(options, token);
        try
        {
            // The url is resolved inside the try, so a missing url still disposes the browser that
            // was just started.
            await browser.ExecuteAsync(new WorkflowBrowserRequest("navigate_url", new Dictionary<string, string> { ["url"] = RequiredValue(activity, scope, "url") }), token);
            // Children see the browser only through the derived scope; the caller's scope is left
            // without it.
            await ExecuteActivitiesAsync(activity.Children, scope.WithBrowser(browser), notify, token);
            return ActivityExecutionResult.None;
        }
        finally { if (browser is not null) await browser.DisposeAsync(); }
    }

    /// <summary>
    /// Type names are matched case-insensitively. Validation compares each normalized type against
    /// this set and rejects the whole workflow if any enabled activity is missing from it.
    /// </summary>
    public static IReadOnlySet<string> SupportedActivityTypes { get; } = new HashSet<string>(new[]
    {
        "click", "type", "hotkey", "wait_seconds", "wait_until_time", "comment", "log", "if", "switch",
        "loop", "break", "continue", "foreach_row", "set_variable", "launch_app", "app", "app_scope", "release_target", "open_application",
        "invoke_macro", "open_url", "open_browser",
        "capture_window", "navigate_url", "browser_action", "find_elements", "extract_table", "upload_file", "wait_download",
        "set_value", "read_text", "set_checked", "select_item", "ocr_screenshot", "get_element", "click_relative", "image_template",
        "play_sound", "hover", "scroll", "wait_element", "window_state", "close_app", "wait_for_input", "parse_data", "math_operation", "get_env", "read_file",
        "write_file", "list_files", "file_operation", "excel_read", "excel_write", "list_worksheets", "csv_read", "csv_write", "clipboard_get", "clipboard_set",
        "send_email", "receive_email", "string_operation", "regex", "try_catch", "rethrow", "get_exception_info", "new_disposable_mutex", "os_session_state",
        "list_add_item", "list_remove_item", "list_get_item", "list_length", "list_contains", "list_clear",
        "dict_set_key", "dict_get_key", "dict_remove_key", "dict_get_keys", "dict_contains_key",
        "get_date", "get_unix_time", "format_date", "generate_text", "get_text_info", "join_text", "gui_automation", "mouse_action", "window_operation",
        "find_image", "click_image", "sql", "csv_operation", "http_request", "download_url", "upload_file_http", "graphql_query",
        "smtp_email", "imap_email", "pop3_email", "encrypt_data", "decrypt_data", "generate_hash", "rsa_key", "x509_certificate", "rsa_pss",
        "key_exchange", "crypto_validation", "totp", "scp", "delete_directory", "copy_directory", "dictionary_from_expression", "delete_item",
        "read_text_file", "write_text_file", "append_text_file",
        "delay", "breakpoint", "invoke_workflow", "get_credential", "for_each_row", "json_operation", "database_query", "read_email",
        "datetime_now", "datetime_add", "datetime_parse", "datetime_diff", "datetime_format",
        "datatable_create", "datatable_add_row", "datatable_get_row", "datatable_get_cell", "datatable_set_cell", "datatable_filter", "datatable_sort",
        "drag_drop", "clipboard", "wait_window", "focus_window", "window_action", "close_application", "run_command", "run_script",
        "message_box", "input_dialog", "screenshot"
    }, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Runs over the whole tree before execution and throws at the first problem, so a workflow
    /// either passes completely or runs nothing. loopDepth counts enclosing loops, and browserDepth
    /// counts enclosing Open Browser scopes since the nearest application scope.
    /// </summary>
    private void ValidateSupportedActivities(IReadOnlyList<JsonElement> activities, int loopDepth = 0, int browserDepth = 0)
    {
        foreach (var activity in activities)
        {
            // A disabled activity is skipped together with its children and branches, so their
            // contents are never checked.
            if (GetBoolean(activity, "isDisabled")) continue;
            if (activity.TryGetProperty("enabled", out var enabled) && enabled.ValueKind == JsonValueKind.False) continue;
            // The type comes from the first non-empty of type, activityType, kind, or type inside
            // the properties, and is then normalized.
            var type = NormalizeActivityType(FirstNonEmpty(TryGetString(activity, "type"), TryGetString(activity, "activityType"), TryGetString(activity, "kind"),
                TryGetString(GetProperties(activity), "type")) ?? "");
            if (!SupportedActivityTypes.Contains(type)) throw new NotSupportedException($"Activity '{FirstNonEmpty(TryGetString(activity, "customName"), TryGetString(activity, "defaultName"), type)}' ({type}) is not supported by this Station runtime. No activities were executed. Disable or replace it before running.");
            var properties = GetProperties(activity);
            // The timeout must be a JSON number that fits an int, from 0 to 3,600,000 ms (one
            // hour). A string "5000" fails the kind check and 1.5 fails TryGetInt32.
            if (properties.TryGetProperty("executionTimeoutMs", out var timeout) && (timeout.ValueKind != JsonValueKind.Number || !timeout.TryGetInt32(out var milliseconds) || milliseconds is < 0 or > 3_600_000))
                throw new ArgumentException("Execution timeout must be an integer from 0 to 3,600,000 ms. No activities were executed.");
            if (type == "navigate_url" && properties.TryGetProperty("waitForLoad", out var waitForLoad) && waitForLoad.ValueKind == JsonValueKind.False)
                throw new NotSupportedException("Non-waiting navigation is not connected. Enable navigation waiting. No activities were executed.");
            if (type == "wait_for_input" && !GetBoolean(properties, "useStationPanel") && properties.TryGetProperty("proSchema", out var schema) && schema.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                throw new NotSupportedException("Wait For Input custom forms are not connected. Use the Station response panel. No activities were executed.");
            if (type == "wait_for_input" && !GetBoolean(properties, "useStationPanel") && properties.TryGetProperty("triggers", out var triggers)
                && new[] { "hotkey", "keypress", "mouse", "windowFocus" }.Any(name => triggers.TryGetProperty(name, out var trigger) && GetBoolean(trigger, "enabled")))
                throw new NotSupportedException("Wait For Input currently uses the Station input panel. Disable legacy global triggers before running. No activities were executed.");
            if (type == "parse_data" && TryGetString(properties, "format") is { } format && format is not ("json" or "xml"))
                throw new NotSupportedException("Parse Data supports JSON and XML. No activities were executed.");
            // Keys are parsed through a root scope built from null, not through the run's scope.
            if (type == "hotkey" && ParseHotkeyKeys(DescribeActivity(activity, RuntimeExecutionScope.CreateRoot(null))).Count == 0)
                throw new ArgumentException("Choose at least one key for the shortcut. No activities were executed.");
            var selectorEngine = TryGetString(properties, "selectorEngine")?.ToLowerInvariant();
            // Page-only types, and any activity that asks for the browser engine, need an
            // enclosing Open Browser.
            if ((type is "navigate_url" or "browser_action" or "find_elements" or "extract_table" or "upload_file" or "wait_download" || selectorEngine == "browser") && browserDepth == 0)
                throw new ArgumentException("Browser actions must be inside Open Browser. No activities were executed.");
            // Element activities accept only the listed engines; "ocr" is allowed for click only.
            if (type is ("click" or "hover" or "type" or "scroll" or "get_element" or "wait_element" or "read_text") && selectorEngine is not (null or "auto" or "selector" or "coordinates" or "uia" or "browser")
                && !(type == "click" && selectorEngine == "ocr"))
                throw new NotSupportedException($"Target method '{selectorEngine}' is not connected to the Station workflow runtime. No activities were executed.");
            if (type == "set_variable" && TryGetString(properties, "valueType") == "expression")
                throw new NotSupportedException("Set Variable expressions are not supported. No activities were executed. Use static/interpolated values or Math Operation.");
            if ((type == "click" && selectorEngine == "ocr") || (type == "read_text" && TryGetString(properties, "source") == "ocr")) ValidateOcrConfiguration(activity, type);
            if (type == "read_text" && TryGetString(properties, "source") is { } source && source is not ("element" or "clipboard" or "ocr"))
                throw new NotSupportedException($"Read Text source '{source}' is not supported. No activities were executed.");
            // Only loop and for_each_row raise loopDepth, so break or continue is accepted only
            // under one of those two types.
            if (type is "break" or "continue" && loopDepth == 0)
                throw new InvalidOperationException($"{type} must be inside a loop. No activities were executed.");
            if (type == "try_catch" && TryGetString(properties, "catchAction") == "goto")
                throw new NotSupportedException("Go To Activity needs a destination and is unavailable. No activities were executed.");
            var childLoopDepth = loopDepth + (type is "loop" or "for_each_row" ? 1 : 0);
            // Application scopes reset browserDepth to 0, so a browser action inside an app scope
            // that is itself inside Open Browser is rejected. Open Browser adds one level for its
            // children.
            ValidateSupportedActivities(ExtractChildActivities(activity), childLoopDepth,
                type is "app" or "app_scope" or "open_application" ? 0 : browserDepth + (type == "open_browser" ? 1 : 0));
            // Branch arrays are read from the activity itself and keep the current depths; the
            // owning activity's type does not raise them.
            foreach (var name in new[] { "thenBranch", "elseBranch", "tryBlock", "catchBlock" })
                if (TryGetArray(activity, name, out var branch)) ValidateSupportedActivities(branch, loopDepth, browserDepth);
        }
    }
    /// <summary>
    /// When the property is missing the fallback is used, and the fallback also goes through
    /// {{variable}} substitution.
    /// </summary>
    private static string Value(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, string key, string fallback = "")
    => ResolveVariables(GetString(activity, key) ?? fallback, scope.Variables);

    /// <summary>
    /// Whitespace-only values count as missing, and the message names the activity type and the
    /// key.
    /// </summary>
    private static string RequiredValue(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, string key)
    {
        var value = Value(activity, scope, key);
        if (string.IsNullOrWhiteSpace(value)) throw new InvalidOperationException(activity.Type + ": " + key + " is required.");
        return value;
    }

    private ActivityExecutionResult ExecuteLog(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope)
    {
        // The level is matched after lower-casing, so "Warning" and "WARNING" both work; any other
        // name throws before anything is logged.
        var level = Value(activity, scope, "level", "info").ToLowerInvariant() switch
        {
            "debug" => AppLogLevel.Debug,
            "info" => AppLogLevel.Info,
            "warning" => AppLogLevel.Warning,
            "error" => AppLogLevel.Error,
            _ => throw new InvalidOperationException("Unknown log level."),
        };
        var message = Value(activity, scope, "message");
        _logger.Log(level, message);
        // Returns the message as output but writes no variable.
        return new ActivityExecutionResult(null, message);
    }

    private static ActivityExecutionResult ExecuteSetVariable(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope)
    {
        var name = RequiredValue(activity, scope, "variableName");
        // Only "static" and "random" are handled; any other value type, "expression" included,
        // throws here, as it also does during validation.
        var type = Value(activity, scope, "valueType", "static");
        var value = type switch
        {
            "static" => Value(activity, scope, "value"),
            "random" when int.TryParse(Value(activity, scope, "min", "0"), out var minimum)
                && int.TryParse(Value(activity, scope, "max", "100"), out var maximum)
                && minimum <= maximum => Random.Shared.NextInt64(minimum, maximum + 1L).ToString(CultureInfo.InvariantCulture),
            "random" => throw new InvalidOperationException("Random bounds must be integers with min <= max."),
            _ => throw new NotSupportedException("Set Variable expressions are not supported. Use a static value with {{variable}} substitution or Math Operation."),
        };
        // The variable is written into the live scope and also reported as a RuntimeVariableWrite.
        scope.Variables[name] = value;
        return new ActivityExecutionResult(new RuntimeVariableWrite(name, value), value);
    }

    private static ActivityExecutionResult ExecuteMath(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope)
    {
        // After substitution, a result that is itself a variable name is replaced by that
        // variable's value. For example operand1 "total" with total = "12.5" reads as 12.5. The
        // text is parsed with invariant culture, so "1,5" fails.
        double Number(string key)
        {
            var raw = Value(activity, scope, key);
            if (scope.Variables.TryGetValue(raw, out var variable)) raw = variable ?? string.Empty;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
                throw new InvalidOperationException(key + " must be a finite number.");
            return value;
        }
        var operation = Value(activity, scope, "operation", "add");
        var left = Number("operand1");
        // Unary operations never read operand2, so it may be left empty for them.
        var right = new[] { "round", "floor", "ceil", "abs" }.Contains(operation) ? 0 : Number("operand2");
        var result = operation switch
        {
            "add" => left + right,
            "subtract" => left - right,
            "multiply" => left * right,
            "divide" => right == 0 ? throw new DivideByZeroException() : left / right,
            "modulo" => right == 0 ? throw new DivideByZeroException() : left % right,
            "power" => Math.Pow(left, right),
            "round" => Math.Round(left, MidpointRounding.AwayFromZero),
            "floor" => Math.Floor(left),
            "ceil" => Math.Ceiling(left),
            "abs" => Math.Abs(left),
            _ => throw new InvalidOperationException($"Unknown math operation '{operation}'."),
        };
        // Overflow such as 1e308 * 10 gives infinity and is rejected here, as is NaN from Math.Pow
        // with a negative base and a fractional exponent.
        if (!double.IsFinite(result)) throw new InvalidOperationException("Math result is not finite.");
        // The "R" format keeps the full double value, so a later parse gives back the same number.
        return WriteVariableIfRequested(activity, scope, result.ToString("R", CultureInfo.InvariantCulture));
    }

    private static ActivityExecutionResult ExecuteEnvironment(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope)
    {
        var name = RequiredValue(activity, scope, "envName");
        switch (Value(activity, scope, "action", "get"))
        {
            case "get":
                return WriteVariableIfRequested(activity, scope, Environment.GetEnvironmentVariable(name) ?? string.Empty);
            case "set":
                // The change affects this process and anything it starts afterwards, not the
                // user's or the machine's environment.
                Environment.SetEnvironmentVariable(name, Value(activity, scope, "value"), EnvironmentVariableTarget.Process);
                return ActivityExecutionResult.None;
            default:
                throw new InvalidOperationException("Unknown environment action.");
        }
    }

    private static async Task<ActivityExecutionResult> ExecuteReadFileAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        // Encoding names are matched exactly and case-sensitively. The UTF-8 decoder is built to
        // throw on invalid bytes rather than replace them.
        var encoding = Value(activity, scope, "encoding", "utf-8") switch
        {
            "utf-8" => new UTF8Encoding(false, true),
            "ascii" => Encoding.ASCII,
            "utf-16" => Encoding.Unicode,
            _ => throw new InvalidOperationException("Unsupported file encoding.")
        };
        return WriteVariableIfRequested(activity, scope, await File.ReadAllTextAsync(RequiredValue(activity, scope, "filePath"), encoding, token));
    }

    private static async Task<ActivityExecutionResult> ExecuteWriteFileAsync(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        var path = RequiredValue(activity, scope, "filePath");
        var content = Value(activity, scope, "content");
        switch (Value(activity, scope, "mode", "overwrite"))
        {
            // Both modes write UTF-8 without a byte order mark; append creates the file if it does
            // not exist.
            case "overwrite": await File.WriteAllTextAsync(path, content, new UTF8Encoding(false), token); break;
            case "append": await File.AppendAllTextAsync(path, content, new UTF8Encoding(false), token); break;
            default: throw new InvalidOperationException("Unknown file write mode.");
        }
        return ActivityExecutionResult.None;
    }

    private static ActivityExecutionResult ExecuteListFiles(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        var folder = RequiredValue(activity, scope, "folderPath");
        var files = new List<string>();
        // The filter defaults to "*.*". recursive is read from the raw properties without variable
        // substitution.
        foreach (var file in Directory.EnumerateFiles(folder, Value(activity, scope, "filter", "*.*"), GetBoolean(activity.Properties, "recursive") ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
        {
            // Cancellation is checked between files, so a long recursive listing can be stopped
            // part way.
            token.ThrowIfCancellationRequested();
            files.Add(file);
        }
        // Ordinal sorting gives the same order on every run; the variable gets a JSON array of the
        // paths as enumerated.
        files.Sort(StringComparer.Ordinal);
        return WriteVariableIfRequested(activity, scope, JsonSerializer.Serialize(files));
    }

    private static ActivityExecutionResult ExecuteData(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        string Boolean(bool value) => value ? "true" : "false";
        // JSON string values come back without quotes, other nodes as JSON text, and null as "".
        // For example "a" gives a, and 5 gives 5.
        static string Text(JsonNode? node) => node is JsonValue value && value.TryGetValue<string>(out var text) ? text : node?.ToJsonString() ?? "";
        // A missing or blank variable starts a new empty collection. Anything else is parsed with
        // a nesting limit of 32, so text that is not JSON throws.
        JsonNode Collection(string variable, bool array)
        {
            scope.Variables.TryGetValue(variable, out var current);
            if (string.IsNullOrWhiteSpace(current)) return array ? new JsonArray() : new JsonObject();
            return JsonNode.Parse(current, default, new JsonDocumentOptions { MaxDepth = 32 })!;
        }
        // Writes the changed collection back as compact JSON, both into the scope and as a
        // reported write.
        ActivityExecutionResult Store(string variable, JsonNode node)
        {
            var json = node.ToJsonString();
            scope.Variables[variable] = json;
            return new ActivityExecutionResult(new RuntimeVariableWrite(variable, json), json);
        }
        if (activity.Type == "string_operation")
        {
            var input = Value(activity, scope, "input");
            var operation = Value(activity, scope, "operation", "concat");
            string output;
            switch (operation)
            {
                case "concat":
                    output = input + Value(activity, scope, "append");
                    break;
                case "length":
                    output = input.Length.ToString(CultureInfo.InvariantCulture);
                    break;
                case "substring":
                    {
                        var start = IntegerValue(activity, scope, "start");
                        // length defaults to 10. Comparing against input.Length - start avoids
                        // overflowing start + length. For example "hello" with start 2 and length
                        // 10 throws, because 10 > 3.
                        var length = IntegerValue(activity, scope, "length", 10);
                        if (start > input.Length || length > input.Length - start) throw new ArgumentOutOfRangeException(nameof(length), "Substring must stay inside the input.");
                        output = input.Substring(start, length);
                        break;
                    }
                case "uppercase":
                    output = input.ToUpperInvariant();
                    break;
                case "lowercase":
                    output = input.ToLowerInvariant();
                    break;
                case "split":
                    {
                        var delimiter = Value(activity, scope, "delimiter", ",");
                        if (delimiter.Length == 0) throw new ArgumentException("Split delimiter must not be empty.");
                        // Empty entries are kept: "a,,b" gives ["a","","b"].
                        output = JsonSerializer.Serialize(input.Split(delimiter, StringSplitOptions.None));
                        break;
                    }
                case "replace":
                    {
                        var find = Value(activity, scope, "find");
                        if (find.Length == 0) throw new ArgumentException("Find text must not be empty.");
                        // Replacement is ordinal and case-sensitive and covers every occurrence.
                        output = input.Replace(find, Value(activity, scope, "replaceWith"), StringComparison.Ordinal);
                        break;
                    }
                case "trim":
                    output = input.Trim();
                    break;
                default:
                    throw new ArgumentException($"Unknown string operation '{operation}'.");
            }
            return WriteVariableIfRequested(activity, scope, output);
        }
        if (activity.Type == "regex")
        {
            // The pattern comes from the workflow, so the 250 ms limit bounds a slow match.
            var regex = new Regex(Value(activity, scope, "pattern"), RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(250));
            var input = Value(activity, scope, "input");
            var operation = Value(activity, scope, "operation", "match");
            switch (operation)
            {
                case "match":
                    // With no match the output is an empty string.
                    return WriteVariableIfRequested(activity, scope, regex.Match(input).Value);
                case "test":
                    return WriteVariableIfRequested(activity, scope, Boolean(regex.IsMatch(input)));
                case "replace":
                    return WriteVariableIfRequested(activity, scope, regex.Replace(input, Value(activity, scope, "replaceWith")));
                case "match_all":
                    var values = new List<string>();
                    foreach (Match match in regex.Matches(input))
                    {
                        // Cancellation is checked between matches, so a large input can be stopped
                        // part way.
                        token.ThrowIfCancellationRequested();
                        values.Add(match.Value);
                    }
                    return WriteVariableIfRequested(activity, scope, JsonSerializer.Serialize(values));
                default:
                    throw new ArgumentException("Unknown regex operation.");
            }
        }
        if (activity.Type.StartsWith("list_", StringComparison.Ordinal))
        {
            var variable = RequiredValue(activity, scope, "listVariable");
            // The variable must hold a JSON array; an object or scalar fails this cast.
            var list = (JsonArray)Collection(variable, true);
            // Checks that an index lies from 0 to Count - 1, so it fails on an empty list.
            int Index(string key)
            {
                var position = IntegerValue(activity, scope, key);
                if (position < 0 || position >= list.Count) throw new ArgumentOutOfRangeException(key);
                return position;
            }
            switch (activity.Type)
            {
                case "list_add_item":
                    // "end" appends and "start" prepends. An explicit index may equal Count, which
                    // appends.
                    var index = Value(activity, scope, "position", "end") switch { "end" => list.Count, "start" => 0, "index" => IntegerValue(activity, scope, "index"), _ => throw new ArgumentException("Unknown list position.") };
                    if (index > list.Count) throw new ArgumentOutOfRangeException(nameof(index));
                    // Items are always stored as JSON strings, even when the text looks like a
                    // number.
                    list.Insert(index, JsonValue.Create(Value(activity, scope, "item")));
                    break;
                case "list_remove_item":
                    switch (Value(activity, scope, "removeBy", "index"))
                    {
                        case "index":
                            list.RemoveAt(Index("index")); break;
                        case "first":
                            if (list.Count == 0) throw new ArgumentException("List is empty."); list.RemoveAt(0); break;
                        case "last":
                            if (list.Count == 0) throw new ArgumentException("List is empty."); list.RemoveAt(list.Count - 1); break;
                        case "value":
                            // Only the first item whose text equals itemToRemove is removed; when
                            // none matches, the list is stored unchanged.
                            var match = list.Select((item, i) => (item, i)).FirstOrDefault(pair => Text(pair.item) == Value(activity, scope, "itemToRemove"), (null, -1));
                            if (match.i >= 0) list.RemoveAt(match.i); break;
                        default: throw new ArgumentException("Unknown list remove mode.");
                    }
                    break;
                case "list_get_item":
                    // The reading cases return directly, so the stored list is not rewritten.
                    return WriteVariableIfRequested(activity, scope, Text(list[Index("index")]));
                case "list_length":
                    return WriteVariableIfRequested(activity, scope, list.Count.ToString(CultureInfo.InvariantCulture));
                case "list_contains":
                    return WriteVariableIfRequested(activity, scope, Boolean(list.Any(item => Text(item) == Value(activity, scope, "itemToCheck"))));
                case "list_clear":
                    list.Clear(); break;
                default: throw new ArgumentException("Unknown list activity.");
            }
            return Store(variable, list);
        }
        if (activity.Type.StartsWith("dict_", StringComparison.Ordinal))
        {
            var variable = RequiredValue(activity, scope, "dictVariable");
            // The variable must hold a JSON object; arrays fail this cast. Keys are compared as
            // JsonObject compares them.
            var dictionary = (JsonObject)Collection(variable, false);
            var key = Value(activity, scope, "key");
            switch (activity.Type)
            {
                case "dict_set_key":
                    // Setting an existing key replaces it; the value is always stored as a JSON
                    // string.
                    dictionary[key] = Value(activity, scope, "value");
                    break;
                case "dict_remove_key":
                    dictionary.Remove(key); break;
                case "dict_get_key":
                    // A missing key yields defaultValue, which itself defaults to "".
                    return WriteVariableIfRequested(activity, scope, dictionary.TryGetPropertyValue(key, out var found) ? Text(found) : Value(activity, scope, "defaultValue"));
                case "dict_get_keys":
                    // Keys are returned in the object's stored order.
                    return WriteVariableIfRequested(activity, scope, JsonSerializer.Serialize(dictionary.Select(pair => pair.Key)));
                case "dict_contains_key":
                    return WriteVariableIfRequested(activity, scope, Boolean(dictionary.ContainsKey(key)));
                default: throw new ArgumentException("Unknown dictionary activity.");
            }
            // Only set and remove reach here; reads return earlier without rewriting the variable.
            return Store(variable, dictionary);
        }
        throw new NotSupportedException("Unknown data activity '" + activity.Type + "'.");
    }

    /// <summary>
    /// Turns a token format such as "YYYY-MM-DD" into a .NET custom format, here "yyyy\-MM\-dd".
    /// Any letter outside a known token throws with its position, and every other character is
    /// escaped so it stays literal.
    /// </summary>
    private static string DateFormat(string format)
    {
        if (string.IsNullOrWhiteSpace(format)) throw new ArgumentException("Date format is required.");
        // Longer tokens are listed before shorter ones with the same letters, so "MMMM" is tried
        // before "MM" and "M". Single-letter tokens get a % prefix. Tokens are case-sensitive:
        // "hh" is the 12-hour clock, "HH" the 24-hour clock.
        var known = new Dictionary<string, string>(StringComparer.Ordinal) { ["YYYY"] = "yyyy", ["YY"] = "yy", ["MMMM"] = "MMMM", ["MMM"] = "MMM", ["MM"] = "MM", ["M"] = "%M", ["DD"] = "dd", ["D"] = "%d", ["HH"] = "HH", ["H"] = "%H", ["hh"] = "hh", ["h"] = "%h", ["mm"] = "mm", ["m"] = "%m", ["ss"] = "ss", ["s"] = "%s", ["SSS"] = "fff", ["Z"] = "zzz", ["A"] = "tt" };
        var result = new StringBuilder();
        for (var index = 0; index < format.Length;)
        {
            // The first listed key that matches at the current position wins. For example "Do"
            // matches "D", then "o" is a letter and throws.
            var token = known.Keys.FirstOrDefault(key => format.AsSpan(index).StartsWith(key, StringComparison.Ordinal));
            if (token is not null) { result.Append(known[token]); index += token.Length; continue; }
            if (char.IsLetter(format[index])) throw new ArgumentException($"Unsupported date format token at position {index}. Use YYYY, MM, DD, HH, mm, ss, SSS, Z or A.");
            // A slash or colon is escaped too, so it stays literal instead of becoming the
            // culture's date or time separator.
            result.Append('\\').Append(format[index++]); // Keep unknown punctuation distinct from tokens.
        }
        return result.ToString();
    }
}
