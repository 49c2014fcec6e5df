using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace ZenbeLia.Setup;

/// <summary>
/// First-run prerequisite bootstrap. Microsoft runtimes are exact, offline, hash-verified redistributables.
/// When running a native package, no setup action is required.
/// </summary>
internal static class Prerequisites
{
    /// <summary>
    /// Read from an AssemblyMetadata "PackageKind" entry. None or another value means neither
    /// native nor ocr.
    /// </summary>
    internal static bool IsNative => Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
        .Any(a => a.Key == "PackageKind" && a.Value == "native");

    internal static bool IsOcr => Assembly.GetExecutingAssembly().GetCustomAttributes<AssemblyMetadataAttribute>()
        .Any(a => a.Key == "PackageKind" && a.Value == "ocr");

    /// <summary>
    /// A leading v is stripped, so "v14.29.30139.0" parses. Null or unparsable values return false.
    /// </summary>
    internal static bool ValidVersion(string? value, Version minimum) =>
        Version.TryParse(value?.TrimStart('v'), out var version) && version >= minimum;

    internal static bool WebViewInstalled() =>
        ReadRuntime(RegistryHive.CurrentUser,
            @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", new(0, 0, 0, 1)) ||
        ReadRuntime(RegistryHive.LocalMachine,
            @"Software\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}", "pv", new(0, 0, 0, 1));

    /// <summary>
    /// Requires Installed = 1 and version 14.29.30139 or later.
    /// </summary>
    internal static bool VcInstalled() => ReadRuntime(RegistryHive.LocalMachine,
        @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", "Version", new(14, 29, 30139),
        requireInstalled: true);

    private static bool ReadRuntime(RegistryHive hive, string path, string name, Version minimum,
        bool requireInstalled = false)
    {
        // Both registry views are read, so the result does not depend on the process bitness.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            using (var root = RegistryKey.OpenBaseKey(hive, view))
            using (var key = root.OpenSubKey(path))
                if (key is not null && (!requireInstalled || Convert.ToInt32(key.GetValue("Installed", 0)) == 1) &&
                    ValidVersion(key.GetValue(name) as string, minimum))
                    return true;
        return false;
    }

    /// <summary>
    /// 1641 and 3010 are the Windows Installer restart codes. Otherwise, presence is re-checked
    /// rather than trusting the exit code.
    /// </summary>
    internal static async Task EnsureAsync(Func<bool> present, Func<Task<int>> install)
    {
        if (present()) return;
        var code = await install();
        if (code is 1641 or 3010) throw new InvalidOperationException(
            "Windows restart is required to finish the prerequisite installation. Restart Windows, then run this setup again.");
        if (!present())
            throw new InvalidOperationException(
                $"The required runtime is still unavailable (installer exit code {code}). Installation was not committed. Retry setup or contact your IT administrator.");
    }

    /// <summary>Installs the bundled Microsoft prerequisite when it is not already present.</summary>
    internal static async Task InstallAsync(string temporaryRoot, Action<string> status)
    {
        if (IsNative) return;

        var ocr = IsOcr;
        var name = ocr ? "vc_redist.x64.exe" : "MicrosoftEdgeWebView2RuntimeInstallerX64.exe";

        await EnsureAsync(ocr ? VcInstalled : WebViewInstalled, async () =>
        {
            status(ocr ? "Installing Microsoft Visual C++ x64 for the optional OCR module. Windows may request administrator approval…"
                : "WebView2 is required for Station and is missing. Installing the bundled Microsoft WebView2 Runtime…");
            var assembly = Assembly.GetExecutingAssembly();
            await using var resource = assembly.GetManifestResourceStream("Prerequisite.exe")
                ?? throw new InvalidOperationException("Bundled prerequisite is missing.");
            // Single throws if the hash entry is missing or duplicated.
            var expected = assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(a => a.Key == "PrerequisiteSHA256").Value!;
            var digest = Convert.ToHexString(await SHA256.HashDataAsync(resource));
            if (!string.Equals(digest, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The bundled prerequisite is damaged.");
            // Rewind after hashing, otherwise the copy below would be empty.
            resource.Position = 0;

            Directory.CreateDirectory(temporaryRoot);
            var destination = Path.Combine(temporaryRoot, name);
            await using (var target = File.Create(destination))
                await resource.CopyToAsync(target);

            // The runas verb requires shell execute, so VC++ runs elevated with its own UI.
            // WebView2 runs directly with no window.
            var info = new ProcessStartInfo(destination) { UseShellExecute = ocr, CreateNoWindow = !ocr };
            if (ocr) info.Verb = "runas";
            foreach (var argument in ocr ? new[] { "/install", "/passive", "/norestart" } : new[] { "/silent", "/install" })
                info.ArgumentList.Add(argument);
            using var process = Process.Start(info) ?? throw new InvalidOperationException("The prerequisite installer could not start.");
            await process.WaitForExitAsync();
            return process.ExitCode;
        });
    }
}
