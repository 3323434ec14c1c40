using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace BeldeRa.Services;

/// <summary>Una sesión de uso: desde que se abrió hasta el último momento en que se la vio.</summary>
[DataContract]
public sealed class UsageSession
{
    [DataMember] public DateTime StartUtc { get; set; }

    /// <summary>Último momento visto; una vez sellada, el fin de la sesión.</summary>
    [DataMember] public DateTime LastUtc { get; set; }

    /// <summary>Por qué terminó (ver <see cref="SessionEnd"/>); null mientras sigue abierta.</summary>
    [DataMember] public string? End { get; set; }

    [JsonIgnore] public TimeSpan Duration => LastUtc > StartUtc ? LastUtc - StartUtc : TimeSpan.Zero;
}

/// <summary>Lo que se guarda en usage.json, junto a state.json.</summary>
[DataContract]
public sealed class UsageData
{
    /// <summary>Sesiones selladas, la más antigua primero.</summary>
    [DataMember] public List<UsageSession> History { get; set; } = new();

    /// <summary>La sesión abierta; si al arrancar sigue aquí, el proceso terminó sin cerrarla.</summary>
    [DataMember] public UsageSession? Current { get; set; }
}

/// <summary>Los porqués con que se sella una sesión.</summary>
public static class SessionEnd
{
    public const string Normal = "normal";
    public const string App = "app";
    public const string Repentino = "repentino";
    public const string Suspension = "suspension";

    public static string Texto(string? end) => end switch
    {
        Normal => "Apagado o cierre de sesión",
        App => "Se cerró la app",
        Repentino => "Se apagó de repente",
        Suspension => "Suspendida",
        _ => "Sin registrar",
    };
}

