/*
 * Checks the time input rules, what ShutdownService reports when shutdown.exe can't run, and that
 * StateStore keeps the countdown across a save and a load. The parsing tests pin the accepted
 * ranges and messages, and the state tests use the data folder that TestEnv places inside the
 * test's own directory.
 */
using BeldeRa.Services;
using Xunit;

namespace BeldeRa.Tests;

/// <summary>Programar una acción: lo que se escribe, shutdown.exe y el estado guardado.</summary>
public class ScheduleTests : TestEnv
{
    [Fact]
    public void Minutes_are_whole_and_in_range()
    {
        // Surrounding spaces are trimmed before parsing.
        Assert.True(TimeInput.TryParseMinutes(" 30 ", out var minutes, out _));
        Assert.Equal(30, minutes);
        Assert.False(TimeInput.TryParseMinutes("0", out _, out var low));
        Assert.Equal("Usa entre 1 y 5999 minutos.", low);
        // 6000 is one past the upper limit of 5999.
        Assert.False(TimeInput.TryParseMinutes("6000", out _, out _));
        // A minus sign fails as not a whole number, which gives a different message than the range
        // one.
        Assert.False(TimeInput.TryParseMinutes("-5", out _, out var sign));
        Assert.Equal("Escribe un número entero de minutos.", sign);
    }

    /// <summary>
    /// A colon, a dot, an h, no separator and a bare hour all read as a time; 930 splits into 9 and
    /// 30.
    /// </summary>
    [Theory]
    [InlineData("9:30", 9, 30)]
    [InlineData("9.30", 9, 30)]
    [InlineData("9h30", 9, 30)]
    [InlineData("930", 9, 30)]
    [InlineData("21", 21, 0)]
    public void Clock_forms(string text, int h, int m)
    {
        Assert.True(TimeInput.TryParseClock(text, out var time));
        Assert.Equal(new TimeSpan(h, m, 0), time);
    }

    /// <summary>
    /// Hour 24, minute 60 and a seconds part are all refused.
    /// </summary>
    [Theory]
    [InlineData("24")]
    [InlineData("9:60")]
    [InlineData("9:30:00")]
    public void Clock_refuses(string text) => Assert.False(TimeInput.TryParseClock(text, out _));

    [Fact]
    public void Seconds_until_a_passed_time_roll_to_tomorrow()
    {
        var now = new DateTime(2026, 12, 14, 10, 0, 0);
        Assert.Equal(3600, TimeInput.SecondsUntil(new TimeSpan(11, 0, 0), now));
        // With now at 10:00, 9:00 has already passed today, so it lands tomorrow: 23 hours.
        Assert.Equal(23 * 3600, TimeInput.SecondsUntil(new TimeSpan(9, 0, 0), now));
        // The same time as now counts as passed and gives a full day, never zero.
        Assert.Equal(24 * 3600, TimeInput.SecondsUntil(new TimeSpan(10, 0, 0), now));
    }

    [Fact]
    public void Humanize_and_countdown_round_up()
    {
        // 61 seconds rounds up to 2 min, and 0.2 seconds shows as one whole second in the
        // countdown.
        Assert.Equal("2 min", TimeInput.Humanize(TimeSpan.FromSeconds(61)));
        Assert.Equal("1 h 30 min", TimeInput.Humanize(TimeSpan.FromMinutes(90)));
        Assert.Equal("2 h", TimeInput.Humanize(TimeSpan.FromHours(2)));
        Assert.Equal("menos de 1 min", TimeInput.Humanize(TimeSpan.Zero));
        Assert.Equal("00:00:01", TimeInput.FormatCountdown(TimeSpan.FromSeconds(0.2)));
        Assert.Equal("100:00:00", TimeInput.FormatCountdown(TimeSpan.FromHours(100)));
    }

    [Fact]
    public void Shutdown_without_shutdown_exe_explains_and_cancel_fails()
    {
        // shutdown.exe can't run on the test machine, so both scheduling and cancelling report
        // that failure.
        var shutdown = new ShutdownService();

        var scheduled = shutdown.ScheduleSystem(PowerAction.Apagar, 600, force: false);
        Assert.False(scheduled.Ok);
        Assert.StartsWith("No se pudo programar la acción. No se pudo ejecutar shutdown.exe", scheduled.Message);

        Assert.Equal(ShutdownService.CancelOutcome.Failed, shutdown.Cancel(out var detail));
        Assert.StartsWith("No se pudo cancelar. No se pudo ejecutar shutdown.exe", detail);
    }

    [Fact]
    public void Countdown_is_saved_and_loaded_back()
    {
        var store = new StateStore();
        store.Current.Action = nameof(PowerAction.Reiniciar);
        store.Current.Mode = nameof(ScheduleMode.AHora);
        store.Current.TargetUtc = AppState.ToIso(new DateTime(2026, 12, 14, 22, 30, 0, DateTimeKind.Utc));
        store.Current.ForceClose = true;
        store.Current.DailyTime = "23:00";
        store.Save();

        var loaded = new StateStore();
        loaded.Load();
        Assert.StartsWith(Dir, loaded.FilePath);
        Assert.Equal("Reiniciar", loaded.Current.Action);
        Assert.Equal(new DateTime(2026, 12, 14, 22, 30, 0, DateTimeKind.Utc), AppState.FromIso(loaded.Current.TargetUtc));

        // ClearCountdown drops the action and the target but keeps ForceClose and the daily time.
        loaded.Current.ClearCountdown();
        Assert.Null(loaded.Current.Action);
        Assert.Null(loaded.Current.TargetUtc);
        Assert.True(loaded.Current.ForceClose);
        Assert.Equal("23:00", loaded.Current.DailyTime);
    }

    [Fact]
    public void Corrupt_state_loads_as_defaults()
    {
        var store = new StateStore();
        Directory.CreateDirectory(StateStore.Folder);
        File.WriteAllText(store.FilePath, "{ esto no es json");
        // This is set in memory first, so the test proves that Load replaced it with defaults.
        store.Current.ForceClose = true;

        store.Load();

        Assert.False(store.Current.ForceClose);
        Assert.Null(store.Current.TargetUtc);
    }
}
