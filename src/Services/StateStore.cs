using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Text;
using System.Text.Json;

namespace BeldeRa.Services;

/// <summary>
/// Estado persistente de la app, guardado en %APPDATA%\BeldeRa\state.json.
/// </summary>
[DataContract]
public sealed class AppState
{
    /// <summary>Acción programada (nombre de PowerAction).</summary>
    [DataMember] public string? Action { get; set; }

    /// <summary>Modalidad (nombre de ScheduleMode).</summary>
    [DataMember] public string? Mode { get; set; }

    /// <summary>Momento del apagado, UTC en ISO-8601 (null si no hay nada programado).</summary>
    [DataMember] public string? TargetUtc { get; set; }

    /// <summary>Momento en que se programó, UTC en ISO-8601.</summary>
    [DataMember] public string? StartUtc { get; set; }

    /// <summary>Minutos de reposo que pide la modalidad condición (0 si no era el caso).</summary>
    [DataMember] public int ConditionMinutes { get; set; }

    /// <summary>Horario de la agenda diaria y sus días (vacía si no hay agenda).</summary>
    [DataMember] public string? DailyTime { get; set; }
    /// <summary>
    /// The daily schedule days, stored as a string next to DailyTime.
    /// </summary>
    [DataMember] public string? DailyDays { get; set; }

    /// <summary>Si el usuario desactivó el aviso de actualización.</summary>
    [DataMember] public bool UpdateCheckDisabled { get; set; }

    /// <summary>Última vez que se comprobó la versión.</summary>
    [DataMember] public string? LastUpdateCheckUtc { get; set; }

    /// <summary>Si se fuerza el cierre de las aplicaciones abiertas.</summary>
    [DataMember] public bool ForceClose { get; set; }

    /// <summary>Si ya se le avisó, al cerrar, que BeldeRa quedaba en la bandeja.</summary>
    [DataMember] public bool TrayHintShown { get; set; }

    /// <summary>Versión que corrió la última vez (para mostrar «qué hay de nuevo»).</summary>
    [DataMember] public string? LastRunVersion { get; set; }

    public static string ToIso(DateTime utc) => utc.ToString("o", CultureInfo.InvariantCulture);

    public static DateTime? FromIso(string? s)
    {
        // Null or empty means no value, not an error.
        if (string.IsNullOrEmpty(s))
            return null;
        // RoundtripKind keeps the "o" format's Z marker, so stored UTC values come back as UTC.
        return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
            ? dt.ToUniversalTime()
            : null;
    }

    public void ClearCountdown()
    {
        // Only countdown fields are cleared; preferences such as ForceClose and the daily schedule
        // are kept.
        Action = Mode = TargetUtc = StartUtc = null;
        ConditionMinutes = 0;
    }
}

public sealed class StateStore
{
    public static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BeldeRa");

    public string FilePath => Path.Combine(Folder, "state.json");

    public AppState Current { get; private set; } = new();

    private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    public void Load()
    {
        try
        {
            // A missing file leaves the defaults; any read or parse error also resets to a blank
            // state, so a corrupt file never stops startup.
            if (!File.Exists(FilePath))
                return;
            var loaded = Deserialize(File.ReadAllText(FilePath, Encoding.UTF8));
            if (loaded is not null)
                Current = loaded;
        }
        catch (Exception)
        {
            Current = new AppState();
        }
    }

    public void Save()
    {
        try
        {
            SaveFile(FilePath, Serialize(Current));
        }
        catch (Exception)
        {
            // Guardar el estado no puede tirar la app.
        }
    }

    /// <summary>Escribe un archivo de la carpeta de la app; lo usan también otros servicios.</summary>
    internal static void SaveFile(string path, string text)
    {
        Directory.CreateDirectory(Folder);
        var temp = path + ".tmp";
        // Written to a temp file first, so a crash while writing leaves the previous
        // file whole; only the short delete-then-move gap can lose it.
        File.WriteAllText(temp, text, new UTF8Encoding(false));
        if (File.Exists(path))
            File.Delete(path);
        File.Move(temp, path);
    }

    private static string Serialize(AppState s) => JsonSerializer.Serialize(s, Options);
    private static AppState? Deserialize(string json) => JsonSerializer.Deserialize<AppState>(json, Options);
}
