namespace EvdeTix.Station.Native;

/// <summary>
/// The default value of a ScheduleFrequency is Once, the first member.
/// </summary>
internal enum ScheduleFrequency { Once, Daily, Interval }
internal enum ScheduleDecision { Wait, Start, Missed, DesktopUnavailable }
