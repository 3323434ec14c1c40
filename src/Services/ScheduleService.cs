using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace BeldeRa.Services
{
    /// <summary>
    /// El «motor»: lleva la cuenta regresiva de la acción programada y le avisa
    /// a la ventana cuándo cambiar la pantalla. Vive mientras la app permanece
    /// abierta, incluso minimizada a la bandeja.
    /// </summary>
    /// <remarks>
    /// Usa un DispatcherTimer, así que los eventos se lanzan siempre en el
    /// hilo de WPF y la ventana se suscribe sin preocuparse.
    /// </remarks>
    public sealed class ScheduleService
    {
        // --- Tiempo desde el arranque del sistema (kernel32). ---
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Executes and cancels through shutdown.exe; only ScheduleAsync, PostponeAsync,
        /// CancelAsync and ArmConditionAsync move those calls off the UI thread, while OnTimerTick
        /// calls it directly on the dispatcher.
        /// </summary>
        private readonly ShutdownService _shutdown;
        private readonly StateStore _store;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// True once the one-minute warning has fired for the current target, so OnTimerTick raises
        /// it at most once per countdown.
        /// </summary>
        private bool _warned;
        private bool _force;

        public ActivityMonitor Activity { get; } = new ActivityMonitor();

        /// <summary>Acción programada (activa o recordada).</summary>
        public PowerAction Action { get; private set; }

        /// <summary>Cómo se planificó, para mostrarlo: por minutos, hora o condición.</summary>
        public ScheduleMode Mode { get; private set; }

        /// <summary>Momento en que debería ocurrir (UTC). Null cuando no hay nada programado.</summary>
        public DateTime? TargetUtc { get; private set; }

        /// <summary>Momento en que se planificó (UTC), para graficar el progreso.</summary>
        public DateTime StartUtc { get; private set; }

        /// <summary>Minutos de red/teclado/mouse en reposo que se piden; 0 en las modalidades de tiempo.</summary>
        public int ConditionMinutes { get; private set; }

        /// <summary>Cuánto acumuló ya la condición (para mostrar «falta X min»).</summary>
        public TimeSpan QuietFor { get; private set; }

        /// <summary>
        /// A condition mode also counts as active, because UpdateCondition always sets TargetUtc
        /// while it is armed.
        /// </summary>
        public bool IsActive => TargetUtc.HasValue;

        /// <summary>False cuando el temporizador es el del sistema (Windows avisa solo).</summary>
        public bool RunsInsideApp => IsActive && (PowerActionInfo.IsCondition(Mode) || PowerActionInfo.UsesInternalTimer(Action));

        /// <summary>True mientras la app pueda postergar; en modalidad condición no se puede.</summary>
        public bool CanPostpone => IsActive && !PowerActionInfo.IsCondition(Mode);

        public TimeSpan Remaining
        {
            get
            {
                if (TargetUtc is null)
                    return TimeSpan.Zero;
                // Clamped to zero so a target already passed reads as "nothing left" rather than a
                // negative span.
                var left = TargetUtc.Value - DateTime.UtcNow;
                return left < TimeSpan.Zero ? TimeSpan.Zero : left;
            }
        }

        /// <summary>Fracción restante 1 → 0, para la barra grande.</summary>
        public double Progress
        {
            get
            {
                if (TargetUtc is null)
                    return 0;
                // Example: armed at 10:00 for 10:30 gives 1800 s; at 10:15 Progress is 900/1800 =
                // 0.5.
                var total = (TargetUtc.Value - StartUtc).TotalSeconds;
                if (total <= 0)
                    return 0;
                return Math.Max(0, Math.Min(1, Remaining.TotalSeconds / total));
            }
        }

        public event EventHandler? StateChanged;
        public event EventHandler? Tick;
        public event EventHandler<string>? OneMinuteWarning;
        public event EventHandler<string>? ExecutionFailed;

        public ScheduleService(ShutdownService shutdown, StateStore store)
        {
            _shutdown = shutdown;
            _store = store;
            // Half a second keeps the displayed seconds smooth and fires the action at most about
            // 0.5 s late.
            _timer = new DispatcherTimer(DispatcherPriority.Normal) { Interval = TimeSpan.FromMilliseconds(500) };
            _timer.Tick += OnTimerTick;
        }

        /// <summary>Vuelve al arrancar: recupera un apagado vigente y descarta uno ya cumplido.</summary>
        public void Restore()
        {
            // Restore expects StateStore.Load to have run first; otherwise Current is a fresh
            // empty state and nothing is restored.
            var state = _store.Current;
            var target = AppState.FromIso(state.TargetUtc);
            // A missing start falls back to now, which makes the boot comparison below keep the
            // schedule.
            var start = AppState.FromIso(state.StartUtc) ?? DateTime.UtcNow;
            // Defaults only satisfy definite assignment; they are used only when both TryParse
            // calls succeed.
            var action = PowerAction.Apagar;
            var mode = ScheduleMode.Minutos;
            var valid = target is not null &&
                        Enum.TryParse(state.Action, out action) &&
                        Enum.TryParse(state.Mode, out mode);

            // A condition target is never compared with now: it is recomputed from idle time, so
            // only the minutes have to be valid.
            var condition = valid && PowerActionInfo.IsCondition(mode);
            if (valid)
                valid = condition ? state.ConditionMinutes >= 1 : target!.Value > DateTime.UtcNow;

            // Lo programado en el sistema no sobrevive a un arranque de Windows:
            // si arrancó desde entonces, se descarta y no se relanza nada.
            if (valid && (condition || !PowerActionInfo.UsesInternalTimer(action)) && BootTimeUtc() > start)
                valid = false;

            // Stale state is erased only when a countdown was actually stored, so a clean start
            // writes nothing.
            if (!valid)
            {
                if (state.TargetUtc is not null)
                {
                    state.ClearCountdown();
                    _store.Save();
                }
                return;
            }

            Action = action;
            Mode = mode;
            _force = state.ForceClose;
            if (condition)
            {
                ConditionMinutes = state.ConditionMinutes;
                Activity.ResetNetwork();
                UpdateCondition();
                _warned = false;     // en reposo el aviso no tiene sentido
            }
            else
            {
                StartUtc = start;
                TargetUtc = target;
                // Recuperó un resto menor de un minuto: no se repite el aviso al instante.
                _warned = Remaining.TotalSeconds <= 60;
            }
            _timer.Start();
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Programa la acción a los <paramref name="seconds"/> segundos.</summary>
        public async Task<OpResult> ScheduleAsync(PowerAction action, int seconds, ScheduleMode mode, bool force)
        {
            if (seconds < 1)
                return OpResult.Fail("El tiempo debe ser mayor que cero.");
            var internalTimer = PowerActionInfo.UsesInternalTimer(action);

            // Sólo hay que tocar al sistema si ahora programa él. El «/a» se hace
            // dentro de la misma tarea que el programado: así no hay un cancelar
            // y un agendar en vuelo a la vez.
            var hadSystemShutdown = IsActive && !RunsInsideApp;
            // shutdown.exe can block for up to 15 s, so it runs off the UI thread; the state below
            // is changed only after it succeeds, so a failed call leaves the old schedule intact.
            var done = await Task.Run(() =>
            {
                if (internalTimer)
                {
                    if (hadSystemShutdown)
                        _shutdown.Cancel(out _);
                    return OpResult.Success("OK");
                }
                return _shutdown.ScheduleSystem(action, seconds, force);
            });
            if (!done.Ok)
                return done;

            Action = action;
            Mode = mode;
            _force = force;
            StartUtc = DateTime.UtcNow;
            TargetUtc = StartUtc.AddSeconds(seconds);
            // Schedules of a minute or less skip the warning, which would otherwise fire on the
            // very first tick.
            _warned = seconds <= 60;
            Persist();
            _timer.Start();
            StateChanged?.Invoke(this, EventArgs.Empty);
            return OpResult.Success(PowerActionInfo.Nombre(action) + " programado para " + DescribeTarget() + ".");
        }

        /// <summary>Arma la acción para cuando lleve los <paramref name="minutes"/> minutos en reposo.</summary>
        public async Task<OpResult> ArmConditionAsync(PowerAction action, ScheduleMode mode, int minutes, bool force)
        {
            if (minutes < 1)
                return OpResult.Fail("El tiempo debe ser mayor que cero.");
            // Lo que había programado el sistema ya no cuenta porque ahora
            // manda un vigilante interno: se libera para evitar disparos repetidos.
            if (IsActive && !RunsInsideApp)
                await Task.Run(() => _shutdown.Cancel(out _));

            Action = action;
            Mode = mode;
            _force = force;
            ConditionMinutes = minutes;
            Activity.ResetNetwork();          // sólo cuenta la actividad de aquí en adelante
            UpdateCondition();
            _warned = false;                   // en reposo el aviso no tiene sentido
            // StartUtc here is rewritten on every tick by UpdateCondition, so the arming moment is
            // stored explicitly for the reboot check in Restore.
            Persist(DateTime.UtcNow);
            _timer.Start();
            StateChanged?.Invoke(this, EventArgs.Empty);
            var accion = PowerActionInfo.Nombre(action);
            return OpResult.Success(mode == ScheduleMode.Inactividad
                ? accion + " cuando lleves " + minutes + " min sin usar la PC."
                : accion + " cuando termine la descarga.");
        }

        /// <summary>Suma <paramref name="minutes"/> al plazo actual (siempre hacia adelante).</summary>
        public async Task<OpResult> PostponeAsync(int minutes)
        {
            if (!CanPostpone)
                return OpResult.Fail("No hay nada que posponer.");

            var now = DateTime.UtcNow;
            // Postponing an overdue target counts from now, so the result is always in the future;
            // example: 2 min left plus 10 gives 12 min from now.
            var newTarget = (TargetUtc > now ? TargetUtc!.Value : now).AddMinutes(minutes);
            // Rounded up so the system delay never ends before the new target.
            var seconds = (int)Math.Ceiling((newTarget - now).TotalSeconds);

            // Se reescribe el temporizador del sistema (sólo había uno).
            // El temporizador propio se reescribe con la propia app.
            if (!PowerActionInfo.UsesInternalTimer(Action))
            {
                var action = Action;
                var force = _force;
                var moved = await Task.Run(() => _shutdown.ScheduleSystem(action, seconds, force));
                if (!moved.Ok)
                    return OpResult.Fail("No se pudo posponer. " + moved.Message);
            }

            // Recomputed from seconds, not newTarget, so the in-app target matches the
            // whole-second delay handed to shutdown.exe.
            TargetUtc = DateTime.UtcNow.AddSeconds(seconds);
            _warned = seconds <= 60;
            Persist();
            StateChanged?.Invoke(this, EventArgs.Empty);
            return OpResult.Success("Pospuesto " + minutes + " min: " + DescribeTarget() + ".");
        }

        /// <summary>Cancela lo programado (también lo que haya dejado el sistema).</summary>
        public async Task<OpResult> CancelAsync()
        {
            // Read before StopCountdown clears TargetUtc, which would make both flags false.
            var hadInternal = RunsInsideApp;
            string detail = "";
            // /a always runs, even with nothing scheduled, so a system shutdown left by another
            // run is also aborted.
            var outcome = await Task.Run(() => _shutdown.Cancel(out detail));
            var hadAnything = IsActive;
            StopCountdown();

            if (outcome == ShutdownService.CancelOutcome.Cancelled)
                return OpResult.Success("Apagado cancelado.");
            if (hadInternal) // lo propio lo eliminamos nosotros; da igual si /a encontraba algo
                return OpResult.Success(PowerActionInfo.Nombre(Action) + " cancelado.");
            if (outcome == ShutdownService.CancelOutcome.NothingScheduled)
                return OpResult.Success(hadAnything ? "Cuenta regresiva cancelada." : "No había nada programado.");
            return OpResult.Fail(detail);
        }

        private string DescribeTarget()
        {
            var local = TargetUtc!.Value.ToLocalTime();
            // Only "today" or "tomorrow" is possible: targets more than a day away would still be
            // called "mañana".
            var dia = local.Date == DateTime.Today ? "hoy" : "mañana";
            return dia + " a las " + local.ToString("HH:mm");
        }

        private void StopCountdown()
        {
            _timer.Stop();
            var wasActive = TargetUtc.HasValue;
            TargetUtc = null;
            // The stored countdown is cleared even when nothing was active, so leftover state
            // never survives.
            _store.Current.ClearCountdown();
            _store.Save();
            if (wasActive)
                StateChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Persist(DateTime? armedUtc = null)
        {
            var state = _store.Current;
            state.Action = Action.ToString();
            state.Mode = Mode.ToString();
            state.StartUtc = AppState.ToIso(armedUtc ?? StartUtc);
            // Requires TargetUtc to be set; every caller sets it just before.
            state.TargetUtc = AppState.ToIso(TargetUtc!.Value);
            state.ConditionMinutes = PowerActionInfo.IsCondition(Mode) ? ConditionMinutes : 0;
            state.ForceClose = _force;
            _store.Save();
        }

        /// <summary>Recalcula el vencimiento a partir de la inactividad acumulada (tope en los minutos).</summary>
        private void UpdateCondition()
        {
            var target = TimeSpan.FromMinutes(ConditionMinutes);
            var quiet = Mode == ScheduleMode.Inactividad ? ActivityMonitor.IdleTime() : Activity.NetworkQuietFor();
            // Idle time is capped at the requested minutes, so the target never lands in the past
            // by more than now.
            QuietFor = quiet > target ? target : quiet;
            TargetUtc = DateTime.UtcNow + (target - QuietFor);
            // StartUtc is moved with the target so Progress always measures against the full
            // requested span.
            StartUtc = TargetUtc.Value - target;
        }

        private void OnTimerTick(object? sender, EventArgs e)
        {
            if (TargetUtc is null)
            {
                _timer.Stop();
                return;
            }

            var condition = PowerActionInfo.IsCondition(Mode);
            if (condition)
                UpdateCondition();

            var remaining = Remaining;
            var internalTimer = PowerActionInfo.UsesInternalTimer(Action);

            // En modalidad condición, si vuelve la actividad, el aviso se rearma.
            if (condition && remaining.TotalSeconds > 75)
                _warned = false;
            // In condition mode with a system action, the warning is left to Windows' own notice
            // after the one-minute hand-off.
            if ((!condition || internalTimer) && !_warned && remaining.TotalSeconds <= 60)
            {
                _warned = true;
                OneMinuteWarning?.Invoke(this, PowerActionInfo.AvisoUnMinuto(Action));
            }

            Tick?.Invoke(this, EventArgs.Empty);

            if (remaining > TimeSpan.Zero)
                return;

            var action = Action;

            // En modalidad condición, al cumplirse se le encarga al sistema la acción
            // con un plazo de un minuto, y desde ahí se sigue como una programación
            // por minutos. Si el sistema no la acepta, se detiene y se informa el error.
            if (condition && !internalTimer)
            {
                // Runs synchronously on the UI thread and can block it for up to the 15 s process
                // timeout.
                var fired = _shutdown.ScheduleSystem(action, 60, _force);
                if (fired.Ok)
                {
                    // Switching to Minutos makes later ticks treat this as a plain countdown, so
                    // this branch cannot fire twice.
                    Mode = ScheduleMode.Minutos;
                    StartUtc = DateTime.UtcNow;
                    TargetUtc = StartUtc.AddSeconds(60);
                    _warned = false;                 // con un minuto armado, el aviso de «queda menos de un minuto» sí corresponde
                    Persist();
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    StopCountdown();
                    ExecutionFailed?.Invoke(this, fired.Message);
                }
                return;
            }

            // Stopped before executing so a slow or failing action cannot re-trigger on the next
            // tick.
            StopCountdown();

            // Si lo programó Windows, él se encarga; sólo el temporizador propio
            // ejecuta la acción aquí.
            if (internalTimer)
            {
                var r = _shutdown.ExecuteNow(action);
                if (!r.Ok)
                    ExecutionFailed?.Invoke(this, r.Message);
            }
        }

        /// <summary>Momento del último arranque (hora UTC aproximada).</summary>
        private static DateTime BootTimeUtc()
        {
            try
            {
                // Approximate: the uptime in GetTickCount64 keeps counting during sleep, and any
                // exception falls back to MinValue, so the reboot check never discards.
                return DateTime.UtcNow - TimeSpan.FromMilliseconds(GetTickCount64());
            }
            catch (Exception)
            {
                return DateTime.MinValue;
            }
        }
    }
}
