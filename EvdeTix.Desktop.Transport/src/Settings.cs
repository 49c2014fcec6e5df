using System.Text.Json;

namespace EvdeTix.Desktop.Transport;

public sealed class AssistantSettings
{
    public string ServerUrl { get; set; } = "ws://127.0.0.1:5080/";
    public string LicenseKey { get; set; } = string.Empty;
    public string PreferredConnectionCode { get; set; } = string.Empty;
    public bool AutoConnect { get; set; }
}

public interface ISettingsStore
{
    Task<AssistantSettings> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AssistantSettings updatedSettings, CancellationToken cancellationToken = default);
}

/// <summary>
/// Keeps the settings as JSON under the user's local application data. A missing file gives the
/// defaults; a save replaces the file through a temporary copy.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public JsonSettingsStore(string? path = null)
    {
        Path = path ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ZenbeLia", "Assistant", "settings.json");
    }

    public string Path { get; }

    public async Task<AssistantSettings> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing file gives the defaults. A file holding the JSON literal null also gives them,
        // through the fallback below.
        if (!File.Exists(Path)) return new AssistantSettings();
        await using var stream = File.OpenRead(Path);
        // With the web defaults, names are matched case-insensitively in camelCase. A property
        // absent from the file keeps its initializer.
        return await JsonSerializer.DeserializeAsync<AssistantSettings>(stream, Options, cancellationToken) ?? new AssistantSettings();
    }

    public async Task SaveAsync(AssistantSettings updatedSettings, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        // The GUID gives each save its own temporary name, so two saves never write the same
        // temporary file.
        var temporary = $"{Path}.{Guid.NewGuid():N}.tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(updatedSettings, Options), cancellationToken);
        // The file is replaced only after the full text is written, so a failure mid-write leaves
        // the previous file in place.
        File.Move(temporary, Path, true);
    }
}
