using System.Security.Cryptography;
using System.Text.Json;
using ZenbeLia.Setup;

namespace EvdeTix.Tests.Setup;

public class SetupTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("evdetix-setup-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    /// <summary>
    /// Writes the four package files and a manifest listing each one with its SHA-256 as upper-case
    /// hex.
    /// </summary>
    private string Package(string name, string module = "{}", int schema = 1, string? extraEntry = null)
    {
        var folder = Path.Combine(_root, name);
        var files = new Dictionary<string, string>
        {
            ["module.json"] = module,
            ["tessdata/eng.traineddata"] = "eng",
            ["x64/tesseract50.dll"] = "tesseract",
            ["x64/leptonica-1.82.0.dll"] = "leptonica"
        };
        var entries = new List<object>();
        foreach (var (path, text) in files)
        {
            var full = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full)!);
            File.WriteAllText(full, text);
            entries.Add(new { path, sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(full))) });
        }
        // The extra entry is listed with a placeholder hash but never written to disk.
        if (extraEntry is not null) entries.Add(new { path = extraEntry, sha256 = "00" });
        File.WriteAllText(Path.Combine(folder, "package-manifest.json"), JsonSerializer.Serialize(new { schemaVersion = schema, files = entries }));
        return folder;
    }

    [Theory]
    [InlineData("damaged", "damaged")]
    [InlineData("unlisted", "Unexpected")]
    [InlineData("escaping", "Unsafe")]
    [InlineData("schema", "Unsupported")]
    public async Task Verify_refuses_a_bad_package(string fault, string message)
    {
        // Each fault is added after the manifest is written, so it is the only thing that differs
        // from a good package.
        var folder = Package("ocr", schema: fault == "schema" ? 2 : 1, extraEntry: fault == "escaping" ? "../outside.dll" : null);
        // One added byte changes the file's hash.
        if (fault == "damaged") File.AppendAllText(Path.Combine(folder, "x64", "tesseract50.dll"), "!");
        // This file is on disk but not in the manifest.
        if (fault == "unlisted") File.WriteAllText(Path.Combine(folder, "x64", "extra.dll"), "extra");

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => OcrPackage.VerifyAsync(folder));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task Install_adds_a_version_once_reuses_it_and_refuses_a_different_one()
    {
        var localData = Path.Combine(_root, "local");
        var modules = Path.Combine(localData, "Programs", "ZenbeLiaModules", "ocr");

        await OcrPackage.InstallAsync(Package("ocr"), "1.2.3", localData);
        // Installing the same version with identical files again succeeds and adds no second
        // version folder.
        await OcrPackage.InstallAsync(Package("ocr"), "1.2.3", localData);
        Assert.True(File.Exists(Path.Combine(modules, "1.2.3", "x64", "tesseract50.dll")));
        Assert.Equal("1.2.3", JsonDocument.Parse(File.ReadAllText(Path.Combine(modules, "current.json"))).RootElement.GetProperty("version").GetString());
        // current.json is a file, so the single directory is the "1.2.3" folder.
        Assert.Single(Directory.GetDirectories(modules));

        // The same version number with a different module.json is refused, not overwritten.
        var different = await Assert.ThrowsAsync<InvalidDataException>(() => OcrPackage.InstallAsync(Package("other", module: "{\"v\":2}"), "1.2.3", localData));
        Assert.Contains("different files", different.Message);
        // A version that holds path segments is refused.
        var malformed = await Assert.ThrowsAsync<InvalidDataException>(() => OcrPackage.InstallAsync(Package("ocr"), "1.2/../3", localData));
        Assert.Contains("version", malformed.Message);
    }

    /// <summary>
    /// A leading "v" is accepted. The two-part 14.30 is above the minimum, while 14.29.30138 is one
    /// build below it.
    /// </summary>
    [Theory]
    [InlineData("v14.29.30139.0", true)]
    [InlineData("14.30", true)]
    [InlineData("14.29.30138", false)]
    [InlineData("unknown", false)]
    [InlineData(null, false)]
    public void ValidVersion_needs_a_parsable_version_at_the_minimum(string? value, bool valid)
    {
        Assert.Equal(valid, Prerequisites.ValidVersion(value, new Version(14, 29, 30139)));
    }

    [Fact]
    public async Task Ensure_installs_nothing_when_the_runtime_is_present()
    {
        var installs = 0;
        // The installer delegate counts its calls. With the runtime present it must never run.
        await Prerequisites.EnsureAsync(() => true, () => Task.FromResult(++installs));
        Assert.Equal(0, installs);
    }

    /// <summary>
    /// 1641 and 3010 are the Windows Installer codes for a restart started or a restart required.
    /// </summary>
    [Theory]
    [InlineData(1641, "restart")]
    [InlineData(3010, "restart")]
    [InlineData(0, "still unavailable")]
    public async Task Ensure_fails_on_a_restart_code_or_a_runtime_still_missing(int exitCode, string message)
    {
        // The presence check never succeeds, so even exit code 0 ends in "still unavailable".
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Prerequisites.EnsureAsync(() => false, () => Task.FromResult(exitCode)));
        Assert.Contains(message, error.Message);
    }
}
