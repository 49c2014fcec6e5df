using System.Text.Json;
using EvdeTix.Station.Native;

namespace EvdeTix.Tests.Station;

public class ScheduleTests : IDisposable
{
    static readonly DateTimeOffset Due = new(2026, 3, 10, 9, 0, 0, TimeSpan.Zero);
    readonly string _profile = Directory.CreateTempSubdirectory("evdetix-schedules-").FullName;

    public void Dispose() => Directory.Delete(_profile, true);

    /// <summary>
    /// Every helper schedule repeats every 15 minutes at 09:00, is enabled, next runs at Due and
    /// has no last result.
    /// </summary>
    static StationSchedule Schedule(string frequency) =>
        new(Guid.NewGuid(), Guid.NewGuid(), Enum.Parse<ScheduleFrequency>(frequency), 15, new TimeOnly(9, 0), true, Due, null);

    // Central European rules: clocks go forward on the last Sunday of March at 02:00 and back on
    // the last Sunday of October at 03:00.
    static readonly TimeZoneInfo Central = TimeZoneInfo.CreateCustomTimeZone("Test/Central", TimeSpan.FromHours(1), "Test", "Test", "Test summer",
    [
        TimeZoneInfo.AdjustmentRule.CreateAdjustmentRule(DateTime.MinValue.Date, DateTime.MaxValue.Date, TimeSpan.FromHours(1),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 2, 0, 0), 3, 5, DayOfWeek.Sunday),
            TimeZoneInfo.TransitionTime.CreateFloatingDateRule(new DateTime(1, 1, 1, 3, 0, 0), 10, 5, DayOfWeek.Sunday))
    ]);

    /// <summary>
    /// One minute early waits. One minute late and idle starts. Busy one minute late waits. A
    /// non-interactive session gives DesktopUnavailable. Ten minutes late while busy counts as
    /// missed.
    /// </summary>
    [Theory]
    [InlineData("Once", -1, false, true, "Wait")]
    [InlineData("Once", 1, false, true, "Start")]
    [InlineData("Daily", 1, true, true, "Wait")]
    [InlineData("Interval", 1, false, false, "DesktopUnavailable")]
    [InlineData("Interval", 10, true, true, "Missed")]
    public void Decide_starts_a_due_run_waits_while_busy_and_reports_late_or_locked_runs(string frequency, int minutesAfterDue, bool busy, bool interactive, string expected)
    {
        Assert.Equal(expected, Schedule(frequency).Decide(Due.AddMinutes(minutesAfterDue), busy, interactive).ToString());
    }

    [Fact]
    public void Consume_records_the_result_and_moves_the_next_run()
    {
        var now = Due.AddMinutes(1);
        // A one-off schedule is disabled with no next run once consumed.
        var once = Schedule("Once").Consume(now, TimeZoneInfo.Utc, "Running");
        Assert.False(once.Enabled);
        Assert.Null(once.NextRun);
        Assert.Equal("Running", once.LastResult);
        // Daily moves on from the due time, not from now: Due plus one day. Interval moves on from
        // now: now plus 15 minutes.
        Assert.Equal(Due.AddDays(1), Schedule("Daily").Consume(now, TimeZoneInfo.Utc, "Missed").NextRun);
        Assert.Equal(now.AddMinutes(15), Schedule("Interval").Consume(now, TimeZoneInfo.Utc, "Skipped").NextRun);
    }

    [Fact]
    public void NextDaily_keeps_the_local_time_across_a_daylight_saving_change()
    {
        // This is the day before clocks go forward, so the next 09:00 falls in summer time at
        // +02:00.
        var saturday = new DateTimeOffset(2026, 3, 28, 10, 0, 0, TimeSpan.FromHours(1));
        var next = StationSchedule.NextDaily(saturday, new TimeOnly(9, 0), Central);
        Assert.Equal(new DateTimeOffset(2026, 3, 29, 9, 0, 0, TimeSpan.FromHours(2)), next);
        Assert.Equal(TimeSpan.FromHours(2), next.Offset);
        // 02:30 does not exist on the morning clocks go forward; it runs at 03:30.
        Assert.Equal(new DateTimeOffset(2026, 3, 29, 3, 30, 0, TimeSpan.FromHours(2)), StationSchedule.NextDaily(saturday, new TimeOnly(2, 30), Central));
        // 02:30 happens twice when clocks go back; the first one is taken.
        Assert.Equal(new DateTimeOffset(2026, 10, 25, 2, 30, 0, TimeSpan.FromHours(2)),
            StationSchedule.NextDaily(new DateTimeOffset(2026, 10, 24, 12, 0, 0, TimeSpan.FromHours(2)), new TimeOnly(2, 30), Central));
    }

    [Fact]
    public void Schedule_store_reads_back_what_it_saved_and_keeps_a_damaged_file()
    {
        var store = new StationScheduleStore(_profile);
        // A missing file loads as an empty list.
        Assert.Empty(store.Load().Schedules);
        var named = new StationSchedule(Guid.NewGuid(), Guid.NewGuid(), "Invoices", Due, new TimeOnly(7, 45), ScheduleFrequency.Daily, 15, true, Due);
        // The second schedule is disabled with no next run, so nulls and the last result must
        // survive the round trip.
        var settings = new StationScheduleSettings([named, Schedule("Interval") with { Enabled = false, NextRun = null, LastResult = "Missed" }], true);
        store.Save(settings);

        var loaded = new StationScheduleStore(_profile).Load();
        Assert.True(loaded.KeepAwake);
        // Records compare by value, so every field of each schedule is checked.
        Assert.Equal(settings.Schedules, loaded.Schedules);
        Assert.Equal("Invoices", loaded.Schedules[0].ProjectName);

        // A damaged file throws and is left untouched, not replaced with defaults.
        File.WriteAllText(Path.Combine(_profile, "schedules.json"), "{ damaged");
        Assert.ThrowsAny<JsonException>(store.Load);
        Assert.Equal("{ damaged", File.ReadAllText(Path.Combine(_profile, "schedules.json")));
    }
}
