/*
 * Drives UsageService through Load only, without Start, so no WPF timer or power events run. Each
 * test writes usage.json itself to set up what earlier runs left, then loads fresh instances as
 * new starts. It checks sealed sessions, the notice, history clearing, the stopwatch, today's
 * total and the formats.
 */
using System.Text.Json;
using BeldeRa.Services;
using Xunit;

namespace BeldeRa.Tests;

/// <summary>Tiempo: las sesiones de uso, sin el temporizador de WPF.</summary>
public class UsageTests : TestEnv
{
    /// <summary>
    /// Writes with default options; the folder is created first because File.WriteAllText doesn't
    /// create it.
    /// </summary>
    private static void Write(UsageData data)
    {
        Directory.CreateDirectory(StateStore.Folder);
        File.WriteAllText(UsageService.FilePath, JsonSerializer.Serialize(data));
    }

    /// <summary>
    /// A fresh instance plus Load acts as a new start: a leftover open session is sealed, the
    /// notice is set, and a new session opens and is saved.
    /// </summary>
    private static UsageService Loaded()
    {
        var usage = new UsageService();
        usage.Load();
        return usage;
    }

    [Fact]
    public void A_session_left_open_is_sealed_as_sudden_and_offered_as_notice()
    {
        // The session started three hours ago and was last seen two hours in; sealing keeps the
        // saved last moment, so the duration is 2 h, not 3.
        var start = DateTime.UtcNow.AddHours(-3);
        Write(new UsageData { Current = new UsageSession { StartUtc = start, LastUtc = start.AddHours(2) } });

        var usage = Loaded();

        var sudden = Assert.Single(usage.Data.History);
        Assert.Equal("repentino", sudden.End);
        Assert.Equal(TimeSpan.FromHours(2), sudden.Duration);
        Assert.Same(sudden, usage.PendingNotice);
        Assert.True(usage.CurrentDuration < TimeSpan.FromMinutes(1));
    }

    [Fact]
    public void A_session_ends_once_and_only_computer_ends_are_noticed()
    {
        var first = Loaded();
        first.EndSession("normal");
        // The second call finds no open session and does nothing.
        first.EndSession("app");
        Assert.Equal("normal", Assert.Single(first.Data.History).End);

        var second = Loaded();
        Assert.Equal("normal", second.PendingNotice?.End);
        // An app ending isn't offered as a notice on the next start.
        second.EndSession("app");

        var third = Loaded();
        Assert.Null(third.PendingNotice);
        Assert.Equal(new[] { "normal", "app" }, third.Data.History.Select(s => s.End));
    }

    [Fact]
    public void A_corrupt_file_starts_empty()
    {
        Directory.CreateDirectory(StateStore.Folder);
        File.WriteAllText(UsageService.FilePath, "no es json");

        var usage = Loaded();

        Assert.Empty(usage.Data.History);
        Assert.Null(usage.PendingNotice);
    }

    [Fact]
    public void Clearing_history_keeps_the_current_session_and_the_stopwatch()
    {
        var start = DateTime.UtcNow.AddHours(-3);
        // The collection initializer adds to the default History list.
        Write(new UsageData { History = { new UsageSession { StartUtc = start, LastUtc = start.AddHours(1), End = "app" } } });
        var usage = Loaded();
        usage.StopwatchToggle();
        Thread.Sleep(30);
        usage.StopwatchToggle();
        var paused = usage.Stopwatch;

        usage.ClearHistory();

        Assert.Empty(usage.Data.History);
        Assert.False(usage.StopwatchRunning);
        Assert.True(paused > TimeSpan.Zero);
        Assert.Equal(paused, usage.Stopwatch);
        // Ending adds the current session to the cleared history, so a reload finds just that one.
        usage.EndSession("app");
        Assert.Single(Loaded().Data.History);

        usage.StopwatchReset();
        Assert.Equal(TimeSpan.Zero, usage.Stopwatch);
    }

    [Fact]
    public void Today_counts_only_todays_part_of_each_session()
    {
        var midnight = DateTime.Today.ToUniversalTime();
        var sinceMidnight = DateTime.UtcNow - midnight;
        // The first session ends before midnight and adds nothing; the second counts only from
        // midnight, which is half the time elapsed today. The session that Loaded opens adds
        // almost nothing, hence the five-second margin.
        Write(new UsageData
        {
            History =
            {
                new UsageSession { StartUtc = midnight.AddHours(-3), LastUtc = midnight.AddHours(-2), End = "normal" },
                new UsageSession { StartUtc = midnight.AddHours(-1), LastUtc = midnight + sinceMidnight / 2, End = "normal" },
            },
        });

        var total = Loaded().TodayTotal();

        Assert.InRange(total, sinceMidnight / 2, sinceMidnight / 2 + TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void Formats()
    {
        Assert.Equal("01:02:03", UsageService.FormatClock(new TimeSpan(1, 2, 3)));
        Assert.Equal("26:00:00", UsageService.FormatClock(TimeSpan.FromHours(26)));
        // 2:05:40 floors to 2 h 5 min rather than rounding up.
        Assert.Equal("2 h 5 min", UsageService.FormatDuration(new TimeSpan(2, 5, 40)));
        Assert.Equal("45 min", UsageService.FormatDuration(TimeSpan.FromMinutes(45)));
        Assert.Equal("Hoy", UsageService.FormatDay(DateTime.Now));
        Assert.Equal("Ayer", UsageService.FormatDay(DateTime.Today.AddDays(-1)));
        Assert.Equal("Lunes 07/12", UsageService.FormatDay(new DateTime(2026, 12, 7, 10, 0, 0)));

        var start = DateTime.Today.AddHours(9).AddMinutes(15);
        // The times are built in local time and converted to UTC, since FormatRange converts them
        // back for display.
        var session = new UsageSession { StartUtc = start.ToUniversalTime(), LastUtc = start.AddHours(2).ToUniversalTime() };
        Assert.Equal("Hoy, 09:15 – 11:15", UsageService.FormatRange(session));

        // Each of the four reasons has its own text, and none falls to the default.
        var texts = new[] { "normal", "app", "repentino", "suspension" }.Select(SessionEnd.Texto).ToList();
        Assert.Equal(4, texts.Distinct().Count());
        Assert.DoesNotContain("Sin registrar", texts);
    }
}