/// <summary>
/// Cuánto se usa la computadora: una sesión por encendido (o por despertar de la suspensión),
/// con el porqué de su fin, y un cronómetro que se puede pausar.
/// </summary>
public sealed class UsageService
{
    /// <summary>Cada cuántos segundos se guarda el último momento visto de la sesión abierta.</summary>
    private const int SaveEvery = 30;

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };
    private static readonly string[] Dias = { "Domingo", "Lunes", "Martes", "Miércoles", "Jueves", "Viernes", "Sábado" };

    private readonly object _gate = new();
    private UsageSession _current = new() { StartUtc = DateTime.UtcNow, LastUtc = DateTime.UtcNow };
    private int _ticks;
    private TimeSpan _stopwatch;
    private DateTime? _stopwatchSinceUtc;

    public static string FilePath => Path.Combine(StateStore.Folder, "usage.json");

    public UsageData Data { get; private set; } = new();

    /// <summary>La última sesión de la vez anterior, si terminó con la computadora, para avisarla al arrancar.</summary>
    public UsageSession? PendingNotice { get; private set; }

    public event EventHandler? Tick;

    public TimeSpan CurrentDuration => _current.End == null ? DateTime.UtcNow - _current.StartUtc : _current.Duration;

    public DateTime CurrentStartLocal => _current.StartUtc.ToLocalTime();

    public TimeSpan Stopwatch => _stopwatch + (_stopwatchSinceUtc is DateTime since ? DateTime.UtcNow - since : TimeSpan.Zero);

    public bool StopwatchRunning => _stopwatchSinceUtc.HasValue;

    public void Start()
    {
        Load();
        // Un segundo, en el hilo de WPF como el temporizador de ScheduleService.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        timer.Tick += (_, _) => OnTimerTick();
        timer.Start();
        // Suspender sella la sesión; al despertar empieza otra.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Suspend) EndSession(SessionEnd.Suspension);
            else if (e.Mode == PowerModes.Resume) OpenSession();
        };
    }

    /// <summary>
    /// Lee usage.json, sella como «repentino» la sesión que la vez anterior quedó abierta y abre la
    /// de ahora.
    /// </summary>
    internal void Load()
    {
        Data = Read() ?? new UsageData();
        if (Data.Current is UsageSession open)
        {
            // Sin un fin registrado: termina en el último momento que se guardó.
            open.End = SessionEnd.Repentino;
            Data.History.Add(open);
            Data.Current = null;
        }
        var last = Data.History.LastOrDefault();
        PendingNotice = last?.End is SessionEnd.Normal or SessionEnd.Repentino ? last : null;
        OpenSession();
    }

    private void OpenSession()
    {
        lock (_gate)
        {
            if (Data.Current != null) return;
            var now = DateTime.UtcNow;
            _current = new UsageSession { StartUtc = now, LastUtc = now };
            Data.Current = _current;
        }
        Save();
    }

    /// <summary>Sella la sesión abierta con su porqué. Las llamadas siguientes no hacen nada.</summary>
    public void EndSession(string reason)
    {
        lock (_gate)
        {
            if (Data.Current == null) return;
            _current.LastUtc = DateTime.UtcNow;
            _current.End = reason;
            Data.History.Add(_current);
            Data.Current = null;
        }
        Save();
    }

    private void OnTimerTick()
    {
        if (++_ticks % SaveEvery == 0) Save();
        Tick?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Lo usado hoy: la parte de hoy de cada sesión guardada más la de ahora.</summary>
    public TimeSpan TodayTotal()
    {
        var today = DateTime.Today.ToUniversalTime();
        TimeSpan Part(DateTime start, DateTime end) =>
            end > today && end > start ? end - (start > today ? start : today) : TimeSpan.Zero;
        var total = Data.History.Aggregate(TimeSpan.Zero, (sum, s) => sum + Part(s.StartUtc, s.LastUtc));
        // Una vez sellada, la sesión de ahora ya está en el historial.
        return _current.End == null ? total + Part(_current.StartUtc, DateTime.UtcNow) : total;
    }

    public void StopwatchToggle()
    {
        if (_stopwatchSinceUtc is DateTime since)
        {
            _stopwatch += DateTime.UtcNow - since;
            _stopwatchSinceUtc = null;
        }
        else
        {
            _stopwatchSinceUtc = DateTime.UtcNow;
        }
    }

    public void StopwatchReset()
    {
        _stopwatch = TimeSpan.Zero;
        _stopwatchSinceUtc = null;
    }

    /// <summary>Borra las sesiones anteriores; la de ahora y el cronómetro siguen.</summary>
    public void ClearHistory()
    {
        lock (_gate) Data.History.Clear();
        Save();
    }

    /// <summary>Guarda como StateStore, por un archivo temporal, para no dejar usage.json a medias.</summary>
    public void Save()
    {
        lock (_gate)
        {
            try
            {
                if (Data.Current != null) Data.Current.LastUtc = DateTime.UtcNow;
                StateStore.SaveFile(FilePath, JsonSerializer.Serialize(Data, Options));
            }
            catch (Exception)
            {
                // Guardar el historial no puede tirar la app.
            }
        }
    }

    private static UsageData? Read()
    {
        // Un archivo que falta o no se entiende empieza vacío.
        try { return File.Exists(FilePath) ? JsonSerializer.Deserialize<UsageData>(File.ReadAllText(FilePath, Encoding.UTF8), Options) : null; }
        catch (Exception) { return null; }
    }

    // ── formatos ────────────────────────────────────────────────

    // Los formatos de TimeInput, sobre los segundos o minutos ya cumplidos (sin redondear hacia arriba).
    public static string FormatClock(TimeSpan t) => TimeInput.FormatCountdown(TimeSpan.FromSeconds(Math.Floor(t.TotalSeconds)));

    public static string FormatDuration(TimeSpan t) => TimeInput.Humanize(TimeSpan.FromMinutes(Math.Floor(t.TotalMinutes)));

    /// <summary>«Hoy», «Ayer» o el día de la semana con la fecha, p. ej. «Lunes 07/12».</summary>
    public static string FormatDay(DateTime local)
    {
        if (local.Date == DateTime.Today) return "Hoy";
        if (local.Date == DateTime.Today.AddDays(-1)) return "Ayer";
        return Dias[(int)local.DayOfWeek] + " " + local.ToString("dd/MM");
    }

    /// <summary>El día de la sesión y su inicio y fin, p. ej. «Ayer, 09:15 – 11:30».</summary>
    public static string FormatRange(UsageSession s)
    {
        var start = s.StartUtc.ToLocalTime();
        return FormatDay(start) + ", " + start.ToString("HH:mm") + " – " + s.LastUtc.ToLocalTime().ToString("HH:mm");
    }
}
