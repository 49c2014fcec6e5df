using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace EvdeTix.Station.Native;

/// <summary>
/// The activities the Station offers, read from activities.json (embedded), and the editor's
/// breakpoint and collapse marks by activity id.
/// </summary>
public static class ActivityCatalog
{
    static readonly string[] MultilineKeys = ["text", "message", "prompt", "options", "content", "body", "script", "query", "rowData", "arguments", "outputMappings", "headers", "parameters"];
    static JsonObject? SharedOptions;
    static readonly JsonObject[] Definitions = Load();
    static readonly Dictionary<string, bool> Breakpoints = [];
    static readonly HashSet<string> ExecutionCollapsed = [];

    /// <summary>
    /// Each definition gets its category's name, order and colour, the target keys when it has a
    /// target, one editor field per default property and empty branch lists unless it holds steps.
    /// </summary>
    static JsonObject[] Load()
    {
        using var stream = typeof(ActivityCatalog).Assembly.GetManifestResourceStream("EvdeTix.Station.Native.activities.json")
            ?? throw new InvalidOperationException("The activity catalog is missing from the Station build.");
        var catalog = JsonNode.Parse(stream)!.AsObject();
        SharedOptions = catalog["options"]!.AsObject();
        var definitions = new List<JsonObject>();
        var order = 0;
        foreach (var category in catalog["categories"]!.AsArray().OfType<JsonObject>())
        {
            order++;
            foreach (var item in category["activities"]!.AsArray().OfType<JsonObject>())
            {
                var properties = new JsonObject();
                if (item["target"]?.GetValue<bool>() == true)
                    foreach (var (key, value) in catalog["target"]!.AsObject()) properties[key] = value?.DeepClone();
                foreach (var (key, value) in item["properties"] as JsonObject ?? []) properties[key] = value?.DeepClone();
                var fields = properties.Select(p => Field(p.Key, p.Value, item["options"]?[p.Key] ?? catalog["options"]![p.Key])).ToArray();
                definitions.Add(new JsonObject
                {
                    ["type"] = item["type"]!.ToString(),
                    ["name"] = item["name"]!.ToString(),
                    ["category"] = category["name"]!.ToString(),
                    ["categoryOrder"] = order,
                    ["icon"] = item["icon"]!.ToString(),
                    ["color"] = category["color"]!.ToString(),
                    ["description"] = item["description"]?.ToString(),
                    ["helpInput"] = fields.Length == 0 ? "None" : string.Join(", ", fields.Select(f => f["label"]!.ToString())),
                    ["helpOutput"] = properties.ContainsKey("saveToVariable") ? "The variable named in Save to variable" : "None",
                    ["container"] = item["branches"] is not null,
                    ["branches"] = item["branches"]?.DeepClone() ?? new JsonArray(),
                    ["properties"] = properties,
                    ["fields"] = new JsonArray(fields)
                });
            }
        }
        return definitions.ToArray();
    }

    static JsonObject Field(string key, JsonNode? value, JsonNode? options) => new()
    {
        ["key"] = key,
        // "saveToVariable" becomes "Save to variable".
        ["label"] = char.ToUpperInvariant(key[0]) + Regex.Replace(key[1..], "[A-Z]", m => " " + m.Value.ToLowerInvariant()),
        ["kind"] = value switch
        {
            JsonObject or JsonArray => "json",
            JsonValue v when v.TryGetValue<bool>(out _) => "bool",
            JsonValue v when v.TryGetValue<double>(out _) => "number",
            _ => MultilineKeys.Contains(key) ? "multiline" : "text"
        },
        ["options"] = options is JsonArray values ? new JsonArray(values.Select(o => (JsonNode)new JsonObject { ["label"] = o!.ToString(), ["value"] = o.ToString() }).ToArray()) : null
    };

    public static JsonObject? Find(string? type) => Definitions.FirstOrDefault(d => d["type"]!.ToString() == type);

    /// <summary>The catalog's choices for a property: the activity's own list, else the list the catalog shares.</summary>
    public static string[] Options(string? type, string key) =>
        [.. ((Find(type)?["fields"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(f => f["key"]?.ToString() == key)?["options"] as JsonArray)?.Select(o => o!["value"]!.ToString())
            ?? (SharedOptions![key] as JsonArray ?? []).Select(o => o!.ToString())];

    /// <summary>
    /// A new activity of the type with a fresh id, the display name, a copy of the default
    /// properties and an empty list for each branch.
    /// </summary>
    public static JsonObject Create(string type)
    {
        var definition = Find(type) ?? throw new InvalidOperationException($"Unknown activity type '{type}'.");
        var activity = new JsonObject
        {
            ["id"] = Guid.NewGuid().ToString("N"),
            ["type"] = type,
            ["name"] = definition["name"]!.ToString(),
            ["properties"] = definition["properties"]!.DeepClone()
        };
        foreach (var branch in definition["branches"]!.AsArray()) activity[branch!.ToString()] = new JsonArray();
        return activity;
    }

    public static bool IsContainer(string? type) => Find(type)?["container"]?.GetValue<bool>() == true;

    /// <summary>
    /// Favorites first when any match, then each category in catalog order. The query matches the
    /// name, type, category or description, ignoring case.
    /// </summary>
    public static IEnumerable<(string Category, JsonObject[] Activities)> PickerGroups(ISet<string> favorites, string query)
    {
        query = query.Trim();
        var matching = Definitions.Where(d => query.Length == 0 || new[] { "name", "type", "category", "description" }
            .Any(key => d[key]?.ToString().Contains(query, StringComparison.OrdinalIgnoreCase) == true)).ToArray();
        var favorite = matching.Where(d => favorites.Contains(d["type"]!.ToString())).ToArray();
        if (favorite.Length > 0) yield return ("Favorites", favorite);
        foreach (var group in matching.GroupBy(d => d["category"]!.ToString())) yield return (group.Key, group.ToArray());
    }

    public static void SetBreakpoint(string activityId, bool on) => Breakpoints[activityId] = on;

    /// <summary>
    /// The last value set for the activity, or null when none was set.
    /// </summary>
    public static bool? Breakpoint(string activityId) => Breakpoints.TryGetValue(activityId, out var on) ? on : null;

    public static void SetExecutionCollapsed(string? activityId, bool collapsed)
    {
        if (activityId is null) return;
        if (collapsed) ExecutionCollapsed.Add(activityId);
        else ExecutionCollapsed.Remove(activityId);
    }
}
