using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace ZenbeLia.Desktop;

/// <summary>Supportable, path-free startup evidence that survives a closed console window.</summary>
internal static class StartupDiagnostics
{
    /// <summary>
    /// Writes one log per component and replaces the previous run's log. I/O, access and security
    /// failures return null, so they do not hide the startup error being reported; other exceptions
    /// still propagate.
    /// </summary>
    internal static string? Record(string component, string stage, Exception error)
    {
        try
        {
            var folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ZenbeLiaSupport");
            Directory.CreateDirectory(folder);
            var path = System.IO.Path.Combine(folder, $"{component}-startup.log");
            var report = new StringBuilder()
                .AppendLine($"{DateTimeOffset.UtcNow:O} {component} {stage}")
                .AppendLine($"Windows {Environment.OSVersion.Version}; OS {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}; process {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}")
                .AppendLine($"Station {Assembly.GetEntryAssembly()?.GetName().Version}; .NET {Environment.Version}");
            // Walks the InnerException chain. Each level records only the type, HResult and method
            // names, never messages or file paths.
            for (var current = error; current is not null; current = current.InnerException)
            {
                report.AppendLine($"{current.GetType().FullName} (0x{current.HResult:X8})");
                if (current is Win32Exception win32)
                    report.AppendLine($"Win32 error: {win32.NativeErrorCode}");
                // false skips file and line information, so frames carry method names only.
                foreach (var frame in new StackTrace(current, false).GetFrames())
                {
                    var method = frame.GetMethod();
                    if (method is not null)
                        report.AppendLine($"  {method.DeclaringType?.FullName}.{method.Name}");
                }
            }
            File.WriteAllText(path, report.ToString());
            return path;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return null;
        }
    }

    /// <summary>
    /// path is null when Record could not write the log.
    /// </summary>
    internal static string ReportLocation(string? path) =>
        path is null ? "Windows Event Viewer may have more details." : $"Support log: {path}";
}
