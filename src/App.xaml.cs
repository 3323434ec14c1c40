/*
 * Starts a single tray-resident instance of BeldeRa and wires its static services together.
 * OnStartup claims a named mutex; a later launch instead signals a named event that the first
 * instance waits on, then quits before any service is built. The first instance creates the
 * services in dependency order and routes schedule, tray and usage events to balloons, toasts and
 * the warning window. It then schedules delayed notices and update checks and finally creates the
 * main window. ExitApp sets IsExiting before closing the window so the window really closes, and
 * OnExit releases the shared handles.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using BeldeRa.Modules;
using BeldeRa.Services;

namespace BeldeRa;

public partial class App : Application
{
    private const string MutexName = "ALVOLIX.BeldeRa.SingleInstance";
    /// <summary>
    /// Name of the auto-reset event that a second launch sets to make the first instance show its
    /// window.
    /// </summary>
    private const string ShowEventName = "ALVOLIX.BeldeRa.Show";

    private System.Threading.Mutex? _mutex;
    private System.Threading.EventWaitHandle? _showEvent;
    private System.Threading.RegisteredWaitHandle? _showWait;
    private System.Windows.Threading.DispatcherTimer? _updateTimer;
    /// <summary>
    /// Keeps StartUpdate from running again while a download or install is under way; it is reset
    /// in StartUpdate's finally block.
    /// </summary>
    private static bool _updating;

    public static ShutdownService Power { get; private set; } = null!;
    public static TaskSchedulerService Tasks { get; private set; } = null!;
    public static StartupService AutoStart { get; private set; } = null!;
    public static StateStore Store { get; private set; } = null!;
    public static ScheduleService Schedule { get; private set; } = null!;
    public static TrayService Tray { get; private set; } = null!;
    public static ToastService Toast { get; private set; } = null!;
    public static UsageService Usage { get; private set; } = null!;
    public static bool IsExiting { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        // Makes legacy code-page encodings available through Encoding for the rest of the process.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        DispatcherUnhandledException += OnDispatcherException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainException;
        // Marks any unobserved task exception as observed so it goes no further.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (s, ex) => ex.SetObserved();

        // Takes ownership of the named mutex only when this call creates it; isFirst is false when
        // another process already holds it.
        _mutex = new System.Threading.Mutex(true, MutexName, out var isFirst);
        if (!isFirst)
        {
            // Returns before base.OnStartup and before any service is created, so Schedule stays
            // null and OnExit treats this process as a second instance that must not release the
            // mutex.
            SignalFirstInstance();
            Shutdown();
            return;
        }

        base.OnStartup(e);

        Power = new ShutdownService();
        Tasks = new TaskSchedulerService();
        AutoStart = new StartupService();
        Toast = new ToastService();
        // The store is loaded before ScheduleService receives it.
        Store = new StateStore();
        Store.Load();
        Schedule = new ScheduleService(Power, Store);

        Tray = new TrayService();
        Tray.OpenRequested += (_, _) => ShowMainWindow();
        Tray.CancelRequested += async (_, _) => await CancelFromTray();
        Tray.PostponeRequested += async (_, _) => await PostponeFromTray();
        Tray.ExitRequested += (_, _) => ExitApp();

        Schedule.Tick += (_, _) => UpdateTrayTooltip();
        Schedule.StateChanged += (_, _) =>
        {
            UpdateTrayTooltip();
            Tray.SetCanPostpone(Schedule.CanPostpone);
        };
        Schedule.OneMinuteWarning += (_, msg) =>
        {
            // The balloon is only shown when the action depends on BeldeRa staying open. The
            // warning window is always shown.
            if (Schedule.RunsInsideApp)
                Tray.ShowBalloon("BeldeRa", msg, warning: true);
            WarningWindow.ShowFor(msg);
        };
        Schedule.ExecutionFailed += (_, msg) =>
        {
            Tray.ShowBalloon("BeldeRa", msg, warning: true);
            Toast.Show(msg, ToastKind.Error);
        };
        // Called only after every handler above is attached, so anything it raises already reaches
        // the tray and the warning window.
        Schedule.Restore();
        // Sets the tooltip directly, whether or not Restore raised an event.
        UpdateTrayTooltip();

        Usage = new UsageService();
        Usage.Start();
        // Both the WPF and the system session-ending events record the session as ending normally.
        SessionEnding += (_, _) => Usage.EndSession(SessionEnd.Normal);
        Microsoft.Win32.SystemEvents.SessionEnding += (_, _) => Usage.EndSession(SessionEnd.Normal);
        ShowUsageNotice();
        ShowUpdatedNotice();

        ListenForSecondInstance();
        StartUpdateChecks();

        // MainWindow is assigned before it may be shown, because ShowMainWindow finds it through
        // Current.MainWindow. With --minimized, matched in any case, the window stays hidden until
        // the tray or a second launch calls ShowMainWindow.
        var main = new MainWindow();
        MainWindow = main;
        if (!Array.Exists(e.Args, a => string.Equals(a, "--minimized", StringComparison.OrdinalIgnoreCase)))
            main.Show();
    }

    /// <summary>
    /// Four seconds after startup, shows a balloon about the previous session that UsageService
    /// left pending. A Repentino end gets the sudden-shutdown title and the warning style, and
    /// clicking the balloon opens the main window. Does nothing when no notice is pending.
    /// </summary>
    private static void ShowUsageNotice()
    {
        var notice = Usage.PendingNotice;
        if (notice == null) return;
        bool sudden = notice.End == SessionEnd.Repentino;
        string msg = "La usaste " + UsageService.FormatDuration(notice.Duration)
                                  + " (" + UsageService.FormatRange(notice) + ").";
        // One-shot timer: it stops itself on its first tick.
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            Tray.ShowBalloon(
                sudden ? "Tu computadora se apagó de repente" : "Tu última sesión",
                msg, sudden, ShowMainWindow);
        };
        t.Start();
    }

    // Reviso si hay actualización casi al instante (por si el equipo se apaga
    // pronto) y luego cada pocas horas: una app que vive en la bandeja no
    // reinicia nunca, así que conviene mirar de vez en cuando.
    private void StartUpdateChecks()
    {
        // The first tick comes after 20 seconds; that tick stretches the interval to 6 hours for
        // every later tick.
        _updateTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(20)
        };
        _updateTimer.Tick += async (_, _) =>
        {
            _updateTimer.Interval = TimeSpan.FromHours(6);
            await AutoCheckForUpdates();
        };
        _updateTimer.Start();
    }

    /// <summary>
    /// Checks only when checks are not disabled and at least 24 hours have passed since the last
    /// successful check, so most 6-hourly ticks return early. With a check stamped at hour 0, the
    /// ticks near hours 6, 12 and 18 return, and the first tick at least 24 hours after the stamp
    /// checks again.
    /// </summary>
    private static async Task AutoCheckForUpdates()
    {
        var st = Store.Current;
        if (st.UpdateCheckDisabled) return;
        var last = AppState.FromIso(st.LastUpdateCheckUtc);
        if (last.HasValue && DateTime.UtcNow - last.Value < TimeSpan.FromHours(24)) return;

        var r = await UpdateService.CheckAsync();
        if (!r.Ok) return;          // sin red: reintenta en otro momento, sin molestar
        // The timestamp is saved only after a successful request, so a failed one is retried at
        // the next tick.
        st.LastUpdateCheckUtc = AppState.ToIso(DateTime.UtcNow);
        Store.Save();
        if (r.HasUpdate) NotifyUpdate(r);
    }

    // El globito es el aviso discreto; el clic lo lleva al diálogo de confirmación.
    public static void NotifyUpdate(UpdateCheck r)
    {
        Tray.ShowBalloon("Nueva versión de BeldeRa",
            "Ya está disponible la versión " + UpdateService.Format(r.Latest) +
            ". Haz clic aquí para " + (r.CanAutoInstall ? "actualizar." : "descargarla."),
            onClick: async () => await StartUpdate(r));
    }

    /// <summary>
    /// Ignored for null or while an update is running. Without auto-install it only opens r.Url in
    /// the shell and shows a toast if that fails. Otherwise it asks for confirmation, downloads the
    /// installer, saves usage and state, and runs the installer.
    /// </summary>
    public static async Task StartUpdate(UpdateCheck? r)
    {
        if (r == null || _updating) return;

        if (!r.CanAutoInstall)
        {
            var opened = ShellService.Open(r.Url);
            if (!opened.Ok) Toast.Show(opened);
            return;
        }

        ShowMainWindow();                       // el diálogo necesita una ventana visible
        string notes = string.IsNullOrWhiteSpace(r.Notas) ? "" : "Novedades: " + r.Notas + "\n\n";
        if (!DialogWindow.Confirm(Current.MainWindow,
                "¿Actualizar a la versión " + UpdateService.Format(r.Latest) + "?",
                notes + "BeldeRa se cerrará unos segundos y volverá a abrirse solo. " +
                "Si Windows pide permiso, acepta.",
                "Actualizar ahora", "Más tarde", friendly: true)) return;

        // Set only after confirmation, so declining leaves the guard clear.
        _updating = true;
        try
        {
            Toast.Show("Descargando la actualización…", ToastKind.Info);
            string installer = await UpdateService.DownloadInstallerAsync(r);
            // Usage and state are persisted before RunInstaller, since the app is expected to
            // close while the installer runs.
            Usage.Save();
            Store.Save();
            UpdateService.RunInstaller(installer);   // cierra y se reabre solo
            Toast.Show("Instalando la versión " + UpdateService.Format(r.Latest) + "…", ToastKind.Success);
        }
        catch (Exception ex)
        {
            // A Win32Exception is reported as a cancellation; any other failure shows its own
            // message.
            string msg = ex is Win32Exception
                ? "Se canceló la actualización."
                : "No se pudo actualizar (" + ex.Message + "). Puedes descargarla desde alvolix.com.";
            Toast.Show(msg, ToastKind.Error);
        }
        finally { _updating = false; }
    }

    /// <summary>
    /// Stores the running version whenever it differs from the saved one. Unless no version was
    /// saved before, it announces the update in a balloon two seconds later. The version is saved
    /// before the balloon is scheduled, so each version is announced once.
    /// </summary>
    private static void ShowUpdatedNotice()
    {
        string now = UpdateService.Format(UpdateService.Current);
        string? last = Store.Current.LastRunVersion;
        if (last == now) return;
        Store.Current.LastRunVersion = now;
        Store.Save();
        if (last == null) return;               // primera vez: nada que anunciar

        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        t.Tick += (_, _) =>
        {
            t.Stop();
            Tray.ShowBalloon("BeldeRa se actualizó", "Ya tienes la versión " + now + ".");
        };
        t.Start();
    }

    public static void ShowMainWindow()
    {
        // Does nothing until MainWindow has been assigned at the end of OnStartup.
        if (Current.MainWindow is MainWindow mw) mw.BringToFront();
    }

    private static void UpdateTrayTooltip()
    {
        Tray.SetTooltip(Schedule.IsActive
            ? "BeldeRa · " + PowerActionInfo.Titulo(Schedule.Action) + " " + TimeInput.FormatCountdown(Schedule.Remaining)
            : "BeldeRa · Nada programado");
    }

    private static async Task PostponeFromTray()
    {
        // Passes 10 to PostponeAsync and reports the result both as a balloon, in warning style
        // when it failed, and as a toast.
        var r = await Schedule.PostponeAsync(10);
        Tray.ShowBalloon("BeldeRa", r.Message, warning: !r.Ok);
        Toast.Show(r);
    }

    private static async Task CancelFromTray()
    {
        // Reports the result the same way as PostponeFromTray.
        var r = await Schedule.CancelAsync();
        Tray.ShowBalloon("BeldeRa", r.Message, warning: !r.Ok);
        Toast.Show(r);
    }

    public static void ExitApp()
    {
        // Asks for confirmation only when the scheduled action needs the app to keep running;
        // otherwise it exits at once.
        if (Schedule.RunsInsideApp &&
            !DialogWindow.Confirm(Current.MainWindow, "¿Salir de BeldeRa?",
                PowerActionInfo.Nombre(Schedule.Action) +
                " está programado y necesita que BeldeRa siga abierto. Si sales, no se ejecutará.",
                "Salir de todos modos", "Quedarme"))
            return;
        // Must be set before the main window is closed; otherwise its OnClosing would cancel the
        // close and only hide it.
        IsExiting = true;
        Usage?.EndSession(SessionEnd.App);
        Tray?.Dispose();
        Current.MainWindow?.Close();
        Current.Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // Stops the registered wait before its event handle is disposed. The mutex is released
            // only when this process owns it, since releasing an unowned mutex throws. Cleanup
            // errors are swallowed so base.OnExit still runs.
            _showWait?.Unregister(null);
            _showEvent?.Dispose();
            if (_mutex != null && !IsSecondInstance) _mutex.ReleaseMutex();
            _mutex?.Dispose();
        }
        catch (Exception) { }
        base.OnExit(e);
    }

    /// <summary>
    /// True only when OnStartup returned early, the one path that leaves Schedule unset.
    /// </summary>
    private bool IsSecondInstance => Schedule == null;

    private void ListenForSecondInstance()
    {
        // Auto-reset: each Set wakes the registered wait once and then resets the event.
        _showEvent = new System.Threading.EventWaitHandle(false,
            System.Threading.EventResetMode.AutoReset, ShowEventName);
        // The callback runs on a thread-pool thread, so it hops to the UI thread. executeOnlyOnce
        // is false, so the callback fires for every later launch.
        _showWait = System.Threading.ThreadPool.RegisterWaitForSingleObject(_showEvent,
            (_, _) => Dispatcher.BeginInvoke(ShowMainWindow), null, System.Threading.Timeout.Infinite, false);
    }

    private static void SignalFirstInstance()
    {
        try
        {
            // Lets any process, including the first instance, take the foreground when it
            // activates its window. If the event does not exist yet, nothing is signalled. Errors
            // are ignored because this process exits right after.
            AllowSetForegroundWindow(ASFW_ANY);
            if (System.Threading.EventWaitHandle.TryOpenExisting(ShowEventName, out var ev))
                using (ev) { ev.Set(); }
        }
        catch (Exception) { }
    }

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int processId);
    private const int ASFW_ANY = -1;

    // The one feature is safety shutdown — a silent crash would be dangerous.
    private void OnDispatcherException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marks the exception handled so the UI thread keeps running after the message.
        e.Handled = true;
        ShowError(e.Exception);
    }

    private static void OnDomainException(object sender, System.UnhandledExceptionEventArgs e)
    {
        // This event has no Handled flag, so the handler can only show the message.
        ShowError(e.ExceptionObject as Exception);
    }

    private static void ShowError(Exception? ex)
    {
        string msg = "Ocurrió un error inesperado. BeldeRa seguirá funcionando.\n\n" +
                     "Detalle: " + (ex?.Message ?? "desconocido");
        // A failure to show the box is ignored so the error handler itself never throws.
        try { System.Windows.MessageBox.Show(msg, "BeldeRa", MessageBoxButton.OK, MessageBoxImage.Warning); }
        catch (Exception) { }
    }
}
