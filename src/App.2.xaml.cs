/*
 * Starts BeldeRa as a single instance and wires its shared services together. The first process
 * owns a named mutex and listens on a named event. A later process signals that event and shuts
 * down before creating any services. The first process builds static services, loads saved state,
 * and connects tray commands and schedule events to the tray and to in-app notices. It then
 * restores the schedule, starts hourly-gated update checks and creates the main window. Exit goes
 * through ExitApp, which sets IsExiting so the main window really closes; OnExit then frees the
 * wait handle, the event and the mutex.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using BeldeRa.Services;

namespace BeldeRa
{
    /// <summary>
    /// BeldeRa: menú para apagar, reiniciar o programar el apagado de la PC.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Both names must match across processes: the mutex decides which process is first, and
        /// the event lets a later one ask the first to show its window.
        /// </summary>
        private const string MutexName = "ALVOLIX.BeldeRa.SingleInstance";
        private const string ShowEventName = "ALVOLIX.BeldeRa.Show";
        /// <summary>
        /// These three handles live for the whole process and are released in OnExit.
        /// </summary>
        private Mutex? _mutex;
        private EventWaitHandle? _showEvent;
        private RegisteredWaitHandle? _showWait;

        /// <summary>
        /// Set once in OnStartup after the mutex check, so in a second instance they stay null;
        /// IsSecondInstance relies on that.
        /// </summary>
        public static ShutdownService Power { get; private set; } = null!;
        public static TaskSchedulerService Tasks { get; private set; } = null!;
        public static StartupService AutoStart { get; private set; } = null!;
        public static StateStore Store { get; private set; } = null!;
        public static ScheduleService Schedule { get; private set; } = null!;
        public static TrayService Tray { get; private set; } = null!;
        public static ToastService Toast { get; private set; } = null!;
        /// <summary>
        /// Set only by ExitApp; MainWindow.OnClosing reads it to choose between hiding to the tray
        /// and really closing.
        /// </summary>
        public static bool IsExiting { get; private set; }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Nada debe tumbar la app: errores low-level quedan capturados.
            DispatcherUnhandledException += OnDispatcherException;
            // Installed before the mutex check so the second-instance path is covered as well.
            AppDomain.CurrentDomain.UnhandledException += OnDomainException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, ex) => ex.SetObserved();

            // isFirst is true only when this call created the mutex; only then does this thread
            // own it and later release it in OnExit.
            _mutex = new Mutex(true, MutexName, out bool isFirst);
            if (!isFirst)
            {
                // Ya hay una instancia: despertarla y salir.
                SignalFirstInstance();
                // Returning here skips base.OnStartup and every service below, so the static
                // properties remain null in this process.
                Shutdown();
                return;
            }

            base.OnStartup(e);

            Power = new ShutdownService();
            Tasks = new TaskSchedulerService();
            AutoStart = new StartupService();
            Toast = new ToastService();
            Store = new StateStore();
            // State is loaded before ScheduleService is built because the schedule receives the
            // store.
            Store.Load();
            Schedule = new ScheduleService(Power, Store);

            Tray = new TrayService();
            Tray.OpenRequested += (_, _) => ShowMainWindow();
            // These async lambdas run as async void, so an exception from them is raised on the
            // dispatcher and reaches OnDispatcherException.
            Tray.CancelRequested += async (_, _) => await CancelFromTray();
            Tray.PostponeRequested += async (_, _) => await PostponeFromTray();
            Tray.ExitRequested += (_, _) => ExitApp();

            // Tick only refreshes the countdown text; StateChanged also updates whether the tray
            // offers postponing.
            Schedule.Tick += (_, _) => UpdateTrayTooltip();
            Schedule.StateChanged += (_, _) =>
            {
                UpdateTrayTooltip();
                Tray.SetCanPostpone(Schedule.CanPostpone);
            };
            Schedule.OneMinuteWarning += (_, msg) =>
            {
                // The balloon is added only when the action depends on the app staying open; the
                // in-app warning window is requested in every case.
                if (Schedule.RunsInsideApp)
                    Tray.ShowBalloon("BeldeRa", msg, error: true);
                WarningWindow.ShowFor(msg);
            };
            Schedule.ExecutionFailed += (_, msg) =>
            {
                Tray.ShowBalloon("BeldeRa", msg, error: true);
                Toast.Show(msg, ToastKind.Error);
            };

            // Restore runs after all handlers are attached, so any events it raises already reach
            // the tray.
            Schedule.Restore();
            UpdateTrayTooltip();

            ListenForSecondInstance();
            StartUpdateChecks();

            var main = new MainWindow();
            MainWindow = main;
            // The flag is matched case-insensitively; when present the window is still created and
            // set as MainWindow, so the tray can show it later.
            bool startMinimized = e.Args.Any(a =>
                string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase));
            if (!startMinimized)
                main.Show();
        }

        /// <summary>
        /// Revisión automática en segundo plano: al inicio y luego cada 6 horas.
        /// Se limita a 1 revisión por día.
        /// </summary>
        private void StartUpdateChecks()
        {
            // The first tick comes 20 seconds after start; the handler then stretches the interval
            // to 6 hours.
            _updateTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(20), // primera revisión poco después de iniciar
            };
            _updateTimer.Tick += async (_, _) =>
            {
                _updateTimer!.Interval = TimeSpan.FromHours(6);
                await AutoCheckForUpdates();
            };
            _updateTimer.Start();
        }

        private System.Windows.Threading.DispatcherTimer? _updateTimer;

        private static async Task AutoCheckForUpdates()
        {
            var st = Store.Current;
            // Example: last check at 08:00 UTC, ticks at 14:00 and 20:00 skip because less than 24
            // hours passed; the tick near 08:00 the next day checks again.
            if (st.UpdateCheckDisabled) return;
            var last = AppState.FromIso(st.LastUpdateCheckUtc);
            if (last.HasValue && DateTime.UtcNow - last.Value < TimeSpan.FromHours(24)) return;

            var r = await UpdateService.CheckAsync();
            // The timestamp is saved only after a successful check, so a network failure is
            // retried at the next 6-hour tick.
            if (!r.Ok) return; // silencioso: no molestamos si falla la red
            st.LastUpdateCheckUtc = AppState.ToIso(DateTime.UtcNow);
            Store.Save();
            if (r.HasUpdate) NotifyUpdate(r);
        }

        public static void NotifyUpdate(UpdateCheck r)
        {
            // Clicking the balloon opens the download URL from the check result.
            Tray.ShowBalloon(
                "Nueva versión de BeldeRa",
                $"Ya está disponible la versión {UpdateService.Format(r.Latest)}. Haz clic aquí para descargarla.",
                error: false,
                onClick: () => ShellService.Open(r.Url));
        }

        public static void ShowMainWindow()
        {
            // Does nothing when there is no main window of this type.
            if (Current.MainWindow is MainWindow w)
                w.BringToFront();
        }

        private static void UpdateTrayTooltip()
        {
            // Example: an active schedule with 5 minutes left shows the action title followed by
            // the formatted countdown.
            if (Schedule.IsActive)
                Tray.SetTooltip($"BeldeRa · {PowerActionInfo.Titulo(Schedule.Action)} {TimeInput.FormatCountdown(Schedule.Remaining)}");
            else
                Tray.SetTooltip("BeldeRa · Nada programado");
        }

        private static async Task PostponeFromTray()
        {
            // The result is shown both as a tray balloon, marked as an error when it failed, and
            // as an in-window toast.
            var r = await Schedule.PostponeAsync(10);
            Tray.ShowBalloon("BeldeRa", r.Message, error: !r.Ok);
            Toast.Show(r);
        }

        private static async Task CancelFromTray()
        {
            var r = await Schedule.CancelAsync();
            Tray.ShowBalloon("BeldeRa", r.Message, error: !r.Ok);
            Toast.Show(r);
        }

        public static void ExitApp()
        {
            // Confirmation is asked only when the schedule runs inside the app; choosing to stay
            // returns with nothing changed.
            if (Schedule.RunsInsideApp &&
                !DialogWindow.Confirm(Current.MainWindow, "¿Salir de BeldeRa?",
                    $"{PowerActionInfo.Nombre(Schedule.Action)} está programado y necesita que BeldeRa siga abierto. Si sales, no se ejecutará.",
                    "Salir de todos modos", "Quedarme"))
            {
                return;
            }
            // Must be set before closing the main window, otherwise OnClosing would cancel the
            // close and only hide it.
            IsExiting = true;
            Tray?.Dispose();
            Current.MainWindow?.Close();
            Current.Shutdown();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // The wait is unregistered before its event is disposed so the callback cannot
                // fire on a disposed handle.
                _showWait?.Unregister(null);
                _showEvent?.Dispose();
                // Only the owning first instance releases the mutex; in a second instance it was
                // never owned. Any failure here is ignored.
                if (_mutex != null && !IsSecondInstance)
                    _mutex.ReleaseMutex();
                _mutex?.Dispose();
            }
            catch
            {
                /* cierre inmediato: el sistema libera el mutex igual */
            }
            base.OnExit(e);
        }

        /// <summary>
        /// Valid because a second instance returns from OnStartup before Schedule is assigned.
        /// </summary>
        private bool IsSecondInstance => Schedule == null; // la segunda instancia muere antes de cargar servicios

        // ========== Instancia única ==========

        private void ListenForSecondInstance()
        {
            // AutoReset means each signal wakes the wait once and the event resets by itself.
            _showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
            // Not run-once, so every later launch shows the window again; the callback runs on a
            // pool thread and marshals to the UI thread.
            _showWait = ThreadPool.RegisterWaitForSingleObject(_showEvent, (_, _) =>
            {
                Dispatcher.BeginInvoke(new Action(ShowMainWindow));
            }, null, Timeout.Infinite, false);
        }

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        private const int ASFW_ANY = -1;

        private static void SignalFirstInstance()
        {
            try
            {
                // Lets any process take the foreground, so the first instance's BringToFront can
                // activate its window.
                AllowSetForegroundWindow(ASFW_ANY);
                // If the first instance has not opened its event yet, nothing is signaled and this
                // process still exits.
                if (EventWaitHandle.TryOpenExisting(ShowEventName, out var evt))
                {
                    using (evt) evt.Set();
                }
            }
            catch
            {
                /* si no se puede despertar, no pasa nada: ya hay una instancia corriendo */
            }
        }

        // ========== Red de seguridad ==========

        private void OnDispatcherException(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking it handled keeps the dispatcher loop running after the message.
            e.Handled = true; // un fallo de UI no cierra la app
            ShowError(e.Exception);
        }

        private static void OnDomainException(object? sender, UnhandledExceptionEventArgs e)
        {
            // This handler can only report the error; it cannot mark the exception handled.
            ShowError(e.ExceptionObject as Exception);
        }

        private static void ShowError(Exception? ex)
        {
            // A null or non-Exception object gives the detail "desconocido".
            string msg = "Ocurrió un error inesperado. BeldeRa seguirá funcionando.\n\nDetalle: " +
                         (ex?.Message ?? "desconocido");
            try { MessageBox.Show(msg, "BeldeRa", MessageBoxButton.OK, MessageBoxImage.Warning); }
            catch { /* nunca dejar que el manejador de errores lance más errores */ }
        }
    }
}
