using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeTix.Station.Native;

/// <summary>
/// The default value of a ScheduleFrequency is Once, the first member.
/// </summary>
internal enum ScheduleFrequency { Once, Daily, Interval }
internal enum ScheduleDecision { Wait, Start, Missed, DesktopUnavailable }

internal sealed record StationSchedule(Guid Id, Guid ProjectId, ScheduleFrequency Frequency, int IntervalMinutes, TimeOnly LocalTime,
    bool Enabled, DateTimeOffset? NextRun, string? LastResult)
{
    /// <summary>
    /// A run that could not start within this time after NextRun is reported as missed.
    /// </summary>
    internal static readonly TimeSpan MissedAfter = TimeSpan.FromMinutes(5);

    public string ProjectName { get; init; } = "";

    /// <summary>
    /// The planned time is kept only as NextRun, which is null for a disabled schedule. Internal, so
    /// the JSON reader uses the primary constructor.
    /// </summary>
    internal StationSchedule(Guid id, Guid projectId, string projectName, DateTimeOffset? planned, TimeOnly localTime,
        ScheduleFrequency frequency, int intervalMinutes, bool enabled, DateTimeOffset? nextRun)
        : this(id, projectId, frequency, intervalMinutes, localTime, enabled, nextRun, null) => ProjectName = projectName;

    public ScheduleDecision Decide(DateTimeOffset now, bool busy, bool desktopInteractive)
    {
        if (!Enabled || NextRun is not { } due || now < due) return ScheduleDecision.Wait;
        if (now - due > MissedAfter) return ScheduleDecision.Missed;
        // A busy Station waits inside the grace time; a locked or disconnected desktop is skipped at once.
        if (busy) return ScheduleDecision.Wait;
        return desktopInteractive ? ScheduleDecision.Start : ScheduleDecision.DesktopUnavailable;
    }

    /// <summary>
    /// Records the result and moves NextRun on: a one-time schedule is disabled, a daily one goes to
    /// the next local occurrence of its time, an interval one to now plus the interval.
    /// </summary>
    public StationSchedule Consume(DateTimeOffset now, TimeZoneInfo zone, string result) => Frequency switch
    {
        ScheduleFrequency.Daily => this with { NextRun = NextDaily(now, LocalTime, zone), LastResult = result },
        ScheduleFrequency.Interval => this with { NextRun = now.AddMinutes(IntervalMinutes), LastResult = result },
        _ => this with { Enabled = false, NextRun = null, LastResult = result }
    };

    /// <summary>
    /// The first instant after now at which the zone's clock shows the time.
    /// </summary>
    public static DateTimeOffset NextDaily(DateTimeOffset now, TimeOnly time, TimeZoneInfo zone)
    {
        var today = TimeZoneInfo.ConvertTime(now, zone).Date;
        var next = ResolveLocal(today + time.ToTimeSpan(), zone);
        return next > now ? next : ResolveLocal(today.AddDays(1) + time.ToTimeSpan(), zone);
    }

    /// <summary>
    /// A time repeated when clocks go back resolves to its first occurrence. A time skipped when
    /// clocks go forward takes the offset from before the change, so 02:30 becomes 03:30.
    /// </summary>
    public static DateTimeOffset ResolveLocal(DateTime local, TimeZoneInfo zone)
    {
        local = DateTime.SpecifyKind(local, DateTimeKind.Unspecified);
        var offset = zone.IsAmbiguousTime(local) ? zone.GetAmbiguousTimeOffsets(local).Max()
            : zone.IsInvalidTime(local) ? zone.GetUtcOffset(local.AddHours(-3))
            : zone.GetUtcOffset(local);
        return TimeZoneInfo.ConvertTime(new DateTimeOffset(local, offset), zone);
    }
}

internal sealed record StationScheduleSettings(StationSchedule[] Schedules, bool KeepAwake)
{
    public static StationScheduleSettings Empty { get; } = new([], false);
}

/// <summary>
/// Keeps the schedules in schedules.json in the profile.
/// </summary>
internal sealed class StationScheduleStore(string profile)
{
    static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
    readonly string _path = Path.Combine(profile, "schedules.json");

    /// <summary>
    /// A missing file gives empty settings; an unreadable one throws, so it is never replaced.
    /// </summary>
    public StationScheduleSettings Load()
    {
        if (!File.Exists(_path)) return StationScheduleSettings.Empty;
        var settings = JsonSerializer.Deserialize<StationScheduleSettings>(File.ReadAllText(_path), Options);
        if (settings?.Schedules is null || settings.Schedules.Any(s => s is null)) throw new InvalidDataException("schedules.json is not a schedule list.");
        return settings;
    }

    public void Save(StationScheduleSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(tmp, JsonSerializer.Serialize(settings, Options));
            File.Move(tmp, _path, true);
        }
        finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}

internal static class SchedulerDesktop
{
    [DllImport("user32.dll", SetLastError = true)] static extern nint OpenInputDesktop(uint flags, bool inherit, uint access);
    [DllImport("user32.dll", SetLastError = true)] static extern bool CloseDesktop(nint desktop);
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetUserObjectInformation(nint handle, int index, char[] buffer, int length, out int needed);

    /// <summary>
    /// True while this session's input desktop is the user's Default desktop, which is not the
    /// case when Windows is locked, at the sign-in screen or disconnected.
    /// </summary>
    public static bool IsInteractive()
    {
        var desktop = OpenInputDesktop(0, false, 0x0001); // DESKTOP_READOBJECTS
        if (desktop == 0) return false;
        try
        {
            var name = new char[64];
            return GetUserObjectInformation(desktop, 2, name, name.Length * 2, out _) // UOI_NAME
                && new string(name).TrimEnd('\0').Equals("Default", StringComparison.OrdinalIgnoreCase);
        }
        finally { CloseDesktop(desktop); }
    }
}

/// <summary>
/// Keeps the computer and the display awake from creation until Dispose.
/// </summary>
internal sealed class SchedulerPowerRequest : IDisposable
{
    [DllImport("kernel32.dll", SetLastError = true)] static extern nint PowerCreateRequest(ref ReasonContext context);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool PowerSetRequest(nint request, int type);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool PowerClearRequest(nint request, int type);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(nint handle);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ReasonContext { public uint Version; public uint Flags; public string Reason; }

    const int DisplayRequired = 0, SystemRequired = 1;
    nint _request;

    public SchedulerPowerRequest()
    {
        var reason = new ReasonContext { Version = 0, Flags = 1, Reason = "EvdeTix Station runs scheduled automations." }; // POWER_REQUEST_CONTEXT_SIMPLE_STRING
        _request = PowerCreateRequest(ref reason);
        if (_request == -1 || _request == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (!PowerSetRequest(_request, SystemRequired) || !PowerSetRequest(_request, DisplayRequired))
        {
            var error = new Win32Exception(Marshal.GetLastWin32Error());
            Dispose();
            throw error;
        }
    }

    public void Dispose()
    {
        if (_request is 0 or -1) return;
        PowerClearRequest(_request, SystemRequired);
        PowerClearRequest(_request, DisplayRequired);
        CloseHandle(_request);
        _request = 0;
    }
}
