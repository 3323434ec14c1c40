namespace BeldeRa.Services;

/// <summary>Textos y comportamiento de cada acción. Un solo sitio: el panel, el aviso y la bandeja no se contradicen.</summary>
public static class PowerActionInfo
{
    /// <summary>La hibernación, la suspensión y el cierre de sesión las cuenta BeldeRa solo.</summary>
    public static bool UsesInternalTimer(PowerAction action) => action is
        PowerAction.Hibernar or PowerAction.Suspender or PowerAction.CerrarSesion;

    /// <summary>
    /// These modes wait for a condition (inactivity or end of download), not a fixed time.
    /// </summary>
    public static bool IsCondition(ScheduleMode mode) => mode is
        ScheduleMode.Inactividad or ScheduleMode.Descarga;

    /// <summary>
    /// Any value other than the four named ones falls to sign-out; the same holds in every switch
    /// in this class.
    /// </summary>
    public static string NombreAccion(PowerAction action) => action switch
    {
        PowerAction.Apagar => "Apagado",
        PowerAction.Reiniciar => "Reinicio",
        PowerAction.Hibernar => "Hibernación",
        PowerAction.Suspender => "Suspensión",
        _ => "Cierre de sesión",
    };

    public static string Nombre(PowerAction action) => action switch
    {
        PowerAction.Apagar => "Apagar",
        PowerAction.Reiniciar => "Reiniciar",
        PowerAction.Hibernar => "Hibernar",
        PowerAction.Suspender => "Suspender",
        _ => "Cerrar sesión",
    };

    /// <summary>Título de la cuenta atrás de cada acción.</summary>
    public static string Titulo(PowerAction action) => action switch
    {
        PowerAction.Apagar => "Apagado en",
        PowerAction.Reiniciar => "Reinicio en",
        PowerAction.Hibernar => "Hibernación en",
        PowerAction.Suspender => "Suspensión en",
        _ => "Cierre de sesión en",
    };

    public static string AvisoUnMinuto(PowerAction action) => action switch
    {
        PowerAction.Apagar => "Se apagará en 1 minuto",
        PowerAction.Reiniciar => "Se reiniciará en 1 minuto",
        PowerAction.Hibernar => "Se hibernará en 1 minuto",
        PowerAction.Suspender => "Se suspenderá en 1 minuto",
        _ => "Se cerrará la sesión en 1 minuto",
    };

    /// <summary>Clave del recurso de icono de cada acción.</summary>
    public static string IconKey(PowerAction action) => action switch
    {
        PowerAction.Apagar => "IcoPower",
        PowerAction.Reiniciar => "IcoRestart",
        PowerAction.Hibernar => "IcoHibernate",
        PowerAction.Suspender => "IcoMoon",
        _ => "IcoLogout",
    };
}
