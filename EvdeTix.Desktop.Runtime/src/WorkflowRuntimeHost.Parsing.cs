/*
 * Turns loosely shaped workflow JSON into what the runtime host acts on: variable maps, activity
 * lists, selector parts, coordinates, policy modes, key codes, mouse buttons and trace data.
 * Lookups try several locations in a fixed order, usually a direct property, then a nested
 * "workflowData" object, then other fallbacks, and return an empty result when nothing matches.
 * Activity-level getters read the activity's Properties element before its Raw element. Scalar
 * readers accept strings, numbers and booleans interchangeably, so "5" and 5 both read as an int,
 * while key, date and variable lookups throw on input they cannot use.
 */
namespace EvdeTix.Desktop.Runtime;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using ClosedXML.Excel;
using Microsoft.Data.Sqlite;
using EvdeTix.Desktop.Selectors;
using EvdeTix.Desktop.Transport;

public sealed partial class WorkflowRuntimeHost
{
    /// <summary>
    /// Only the first source found is used, and sources are never merged: top-level "variables",
    /// then "workflowData.variables", then "variablesOverride". An override object maps each
    /// property name to its value's ToString, so nested objects arrive as JSON text.
    /// </summary>
    private static IReadOnlyDictionary<string, string> ExtractVariables(JsonElement payload)
    {
        if (TryGetArray(payload, "variables", out var direct)) return ToVariables(direct);
        if (payload.TryGetProperty("workflowData", out var workflowData) && TryGetArray(workflowData, "variables", out var nested))
            return ToVariables(nested);
        if (payload.TryGetProperty("variablesOverride", out var overrides))
        {
            if (overrides.ValueKind == JsonValueKind.Object) return overrides.EnumerateObject().ToDictionary(property => property.Name, property => property.Value.ToString(), StringComparer.OrdinalIgnoreCase);
            if (overrides.ValueKind == JsonValueKind.Array) return ToVariables(overrides.EnumerateArray().ToArray());
        }
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Disabled or unnamed entries are skipped. Names compare case-insensitively, so a later
    /// "Count" overwrites an earlier "count". A missing or empty value is seeded by type:
    /// {"name":"items","type":"list"} yields items = "[]", a dictionary yields "{}", and any other
    /// type keeps "".
    /// </summary>
    private static IReadOnlyDictionary<string, string> ToVariables(IReadOnlyList<JsonElement> variableElements)
    {
        var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in variableElements)
        {
            if (GetBoolean(item, "isDisabled")) continue;
            var name = TryGetString(item, "name");
            if (string.IsNullOrWhiteSpace(name)) continue;
            variables[name] = item.TryGetProperty("value", out var value) ? value.ToString() : string.Empty;
            if (string.IsNullOrEmpty(variables[name]))
                variables[name] = TryGetString(item, "type") switch
                {
                    "list" => "[]",
                    "dictionary" => "{}",
                    _ => variables[name]
                };
        }
        return variables;
    }

