/*
 * Declares the power actions and schedule modes the services choose between.
 */
namespace BeldeRa.Services
{
    public enum PowerAction { Apagar, Reiniciar, Hibernar, Suspender, CerrarSesion }

    public enum ScheduleMode { Minutos, AHora, Inactividad, Descarga }
}
