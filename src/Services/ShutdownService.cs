using System;
using System.Runtime.InteropServices;

namespace BeldeRa.Services;

/// <summary>
/// Programa y cancela los apagados con <c>shutdown.exe</c> (/s /t N /c "…" y /a
/// para abortar) y traduce los errores, con timeout para que nada cuelgue la app.
/// </summary>
public sealed class ShutdownService
{
    private const string Comentario = "Apagado programado por BeldeRa";

    /// <summary>Codigo que devuelve /a cuando nada estaba programado.</summary>
    public const int ErrorShutdownNotInProgress = 1116;

    /// <summary>Codigo que devuelve /s /t cuando ya habia un apagado en curso.</summary>
    public const int ErrorShutdownIsScheduled = 1190;

    [DllImport("powrprof.dll", SetLastError = true)]
    private static extern bool SetSuspendState(bool hibernate, bool forceCritical, bool disableWakeEvent);

    /// <summary>
    /// Deja el apagado correspondiente a la acción en marcha. Si ya había uno,
    /// lo relanza limpio (cancelar + programar) en vez de fallar.
    /// </summary>
    public OpResult ScheduleSystem(PowerAction action, int seconds, bool force)
    {
        // Every action other than Reiniciar is scheduled as /s; callers send only system-timer
        // actions here.
        var flag = action == PowerAction.Reiniciar ? "/r" : "/s";
        var args = $"{flag} /t {seconds} /c \"{Comentario}\"" + (force ? " /f" : "");

        var result = Run(args);
        // Only a clean 1190 triggers the abort-and-retry; a failure to start the process is
        // reported as is.
        if (result.Started && result.ExitCode == ErrorShutdownIsScheduled)
        {
            // Ya había uno: se retira y se vuelve a programar, sin quedarse a medias.
            Run("/a");
            result = Run(args);
        }
        return result.Ok ? OpResult.Success("Programado") : OpResult.Fail(Explain(result, "No se pudo programar la acción."));
    }

    public enum CancelOutcome { Cancelled, NothingScheduled, Failed }

    public CancelOutcome Cancel(out string detail)
    {
        var result = Run("/a");
        detail = string.Empty;
        if (result.Ok) return CancelOutcome.Cancelled;
        // Exit code 1116 from /a is reported as NothingScheduled, not as an error, so the caller
        // can tell "no shutdown" from "could not cancel".
        if (result.Started && result.ExitCode == ErrorShutdownNotInProgress) return CancelOutcome.NothingScheduled;
        detail = Explain(result, "No se pudo cancelar.");
        return CancelOutcome.Failed;
    }

    /// <summary>
    /// Ejecuta de inmediato lo que esperaba el temporizador interno (hibernar,
    /// suspender, cerrar sesión), para las que no hay un «/t» al que encargárselo.
    /// </summary>
    public OpResult ExecuteNow(PowerAction action)
    {
        switch (action)
        {
            case PowerAction.Hibernar:
                {
                    // Like /l, /h gets no /t, which is why the app's own timer has to fire it.
                    var r = Run("/h");
                    return r.Ok
                        ? OpResult.Success("Hibernando")
                        : OpResult.Fail("No se pudo hibernar. Es posible que la hibernación esté desactivada (se activa con \"powercfg /h on\" como administrador).");
                }

            case PowerAction.Suspender:
                return Suspend();

            case PowerAction.CerrarSesion:
                {
                    var r = Run("/l");
                    return r.Ok ? OpResult.Success("Cerrando sesión") : OpResult.Fail(Explain(r, "No se pudo cerrar la sesión."));
                }

            default:
                {
                    var flag = action == PowerAction.Reiniciar ? "/r" : "/s";
                    var r = Run(flag + " /t 0");
                    return r.Ok ? OpResult.Success("OK") : OpResult.Fail(Explain(r, "No se pudo ejecutar la acción."));
                }
        }
    }

    /// <summary>
    /// Suspende con SetSuspendState de powrprof.dll; si la API no lo logra,
    /// recurre al comando «rundll32 powrprof.dll,SetSuspendState».
    /// </summary>
    private static OpResult Suspend()
    {
        try
        {
            if (SetSuspendState(hibernate: false, forceCritical: false, disableWakeEvent: false))
                return OpResult.Success("Suspendiendo");
        }
        catch (Exception) { /* caemos al respaldo rundll32 */ }

        // The fallback command is given a fixed argument string and the same 15 s limit as
        // shutdown.exe.
        var backup = ProcessRunner.Run(ProcessRunner.SystemTool("rundll32.exe"), "powrprof.dll,SetSuspendState 0,1,0", 15000);
        return backup.Ok ? OpResult.Success("Suspendiendo") : OpResult.Fail(Explain(backup, "No se pudo suspender el equipo."));
    }

    private static ProcessResult Run(string args) => ProcessRunner.Run(ProcessRunner.SystemTool("shutdown.exe"), args, 15000);

    /// <summary>Traduce los códigos frecuentes a algo claro en español.</summary>
    private static string Explain(ProcessResult r, string prefix)
    {
        if (!r.Started) return prefix + " " + r.Error;
        return r.ExitCode switch
        {
            5    => prefix + " Windows negó el permiso (acceso denegado).",
            ErrorShutdownIsScheduled => prefix + " Ya hay un apagado en curso.",
            1115 => prefix + " El sistema ya se está apagando.",
            _    => prefix + " " + r.Detail
        };
    }
}
