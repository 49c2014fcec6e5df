using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvdeTix.Desktop.Ocr;

/// <summary>
/// Setup installs the OCR add-on as Programs/ZenbeLiaModules/ocr/&lt;version&gt; under local application
/// data, with ocr/current.json naming the version. Programs beside the application are looked at
/// first, so an application installed under that same Programs folder finds its sibling modules.
/// </summary>
public static class OcrInstallation
{
    public static string ResolveDirectory(string baseDirectory)
    {
        var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZenbeLiaModules", "ocr");
        var programs = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(baseDirectory)));
        foreach (var root in new[] { programs is null ? local : Path.Combine(programs, "ZenbeLiaModules", "ocr"), local })
        {
            try
            {
                using var pointer = JsonDocument.Parse(File.ReadAllText(Path.Combine(root, "current.json")));
                // The version must be a plain folder name, as Setup requires, so the pointer cannot
                // lead outside the modules folder.
                if (pointer.RootElement.GetProperty("version").GetString() is { } version && Regex.IsMatch(version, @"^\d+\.\d+\.\d+(-[a-zA-Z0-9.]+)?$"))
                    return Path.Combine(root, version);
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException or KeyNotFoundException or InvalidOperationException) { }
        }
        // Not installed: the module reports the add-on as missing when an OCR step is validated.
        return local;
    }
}

/// <summary>
/// The activation check of the offline OCR add-on. This build carries no activation for it, so the
/// add-on always reports as not activated; no setting, file or start option turns it on.
/// </summary>
public sealed class DemoOcrEntitlements
{
    public bool IsOcrActivated => false;
}
