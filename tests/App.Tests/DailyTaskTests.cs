/*
 * Checks how day lists for the daily shutdown task are described and parsed, and that an invalid
 * time is refused.
 */
using BeldeRa.Services;
using Xunit;

namespace BeldeRa.Tests;

/// <summary>Apagado diario: los días de la tarea y su hora.</summary>
public class DailyTaskTests
{
    [Fact]
    public void Describe_days()
    {
        Assert.Equal("todos los días", TaskSchedulerService.Describe(new List<string>()));
        Assert.Equal("todos los días", TaskSchedulerService.Describe(TaskSchedulerService.AllDays));
        // Input order and letter case don't matter; one day, the five weekdays, the weekend or the
        // full set each get their own wording.
        Assert.Equal("de lunes a viernes", TaskSchedulerService.Describe(new[] { "FRI", "MON", "TUE", "WED", "THU" }));
        Assert.Equal("fines de semana", TaskSchedulerService.Describe(new[] { "SUN", "SAT" }));
        Assert.Equal("cada miércoles", TaskSchedulerService.Describe(new[] { "wed" }));
        Assert.Equal("L, X", TaskSchedulerService.Describe(new[] { "WED", "MON" }));
    }

    [Fact]
    public void Parse_drops_unknown_names_and_keeps_week_order()
    {
        // Only three-letter codes survive, in any case and once each: the Spanish name and the
        // empty tail are dropped, and FRI moves after MON.
        Assert.Equal(new[] { "MON", "FRI" }, TaskSchedulerService.Parse("fri, lunes ,MON,mon,"));
        Assert.Empty(TaskSchedulerService.Parse(null!));
    }

    [Fact]
    public void Create_refuses_an_invalid_time_before_running_anything()
    {
        var r = new TaskSchedulerService().Create("25:00", new[] { "MON" });
        Assert.False(r.Ok);
        Assert.Equal("No se pudo crear la tarea de apagado. Hora no válida.", r.Message);
    }
}