    /// <summary>
    /// The project branch is taken only when "project" is an object. Because TryGetArray also
    /// succeeds on an empty array, an empty top-level "activities" hides any nested list.
    /// </summary>
    private static IReadOnlyList<JsonElement> ExtractActivities(JsonElement payload)
    {
        if (TryGetArray(payload, "activities", out var direct)) return direct;
        if (payload.TryGetProperty("workflowData", out var workflowData) && TryGetArray(workflowData, "activities", out var nested))
            return nested;
        if (payload.TryGetProperty("project", out var project) && project.ValueKind == JsonValueKind.Object)
        {
            if (TryGetArray(project, "activities", out var projectActivities)) return projectActivities;
            if (project.TryGetProperty("workflowData", out var projectWorkflowData) && TryGetArray(projectWorkflowData, "activities", out var projectNested))
                return projectNested;
        }
        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// The first array present wins even when it is empty, so "activities": [] shadows a populated
    /// "children" or "scope.activities".
    /// </summary>
    private static IReadOnlyList<JsonElement> ExtractChildActivities(JsonElement activity)
    {
        if (TryGetArray(activity, "activities", out var direct)) return direct;
        if (TryGetArray(activity, "children", out var children)) return children;
        if (activity.TryGetProperty("scope", out var scope) && TryGetArray(scope, "activities", out var scoped)) return scoped;
        return Array.Empty<JsonElement>();
    }

    /// <summary>
    /// Falls back to the activity itself, so flat activities without a "properties" object are read
    /// the same way.
    /// </summary>
    private static JsonElement GetProperties(JsonElement activity)
    {
        if (activity.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object) return properties;
        return activity;
    }

    /// <summary>
    /// Parts with a blank key or value are dropped. Enabled defaults to true when absent; when
    /// present it must be a JSON boolean, because GetBoolean is called on it directly.
    /// </summary>
    private static IReadOnlyList<SelectorPart> ParseSelectorParts(JsonElement properties)
    {
        if (!properties.TryGetProperty("selectorParts", out var parts) || parts.ValueKind != JsonValueKind.Array)
            return Array.Empty<SelectorPart>();
        var values = new List<SelectorPart>();
        foreach (var part in parts.EnumerateArray())
        {
            var key = TryGetString(part, "key");
            var value = TryGetString(part, "value");
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value)) continue;
            values.Add(new SelectorPart(key, value, !part.TryGetProperty("enabled", out var enabled) || enabled.GetBoolean(), TryGetString(part, "label")));
        }
        return values;
    }

    private static ScreenPoint? ParseCoordinates(JsonElement properties)
    {
        // "x" wins over "left" and "y" over "top". {"left":10,"top":20} gives (10,20), while
        // {"x":5} alone gives null because both axes are required.
        var x = TryGetInt(properties, "x") ?? TryGetInt(properties, "left");
        var y = TryGetInt(properties, "y") ?? TryGetInt(properties, "top");
        return x.HasValue && y.HasValue ? new ScreenPoint(x.Value, y.Value) : null;
    }

    /// <summary>
    /// "selectorPolicy" is checked before "selectorPolicyMode" and is matched case-insensitively. A
    /// missing or unrecognised value falls back to Balanced.
    /// </summary>
    private static SelectorPolicyMode ParsePolicyMode(JsonElement properties)
        => FirstNonEmpty(TryGetString(properties, "selectorPolicy"), TryGetString(properties, "selectorPolicyMode"))?.ToLowerInvariant() switch
        {
            "strict" => SelectorPolicyMode.Strict,
            "resilient" => SelectorPolicyMode.Resilient,
            _ => SelectorPolicyMode.Balanced
        };

    /// <summary>
    /// Live element bounds are preferred over stored coordinates, so a moved element is clicked at
    /// its current centre. It throws when neither is available.
    /// </summary>
    private static ScreenPoint ResolvePoint(ResolvedTarget target)
    {
        var bounds = target.Element?.Bounds;
        if (bounds is { IsEmpty: false })
            return new ScreenPoint(bounds.CenterX, bounds.CenterY);
        if (target.Coordinates is not null) return target.Coordinates;
        throw new InvalidOperationException("Resolved target did not include coordinates or element bounds.");
    }

    /// <summary>
    /// A null attribute means "text". Text and value fall back to Name when ValueText is blank, and
    /// unrecognised attribute names behave like "text". Enabled is rendered as "True" or "False"
    /// and the handle as a decimal integer.
    /// </summary>
    private static string ExtractElementAttribute(ElementSnapshot? element, string attribute)
    {
        if (element is null) throw new InvalidOperationException("Resolved target did not contain an element snapshot.");
        return (attribute ?? "text").Trim().ToLowerInvariant() switch
        {
            "text" or "value" => string.IsNullOrWhiteSpace(element.ValueText) ? element.Name : element.ValueText,
            "name" or "title" => element.Name,
            "automationid" or "auto_id" or "automation_id" => element.AutomationId,
            "control_type" or "controltype" => element.ControlType,
            "classname" or "class_name" => element.ClassName,
            "framework_id" or "frameworkid" => element.FrameworkId,
            "processid" or "process_id" => element.ProcessId,
            "window_title" or "windowtitle" => element.WindowTitle,
            "help_text" or "helptext" => element.HelpText,
            "enabled" => element.IsEnabled.ToString(),
            "handle" => element.Handle.ToInt64().ToString(),
            _ => string.IsNullOrWhiteSpace(element.ValueText) ? element.Name : element.ValueText
        };
    }

    /// <summary>
    /// With no "saveToVariable" name, nothing is written and no write is reported. Otherwise the
    /// scope variable is overwritten and the write is reported. The value is returned as result
    /// text in both cases.
    /// </summary>
    private static ActivityExecutionResult WriteVariableIfRequested(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, string value)
    {
        var variableName = GetString(activity, "saveToVariable");
        if (string.IsNullOrWhiteSpace(variableName)) return new ActivityExecutionResult(null, value);
        scope.Variables[variableName] = value;
        return new ActivityExecutionResult(new RuntimeVariableWrite(variableName, value), value);
    }

    /// <summary>
    /// An array under "keys" is mapped element by element, and the first unknown element throws
    /// before any list is returned, so no partial chord comes back. A string is split by
    /// ParseKeyList. Any other shape, or no "keys", falls through to "key" and then "shortcut".
    /// </summary>
    private static IReadOnlyList<ushort> ParseHotkeyKeys(RuntimeActivityDescriptor activity)
    {
        var values = new List<ushort>();
        if (activity.Properties.TryGetProperty("keys", out var keys))
        {
            if (keys.ValueKind == JsonValueKind.Array)
            {
                foreach (var key in keys.EnumerateArray())
                    if (TryMapKey(key.ToString(), out var mapped)) values.Add(mapped);
                    else throw new ArgumentException($"Unknown shortcut key '{key}'. No chord was sent.");
                return values;
            }
            if (keys.ValueKind == JsonValueKind.String) return ParseKeyList(keys.GetString());
        }
        return ParseKeyList(FirstNonEmpty(GetString(activity, "key"), GetString(activity, "shortcut")));
    }

    /// <summary>
    /// Splits on '+', ',' and space, so "Ctrl+Shift+S" and "Ctrl, Shift S" both give the same three
    /// tokens in order. Blank text gives an empty list, and an unknown token throws
    /// InvalidOperationException, unlike the ArgumentException raised on the array path.
    /// </summary>
    private static IReadOnlyList<ushort> ParseKeyList(string? keyText)
    {
        if (string.IsNullOrWhiteSpace(keyText)) return Array.Empty<ushort>();
        var values = new List<ushort>();
        foreach (var token in keyText.Split(new[] { '+', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (TryMapKey(token, out var mapped)) values.Add(mapped);
            else throw new InvalidOperationException($"Unknown hotkey token '{token}'. No chord was sent.");
        }
        return values;
    }

    /// <summary>
    /// VirtualKeyMap is consulted first.
    /// </summary>
    private static bool TryMapKey(string? token, out ushort virtualKey)
    {
        if (string.IsNullOrWhiteSpace(token)) { virtualKey = 0; return false; }
        if (VirtualKeyMap.TryGetValue(token, out virtualKey)) return true;
        // The GetNames check rejects numeric strings such as "13", which Enum.TryParse would
        // otherwise accept. The range check admits codes from 1 up to just below LShiftKey, which
        // excludes the modifier flag values and higher codes.
        if (Enum.GetNames<System.Windows.Forms.Keys>().Contains(token, StringComparer.OrdinalIgnoreCase) &&
            Enum.TryParse<System.Windows.Forms.Keys>(token, true, out var keys) && keys > 0 && keys < System.Windows.Forms.Keys.LShiftKey)
        {
            virtualKey = (ushort)keys;
            return true;
        }
        // A single other character maps to its upper-case char code, so "a" becomes 65.
        if (token.Length == 1) { virtualKey = char.ToUpperInvariant(token[0]); return true; }
        virtualKey = 0;
        return false;
    }

    /// <summary>
    /// A null or unrecognised value means the left button.
    /// </summary>
    private static MouseButton ParseMouseButton(string? value)
        => (value ?? "left").Trim().ToLowerInvariant() switch { "right" => MouseButton.Right, "middle" => MouseButton.Middle, _ => MouseButton.Left };

    /// <summary>
    /// A blank template is returned unchanged, with null becoming "". Each VariableToken match is
    /// replaced by the variable named in its "name" group using the dictionary's own comparer, and
    /// unknown names keep the token text as written.
    /// </summary>
    private static string ResolveVariables(string? template, IReadOnlyDictionary<string, string> variables)
    {
        if (string.IsNullOrWhiteSpace(template) || variables.Count == 0) return template ?? string.Empty;
        return VariableToken.Replace(template, match =>
        {
            var name = match.Groups["name"].Value;
            return variables.TryGetValue(name, out var value) ? value ?? string.Empty : match.Value;
        });
    }

    /// <summary>
    /// Cancellation is checked before the callback and even when there is none, so each
    /// notification point also acts as a cancellation point.
    /// </summary>
    private static async Task NotifyAsync(
        Func<RuntimeExecutionNotification, Task>? notifyAsync,
        RuntimeExecutionNotification notification,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (notifyAsync is not null) await notifyAsync(notification);
    }

    /// <summary>
    /// Returns null when there is no resolution. Otherwise diagnostics and candidate variants are
    /// copied into arrays, so the trace is a detached JSON snapshot.
    /// </summary>
    private static JsonElement? SerializeSelectorTrace(SelectorResolutionResult? resolution)
        => resolution is null ? null : JsonSerializer.SerializeToElement(new
        {
            resolution.Success,
            resolutionPath = resolution.ResolutionPath.ToString(),
            confidenceScore = resolution.Confidence.Score,
            confidenceThreshold = resolution.Confidence.Threshold,
            candidateCount = resolution.CandidateCount,
            usedCoordinateFallback = resolution.UsedCoordinateFallback,
            diagnostics = resolution.Diagnostics.Entries.Select(entry => new { entry.Step, entry.Message }).ToArray(),
            candidateVariants = resolution.CandidateVariants.Select(variant => new { variant.Reason, variant.Criteria }).ToArray()
        });

    /// <summary>
    /// Succeeds for an empty array too. A property holding a non-array value counts as missing.
    /// </summary>
    private static bool TryGetArray(JsonElement element, string propertyName, out IReadOnlyList<JsonElement> values)
    {
        if (element.TryGetProperty(propertyName, out var value) && value.ValueKind == JsonValueKind.Array)
        {
            values = value.EnumerateArray().ToArray();
            return true;
        }
        values = Array.Empty<JsonElement>();
        return false;
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, and booleans as "True" or "False". Objects, arrays
    /// and JSON null give null.
    /// </summary>
    private static string? TryGetString(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var property)
            ? property.ValueKind switch
            {
                JsonValueKind.String => property.GetString(),
                JsonValueKind.Number => property.ToString(),
                JsonValueKind.True => bool.TrueString,
                JsonValueKind.False => bool.FalseString,
                _ => null
            }
            : null;

    /// <summary>
    /// A number must fit Int32, so 4.5 or 3000000000 gives null, while the string "42" parses to
    /// 42.
    /// </summary>
    private static int? TryGetInt(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var property)
            ? property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var number) ? number
                : property.ValueKind == JsonValueKind.String && int.TryParse(property.GetString(), out number) ? number : null
            : null;

    /// <summary>
    /// A value under Properties takes precedence over the same name on the raw activity.
    /// </summary>
    private static string? GetString(RuntimeActivityDescriptor activity, string propertyName)
        => TryGetString(activity.Properties, propertyName) ?? TryGetString(activity.Raw, propertyName);

    private static int? GetInt(RuntimeActivityDescriptor activity, string propertyName)
        => TryGetInt(activity.Properties, propertyName) ?? TryGetInt(activity.Raw, propertyName);

    /// <summary>
    /// Only JSON true or a string that parses as true, such as "TRUE", counts as true. Missing,
    /// numeric and unparsable values are false.
    /// </summary>
    private static bool GetBoolean(JsonElement element, string propertyName)
        => element.TryGetProperty(propertyName, out var property) && property.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            JsonValueKind.String => bool.TryParse(property.GetString(), out var value) && value,
            _ => false
        };

    /// <summary>
    /// Either source being true gives true, so a false under Properties cannot override a true on
    /// the raw activity.
    /// </summary>
    private static bool GetBoolean(RuntimeActivityDescriptor activity, string propertyName)
        => GetBoolean(activity.Properties, propertyName) || GetBoolean(activity.Raw, propertyName);

    /// <summary>
    /// "Click Element" becomes "click_element". Only spaces are replaced; tabs and hyphens are
    /// kept.
    /// </summary>
    private static string NormalizeActivityType(string rawType) => rawType.Trim().ToLowerInvariant().Replace(' ', '_');

    /// <summary>
    /// Blank titles become "unspecified", and others are capped at 80 characters.
    /// </summary>
    private static string SanitizeWindowIdentity(string? windowTitle)
        => string.IsNullOrWhiteSpace(windowTitle) ? "unspecified" : windowTitle[..Math.Min(80, windowTitle.Length)];

    /// <summary>
    /// Returns null when every value is null or whitespace.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values) => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));

    /// <summary>
    /// Exception type that carries a loop control signal, with IsContinue recording whether it is a
    /// continue.
    /// </summary>
    private sealed class LoopSignal(bool isContinue) : Exception
    {
        public bool IsContinue { get; } = isContinue;
    }

    private sealed record ActivityExecutionResult(RuntimeVariableWrite? VariableWrite = null, string? ResultText = null)
    {
        /// <summary>
        /// A shared instance with no variable write and no result text.
        /// </summary>
        public static ActivityExecutionResult None { get; } = new(null, null);
    }

    /// <summary>
    /// String values come back unquoted, other nodes as JSON text, and a null node as "null". So a
    /// string a gives a, while the number 5 gives "5".
    /// </summary>
    internal static string NodeText(JsonNode? node)
    {
        return node is JsonValue typed && typed.TryGetValue<string>(out var text) ? text : node?.ToJsonString() ?? "null";
    }

    /// <summary>A table cell's text: "" for a blank (null or missing) cell, otherwise its <see cref="NodeText"/>.</summary>
    internal static string CellText(JsonNode? node) => node is null ? "" : NodeText(node);

    /// <summary>
    /// The text may name a variable, in which case that variable's value is parsed instead. A value
    /// without an offset is read as UTC, so a date-only string becomes midnight UTC. Anything else
    /// throws.
    /// </summary>
    private static DateTimeOffset DateValue(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, string key)
    {
        var text = Value(activity, scope, key, "");
        if (scope.Variables.TryGetValue(text, out var boundValue)) text = boundValue ?? "";
        if (!DateTimeOffset.TryParseExact(text, ["O", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFK", "yyyy-MM-dd"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var value))
            throw new ArgumentException(key + " must reference an ISO date/time variable.");
        return value;
    }

    /// <summary>
    /// The property's text is treated as a variable name. An unknown name throws, and a null stored
    /// value reads as "".
    /// </summary>
    private static string VariableValue(RuntimeActivityDescriptor activity, RuntimeExecutionScope scope, string key)
    {
        var variableName = RequiredValue(activity, scope, key);
        if (!scope.Variables.TryGetValue(variableName, out var value)) throw new ArgumentException("Variable '" + variableName + "' does not exist.");
        return value ?? "";
    }

    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes, so a"b becomes "a""b".
    /// </summary>
    internal static string CsvQuote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Missing and zero are indistinguishable, because both yield 0.
    /// </summary>
    private static int PropertyInt(JsonElement props, JsonElement raw, string key)
    {
        return TryGetInt(props, key) ?? TryGetInt(raw, key) ?? 0;
    }

    /// <summary>
    /// Props wins over raw, and null results when neither has a readable scalar.
    /// </summary>
    private static string? PropertyString(JsonElement props, JsonElement raw, string key)
    {
        return TryGetString(props, key) ?? TryGetString(raw, key);
    }
}
