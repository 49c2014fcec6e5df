using System.Text.Json.Nodes;

namespace EvdeTix.Station.Desktop;

public static class RuntimeVariables
{
    public const string Mask = "••••••";

    /// <summary>
    /// The text shown for a variable's value. A secure or credential value shows as the mask unless
    /// the caller reveals it for a time; objects and arrays show as compact JSON.
    /// </summary>
    public static string DisplayValue(JsonObject variable, TimeSpan revealFor)
    {
        var secure = variable["isSecure"]?.GetValue<bool>() == true || variable["type"]?.ToString() == "credential";
        if (secure && revealFor <= TimeSpan.Zero) return Mask;
        return variable["value"] switch
        {
            null => "",
            JsonValue value when value.TryGetValue<string>(out var text) => text,
            var node => node.ToJsonString()
        };
    }
}
