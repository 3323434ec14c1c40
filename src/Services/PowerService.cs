/*
 * Enumerations of power actions and of scheduling trigger modes; no behavior.
 */
using System.Management;

namespace BeldeRa.Services;

public enum PowerAction
{
    Apagar,
    Reiniciar,
    Hibernar,
    Suspender,
    CerrarSesion,
}

public enum ScheduleMode
{
    Minutos,
    AHora,
    Inactividad,
    Descarga,
}
