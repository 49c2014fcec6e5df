using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenbeLia.Setup;

internal static class OcrPackage
{
    /// <summary>
    /// Throws InvalidDataException unless every listed file lies inside root, is listed once, has
    /// no link on its path and matches its SHA-256. No unlisted file may exist, and the required
    /// module files must be present.
    /// </summary>
    internal static async Task VerifyAsync(string root)
    {
        var manifestText = await File.ReadAllTextAsync(Path.Combine(root, "package-manifest.json"));
        using var manifest = JsonDocument.Parse(manifestText);
        if (manifest.RootElement.GetProperty("schemaVersion").GetInt32() != 1)
            throw new InvalidDataException("Unsupported OCR manifest.");
        // The trailing separator matters. For root C:\m\ocr the prefix is C:\m\ocr\, so
        // C:\m\ocr2\x fails the StartsWith check.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Seeded with the manifest itself so the leftover-file scan below accepts it.
        HashSet<string> expected = new(StringComparer.OrdinalIgnoreCase) { Path.Combine(root, "package-manifest.json") };
        foreach (var entry in manifest.RootElement.GetProperty("files").EnumerateArray())
        {
            var relative = entry.GetProperty("path").GetString() ?? "";
            // Rejects empty, absolute, drive-qualified and dot-segment paths before they are
            // combined with root.
            if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
                relative.Contains(':') || relative.Split('/', '\\').Any(p => p is "." or ".."))
                throw new InvalidDataException("Unsafe OCR manifest path.");
            var path = Path.GetFullPath(Path.Combine(root, relative));
            // Comparison ignores case, so entries differing only in case count as duplicates.
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !expected.Add(path))
                throw new InvalidDataException("Duplicate or escaping OCR manifest path.");
            // Checks the file and each parent up to and including root for reparse points, so a
            // link cannot redirect the hashed read.
            for (FileSystemInfo? current = new FileInfo(path); current?.FullName.Length >= root.Length;
                 current = current is FileInfo file ? file.Directory : ((DirectoryInfo)current).Parent)
            {
                if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException("OCR package links are not supported.");
            }
            await using var stream = File.OpenRead(path);
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(stream));
            if (!string.Equals(digest, entry.GetProperty("sha256").GetString(),
                    StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("OCR package is damaged: " + relative);
        }
        // Any file not named in the manifest fails the package, even if every listed file hashed
        // correctly.
        foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            if (!expected.Contains(file)) throw new InvalidDataException("Unexpected OCR package file.");
        // Checked separately, so a manifest that simply omits these files still fails.
        foreach (var required in new[] { "module.json", "tessdata/eng.traineddata",
                     "x64/tesseract50.dll", "x64/leptonica-1.82.0.dll" })
            if (!File.Exists(Path.Combine(root, required)))
                throw new InvalidDataException("OCR package is incomplete.");
    }

    internal static async Task InstallAsync(string source, string version, string localData)
    {
        // Accepts forms like 1.2.3 or 1.2.3-beta.1. No slash can match, so the version stays a
        // single folder name under root.
        if (!Regex.IsMatch(version, @"^\d+\.\d+\.\d+(-[a-zA-Z0-9.]+)?$"))
            throw new InvalidDataException("Invalid OCR package version.");
        await VerifyAsync(source);
        var root = Path.GetFullPath(Path.Combine(localData, "Programs", "ZenbeLiaModules", "ocr"));
        Directory.CreateDirectory(root);
        // Root and every ancestor must not be links, or the install could land elsewhere.
        for (var current = new DirectoryInfo(root); current is not null; current = current.Parent)
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Module installation through a directory link is not supported.");
        var destination = Path.Combine(root, version);
        // An existing version is never overwritten. It is reused only if its manifest is
        // byte-identical and it still verifies.
        if (Directory.Exists(destination))
        {
            var incoming = await File.ReadAllBytesAsync(Path.Combine(source, "package-manifest.json"));
            var installed = await File.ReadAllBytesAsync(Path.Combine(destination, "package-manifest.json"));
            if (!incoming.AsSpan().SequenceEqual(installed))
                throw new InvalidDataException("This OCR version already exists with different files.");
            await VerifyAsync(destination);
        }
        else
        {
            // The copy is verified in a unique staging folder beside the destination, so the
            // version folder only appears after it passes.
            var stage = Path.Combine(root, ".install-" + Guid.NewGuid().ToString("N"));
            try
            {
                Directory.CreateDirectory(stage);
                foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    var destinationFile = Path.Combine(stage, Path.GetRelativePath(source, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(destinationFile)!);
                    File.Copy(file, destinationFile);
                }
                await VerifyAsync(stage);
                Directory.Move(stage, destination);
            }
            finally
            {
                // Deletes only a direct child of root. After a successful move the staging folder
                // no longer exists, so nothing is removed.
                if (Path.GetDirectoryName(Path.GetFullPath(stage)) == root && Directory.Exists(stage))
                    Directory.Delete(stage, true);
            }
        }
        // Writes {"version":"1.2.3"} to a temporary file and then replaces current.json whole,
        // rather than rewriting it in place.
        var pointer = Path.Combine(root, "current.json");
        var temporary = pointer + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(new { version }));
        File.Move(temporary, pointer, true);
    }
}
