/*
 * Lets the user pick a power action and a trigger (a number of minutes, a clock time, idle time or
 * a quiet network), shows a live preview of what will happen, and hands the request to
 * App.Schedule; it also turns a recurring daily task on and off through App.Tasks and App.Store.
 * Typed input flows through ReadSeconds, which yields seconds plus the effective mode for both
 * UpdatePreview and OnSchedule. Changes in the running schedule arrive through its Tick and
 * StateChanged events, which are subscribed on Loaded and removed on Unloaded, and drive
 * RefreshCountdown. The _ready and _busy flags gate the event handlers and stop async commands
 * from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Apagado;

public partial class ApagadoView : UserControl
{
    /// <summary>
    /// Re-runs the preview every 2 seconds, so the clock-based target text and the sampled network
    /// speed stay current while the user waits.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// A separate monitor used only to sample network speed for the preview when no download-based
    /// schedule is running.
    /// </summary>
    private readonly ActivityMonitor _previewNet = new();
    /// <summary>
    /// Set right after InitializeComponent, so handlers that check it do nothing while the XAML is
    /// still building the controls.
    /// </summary>
    private readonly bool _ready;
    /// <summary>
    /// Set by RunBusy; the schedule, postpone and cancel handlers return early while it is true, so
    /// only one command runs at a time.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Remembers whether the pulse animation is running, so SetPulse does not restart it on every
    /// countdown tick.
    /// </summary>
    private bool _pulsing;

    public ApagadoView()
    {
        InitializeComponent();
        _ready = true;

        // Restores saved settings; this runs after _ready is true, so any handlers these
        // assignments raise run normally.
        ForceCheck.IsChecked = App.Store.Current.ForceClose;

        if (!string.IsNullOrEmpty(App.Store.Current.DailyTime))
            DailyBox.Text = App.Store.Current.DailyTime;

        SetDays(TaskSchedulerService.Parse(App.Store.Current.DailyDays));

        SyncChips();
        // Called once by hand to apply the initial ForceCheck visibility, banner, icon and preview
        // for the default action.
        OnActionChanged(null, null);
        _previewTimer.Tick += (_, _) => UpdatePreview();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // These subscriptions are removed again in OnUnloaded, so the schedule service does not
        // keep calling into a view that is no longer shown.
        App.Schedule.Tick += OnScheduleTick;
        App.Schedule.StateChanged += OnScheduleChanged;
        _previewTimer.Start();

        // While a schedule is running, the controls show its action, and for condition modes also
        // its minutes and mode. Minute and clock schedules only set the action.
        if (App.Schedule.IsActive)
        {
            SelectAction(App.Schedule.Action);

            if (PowerActionInfo.IsCondition(App.Schedule.Mode))
            {
                ConditionBox.Text = App.Schedule.ConditionMinutes.ToString();
                (App.Schedule.Mode == ScheduleMode.Inactividad ? ModeIdle : ModeDownload).IsChecked = true;
            }
        }

        // No animation on first display, so the ring snaps straight to the current progress.
        RefreshCountdown(animate: false);
        UpdatePreview();
        RefreshDailyStatus();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        App.Schedule.Tick -= OnScheduleTick;
        App.Schedule.StateChanged -= OnScheduleChanged;
        _previewTimer.Stop();
    }

    /// <summary>
    /// The radio buttons are checked in a fixed order and the first checked one wins; with none
    /// checked the result is Apagar.
    /// </summary>
    private PowerAction SelectedAction
    {
        get
        {
            if (ActReiniciar.IsChecked == true) return PowerAction.Reiniciar;
            if (ActHibernar.IsChecked == true) return PowerAction.Hibernar;
            if (ActSuspender.IsChecked == true) return PowerAction.Suspender;
            if (ActSesion.IsChecked == true) return PowerAction.CerrarSesion;
            return PowerAction.Apagar;
        }
    }

    private void SelectAction(PowerAction a)
    {
        var b = a switch
        {
            PowerAction.CerrarSesion => ActSesion,
            PowerAction.Suspender => ActSuspender,
            PowerAction.Hibernar => ActHibernar,
            PowerAction.Reiniciar => ActReiniciar,
            _ => ActApagar
        };
        b.IsChecked = true;
    }

    private void OnActionChanged(object? sender, RoutedEventArgs? e)
    {
        if (!_ready) return;

        var wantsTimer = PowerActionInfo.UsesInternalTimer(SelectedAction);
        ForceCheck.Visibility = wantsTimer ? Visibility.Collapsed : Visibility.Visible;

        // While a schedule is running, the ring keeps the scheduled action's icon (set in
        // RefreshCountdown) instead of following the selection.
        if (!App.Schedule.IsActive)
            RingIcon.Data = (Geometry)FindResource(PowerActionInfo.IconKey(SelectedAction));

        UpdateBanner();
        UpdatePreview();
    }

    private void UpdateBanner()
    {
        var condition = PowerActionInfo.IsCondition(SelectedMode);
        // The banner shows for condition triggers and for actions that use the internal timer,
        // because both need the app to keep running; the text says which case applies.
        var needs = condition || PowerActionInfo.UsesInternalTimer(SelectedAction);

        InternalBanner.Visibility = needs ? Visibility.Visible : Visibility.Collapsed;
        InternalBannerText.Text = condition
            ? "BeldeRa debe quedar abierto (queda en la bandeja) para vigilar la condición."
            : "BeldeRa debe quedar abierto (queda en la bandeja) para ejecutar esta acción.";
    }

    /// <summary>
    /// Falls back to Minutos when none of the other mode radios is checked.
    /// </summary>
    private ScheduleMode SelectedMode
    {
        get
        {
            if (ModeClock.IsChecked == true) return ScheduleMode.AHora;
            if (ModeIdle.IsChecked == true) return ScheduleMode.Inactividad;
            if (ModeDownload.IsChecked == true) return ScheduleMode.Descarga;
            return ScheduleMode.Minutos;
        }
    }

    private void OnModeChanged(object? sender, RoutedEventArgs? e)
    {
        if (!_ready) return;

        var mode = SelectedMode;
        MinutesPanel.Visibility = mode == ScheduleMode.Minutos ? Visibility.Visible : Visibility.Collapsed;
        ClockPanel.Visibility = mode == ScheduleMode.AHora ? Visibility.Visible : Visibility.Collapsed;
        ConditionPanel.Visibility = PowerActionInfo.IsCondition(mode) ? Visibility.Visible : Visibility.Collapsed;

        if (mode == ScheduleMode.Inactividad)
        {
            ConditionText.Text = "Cuando nadie use el mouse ni el teclado durante:";
        }
        else if (mode == ScheduleMode.Descarga)
        {
            ConditionText.Text = "Cuando la descarga termine, es decir, cuando la red baje de "
                                 + ActivityMonitor.FormatSpeed(ActivityMonitor.QuietKBps)
                                 + " durante:";
            // Resets the preview monitor's network state and samples it once, so the speed shown
            // by the next preview comes from a fresh reading.
            _previewNet.ResetNetwork();
            _previewNet.NetworkQuietFor();
        }

        // Defaults are filled in only when the box is empty (20 min for idle, 3 min for download),
        // so a value the user typed is kept when switching between the two condition modes.
        if (PowerActionInfo.IsCondition(mode) && ConditionBox.Text.Trim().Length == 0)
            ConditionBox.Text = mode == ScheduleMode.Inactividad ? "20" : "3";

        UpdateBanner();
        UpdatePreview();
    }

    private void OnConditionChanged(object sender, TextChangedEventArgs e)
    {
        if (_ready) UpdatePreview();
    }

    private void OnChip(object sender, RoutedEventArgs e)
    {
        if (!_ready) return;

        // Each chip's Tag holds its minute count as text; writing only when the text differs
        // avoids a redundant TextChanged round.
        var minutes = (string)((FrameworkElement)sender).Tag;
        if (MinutesBox.Text != minutes)
            MinutesBox.Text = minutes;
    }

    private void OnMinutesChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        SyncChips();
        UpdatePreview();
    }

    private void OnClockChanged(object sender, TextChangedEventArgs e)
    {
        if (_ready) UpdatePreview();
    }

    /// <summary>
    /// A chip is checked only when its Tag equals the trimmed minutes text, so typing a value no
    /// chip has (for example 45) leaves every chip unchecked.
    /// </summary>
    private void SyncChips()
    {
        var minutes = MinutesBox.Text.Trim();
        foreach (var child in ChipsGrid.Children)
        {
            if (child is RadioButton r)
                r.IsChecked = (string)r.Tag == minutes;
        }
    }

    /// <summary>
    /// Returns the delay in seconds, or -1 with a user-facing message in error; mode reports which
    /// input was read, so callers can mark or focus the right box. For example, "20" in a condition
    /// mode gives 1200, which callers divide by 60 to get minutes back.
    /// </summary>
    private int ReadSeconds(out string error, out ScheduleMode mode)
    {
        error = "";
        mode = SelectedMode;

        if (PowerActionInfo.IsCondition(mode))
        {
            if (!TimeInput.TryParseMinutes(ConditionBox.Text, out var min, out error))
                return -1;

            return min * 60;
        }

        if (mode == ScheduleMode.Minutos)
        {
            if (!TimeInput.TryParseMinutes(MinutesBox.Text, out var minutes, out error))
                return -1;

            return minutes * 60;
        }

        mode = ScheduleMode.AHora;

        if (!TimeInput.TryParseClock(ClockBox.Text, out var time))
        {
            error = "Escribe una hora válida, por ejemplo 22:30.";
            return -1;
        }

        // A clock time becomes the number of seconds from now until that time, as computed by
        // TimeInput.SecondsUntil.
        return TimeInput.SecondsUntil(time, DateTime.Now);
    }

    private void UpdatePreview()
    {
        if (!_ready) return;

        var seconds = ReadSeconds(out var error, out var mode);

        // Only the box for the active mode is tagged "error"; the other two are cleared, so a
        // stale mark does not remain after switching modes.
        MinutesBox.Tag = mode == ScheduleMode.Minutos && seconds < 0 ? "error" : null;
        ClockBox.Tag = mode == ScheduleMode.AHora && seconds < 0 ? "error" : null;
        ConditionBox.Tag = PowerActionInfo.IsCondition(mode) && seconds < 0 ? "error" : null;

        if (seconds < 0)
        {
            PreviewText.Text = error;
            PreviewText.Foreground = (Brush)FindResource("DangerBrush");
            PreviewIcon.Data = (Geometry)FindResource("IcoAlert");
            PreviewIcon.Foreground = PreviewText.Foreground;
            return;
        }

        PreviewText.Foreground = (Brush)FindResource("MutedBrush");
        PreviewIcon.Foreground = PreviewText.Foreground;
        var action = PowerActionInfo.Nombre(SelectedAction);

        if (mode == ScheduleMode.Inactividad)
        {
            PreviewIcon.Data = (Geometry)FindResource("IcoMouse");
            PreviewText.Text = $"{action} tras {seconds / 60} min sin uso  ·  si alguien usa la PC, la espera vuelve a empezar";
            return;
        }

        if (mode == ScheduleMode.Descarga)
        {
            // When a download schedule is already running, its live speed is shown instead of
            // taking a second reading from the preview monitor.
            var service = App.Schedule;
            var down = service.IsActive && service.Mode == ScheduleMode.Descarga
                ? service.Activity.DownloadKBps
                : SampleNetwork();

            PreviewIcon.Data = (Geometry)FindResource("IcoDownload");
            PreviewText.Text = $"Red ahora: {ActivityMonitor.FormatSpeed(down)}  ·  {action} cuando lleve {seconds / 60} min por debajo de {ActivityMonitor.FormatSpeed(ActivityMonitor.QuietKBps)}";
            return;
        }

        // Time-based modes show an absolute target. For example, at 23:50 with 30 minutes the
        // target is 00:20 the next day, so the text reads "mañana a las 00:20".
        var target = DateTime.Now.AddSeconds(seconds);
        var when = target.Date == DateTime.Today ? "hoy"
                 : target.Date == DateTime.Today.AddDays(1) ? "mañana"
                 : target.ToString("dd/MM");
        PreviewText.Text = $"{PowerActionInfo.Nombre(SelectedAction)} {when} a las {target:HH:mm}  ·  en {TimeInput.Humanize(TimeSpan.FromSeconds(seconds))}";
        PreviewIcon.Data = (Geometry)FindResource("IcoClock");
    }

    private double SampleNetwork()
    {
        _previewNet.NetworkQuietFor();
        return _previewNet.DownloadKBps;
    }

    /// <summary>
    /// async void because it is an event handler; validation happens before RunBusy, so bad input
    /// shows a toast and focuses the offending box without touching the schedule.
    /// </summary>
    private async void OnSchedule(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        var seconds = ReadSeconds(out var error, out var mode);

        if (seconds < 0)
        {
            App.Toast.Show(error, ToastKind.Error);
            (PowerActionInfo.IsCondition(mode) ? ConditionBox : mode == ScheduleMode.Minutos ? MinutesBox : ClockBox).Focus();
            return;
        }

        // Read before the await, while still on the UI thread and before the user can change the
        // checkbox.
        var force = ForceCheck.IsChecked == true;

        await RunBusy(async () =>
        {
            OpResult res;
            // Condition triggers are armed with whole minutes, while time triggers are scheduled
            // with the exact seconds.
            if (PowerActionInfo.IsCondition(mode))
                res = await App.Schedule.ArmConditionAsync(SelectedAction, mode, seconds / 60, force);
            else
                res = await App.Schedule.ScheduleAsync(SelectedAction, seconds, mode, force);
            App.Toast.Show(res);
        });
    }

    private async void OnPostpone(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        await RunBusy(async () => App.Toast.Show(await App.Schedule.PostponeAsync(10)));
    }

    private async void OnCancel(object sender, RoutedEventArgs e)
    {
        if (_busy) return;

        await RunBusy(async () =>
        {
            var res = await App.Schedule.CancelAsync();
            App.Toast.Show(res.Message, res.Ok ? ToastKind.Success : ToastKind.Error);
        });
    }

    /// <summary>
    /// Only ScheduleButton is disabled here; postpone and cancel rely on the _busy flag. Any
    /// exception becomes an error toast, and the finally block always releases the flag and the
    /// button.
    /// </summary>
    private async Task RunBusy(Func<Task> work)
    {
        _busy = true;
        ScheduleButton.IsEnabled = false;
        try { await work(); }
        catch (Exception ex) { App.Toast.Show("Ocurrió un error: " + ex.Message, ToastKind.Error); }
        finally { _busy = false; ScheduleButton.IsEnabled = true; }
    }

    private void OnScheduleTick(object? sender, EventArgs e) => RefreshCountdown(animate: true);

    private void OnScheduleChanged(object? sender, EventArgs e) => RefreshCountdown(animate: true);

    private void RefreshCountdown(bool animate)
    {
        var service = App.Schedule;

        // Shown only while the service reports that the current schedule can be postponed.
        PostponeButton.Visibility = service.CanPostpone ? Visibility.Visible : Visibility.Collapsed;

        if (service.IsActive)
        {
            StatusTitle.Foreground = (Brush)FindResource("AccentLightBrush");
            CountdownText.Text = TimeInput.FormatCountdown(service.Remaining);
            CountdownText.Foreground = (Brush)FindResource("TextBrush");

            if (service.Mode == ScheduleMode.Inactividad)
            {
                StatusTitle.Text = PowerActionInfo.NombreAccion(service.Action) + " sin uso";
                // Whole minutes only; 7.9 minutes of quiet shows as 7.
                StatusDetail.Text = $"Sin uso: {(int)service.QuietFor.TotalMinutes} de {service.ConditionMinutes} min";
            }
            else if (service.Mode == ScheduleMode.Descarga)
            {
                StatusTitle.Text = PowerActionInfo.NombreAccion(service.Action) + " tras descarga";
                StatusDetail.Text = $"Red: {ActivityMonitor.FormatSpeed(service.Activity.DownloadKBps)}"
                    + (service.QuietFor > TimeSpan.Zero ? "  ·  en calma" : "  ·  descargando");
            }
            else
            {
                StatusTitle.Text = PowerActionInfo.Titulo(service.Action);
                // The time-based branch assumes the service has a target time; it is converted to
                // local time for the hoy, mañana or dd/MM label.
                var local = service.TargetUtc!.Value.ToLocalTime();
                var when = local.Date == DateTime.Today ? "Hoy"
                         : local.Date == DateTime.Today.AddDays(1) ? "Mañana"
                         : local.ToString("dd/MM");
                StatusDetail.Text = $"{when} a las {local:HH:mm}" + (service.RunsInsideApp ? "  ·  BeldeRa abierto" : "  ·  Windows");
            }

            RingIcon.Data = (Geometry)FindResource(PowerActionInfo.IconKey(service.Action));
            RingIcon.Foreground = (Brush)FindResource("AccentLightBrush");
            // The ring shows the service's progress, and the pulse marks that something is
            // pending.
            SetRing(service.Progress, animate);
            SetPulse(true);
        }
        else
        {
            StatusTitle.Text = "Nada programado";
            StatusTitle.Foreground = (Brush)FindResource("MutedBrush");
            CountdownText.Text = "00:00:00";
            CountdownText.Foreground = (Brush)FindResource("FaintBrush");
            StatusDetail.Text = "Elige una acción y un tiempo";
            RingIcon.Data = (Geometry)FindResource(PowerActionInfo.IconKey(SelectedAction));
            RingIcon.Foreground = (Brush)FindResource("FaintBrush");
            SetRing(0, animate);
            SetPulse(false);
        }
    }

    /// <summary>
    /// Without animation, any running animation is removed first, because an active animation would
    /// override the directly set Progress value.
    /// </summary>
    private void SetRing(double progress, bool animate)
    {
        if (!animate)
        {
            Ring.BeginAnimation(ProgressRing.ProgressProperty, null);
            Ring.Progress = progress;
            return;
        }

        // Rising progress animates over 600 ms with an ease-out; falling progress (for example,
        // resetting to 0) takes 480 ms with no easing.
        var anim = new DoubleAnimation(progress, TimeSpan.FromMilliseconds(progress > Ring.Progress ? 600 : 480))
        {
            EasingFunction = progress > Ring.Progress ? new CubicEase { EasingMode = EasingMode.EaseOut } : null
        };
        Ring.BeginAnimation(ProgressRing.ProgressProperty, anim);
    }

    private void SetPulse(bool on)
    {
        if (on == _pulsing) return;
        _pulsing = on;

        if (on)
        {
            // Loops opacity between 0.35 and 1, taking 1.6 s each way, until SetPulse(false)
            // replaces it.
            var a = new DoubleAnimation(0.35, 1, TimeSpan.FromSeconds(1.6))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Pulse.BeginAnimation(OpacityProperty, a);
        }
        else
        {
            // The fade to 0 over 300 ms replaces the looping animation and holds 0 once it ends.
            Pulse.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
        }
    }

    private async void RefreshDailyStatus()
    {
        // The task check runs on the thread pool so the UI stays responsive; ShowDaily then
        // continues back on the UI thread.
        var exists = await Task.Run(() => App.Tasks.Exists());
        ShowDaily(exists);
    }

    private void ShowDaily(bool exists)
    {
        DailySwitch.IsChecked = exists;
        // While the daily task exists, the time and day inputs are locked, so they cannot drift
        // from what was registered; the switch must be turned off to change them.
        DailyBox.IsEnabled = !exists;
        DaysGrid.IsEnabled = !exists;

        var time = App.Store.Current.DailyTime;
        var days = TaskSchedulerService.Describe(TaskSchedulerService.Parse(App.Store.Current.DailyDays));

        DailyStatus.Text = exists
            ? $"Activo: {days}" + (string.IsNullOrEmpty(time) ? "" : $" a las {time}") + " · aviso de 60 s"
            : "Desactivado · elige la hora y los días";

        DailyStatus.Foreground = (Brush)FindResource(exists ? "AccentLightBrush" : "MutedBrush");
    }

    private async void OnDailyToggled(object sender, RoutedEventArgs e)
    {
        var on = DailySwitch.IsChecked == true;
        // Disabled during the async work so it cannot be toggled again before the result arrives;
        // the finally block re-enables it on every path.
        DailySwitch.IsEnabled = false;

        try
        {
            if (on)
            {
                if (!TimeInput.TryParseClock(DailyBox.Text, out var time))
                {
                    App.Toast.Show("Escribe una hora válida para el apagado diario, por ejemplo 23:00.", ToastKind.Error);
                    DailyBox.Tag = "error";
                    // An invalid time reverts the switch, so it never shows as on when no task was
                    // created.
                    DailySwitch.IsChecked = false;
                    DailyBox.Focus();
                    return;
                }

                DailyBox.Tag = null;
                // Normalizes what the user typed into the standard clock format, which is written
                // back to the box, passed to the task and saved.
                var text = TimeInput.FormatClock(time);
                DailyBox.Text = text;

                var days = SelectedDays();
                var res = await Task.Run(() => App.Tasks.Create(text, days));
                App.Toast.Show(res);

                // Settings are saved only after the task was created, so a failure leaves the
                // previous time and days in the store.
                if (res.Ok)
                {
                    App.Store.Current.DailyTime = text;
                    App.Store.Current.DailyDays = string.Join(",", days);
                    App.Store.Save();
                }

                ShowDaily(res.Ok);
            }
            else
            {
                var res = await Task.Run(() => App.Tasks.Delete());
                App.Toast.Show(res);
                // A failed delete still shows the task as active, since it presumably still
                // exists.
                ShowDaily(!res.Ok);
            }
        }
        finally
        {
            DailySwitch.IsEnabled = true;
        }
    }

    private List<string> SelectedDays() =>
        DaysGrid.Children.OfType<ToggleButton>().Where(b => b.IsChecked == true).Select(b => (string)b.Tag).ToList();

    /// <summary>
    /// An empty list means no days were stored, so every day is checked.
    /// </summary>
    private void SetDays(List<string> days)
    {
        var all = days.Count == 0;
        foreach (var child in DaysGrid.Children.OfType<ToggleButton>())
            child.IsChecked = all || days.Contains((string)child.Tag);
    }

    private void OnDayToggled(object sender, RoutedEventArgs e)
    {
        // Unchecking the last selected day is undone by re-checking the same button, which keeps
        // at least one day selected.
        if (SelectedDays().Count == 0)
        {
            ((ToggleButton)sender).IsChecked = true;
            App.Toast.Show("Elige al menos un día.", ToastKind.Info);
        }
    }
}
