/*
 * Lets the user pick a power action and a trigger, previews the order as it is typed, and hands it
 * to the shared App.Schedule service to arm, postpone or cancel. The trigger can be a number of
 * minutes, a clock time, a period without use, or the network going quiet. While the view is
 * loaded it listens to the service's Tick and StateChanged events, and each one repaints the
 * countdown card, the progress ring and the pulsing dot from the service's state. A two-second
 * DispatcherTimer keeps the preview current and samples a private ActivityMonitor for network
 * speed. A separate section switches a daily task on and off through App.Tasks, and writes the
 * chosen time and days to App.Store only when creating the task succeeds.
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
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Apagado
{
    /// <summary>
    /// Programación del apagado y de las demás acciones de energía: en minutos, a una hora,
    /// por inactividad o al terminar una descarga, además del apagado diario.
    /// </summary>
    public partial class ApagadoView : UserControl
    {
        /// <summary>
        /// Set only after InitializeComponent returns. The change handlers that check it return
        /// early, so events raised while the XAML is being built do not reach half-initialized
        /// controls or the services.
        /// </summary>
        private readonly bool _ready;
        /// <summary>
        /// True while RunBusy awaits a schedule operation. The schedule, postpone and cancel
        /// handlers return at once while it is set, so a double click cannot send two overlapping
        /// requests.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Remembers whether the pulse is running, so SetPulse starts or stops the animation only
        /// on a real on/off change and not on every tick.
        /// </summary>
        private bool _pulsing;

        // ------------------------------------------------------------------ ciclo de vida

        public ApagadoView()
        {
            InitializeComponent();
            // Set before the calls below, because OnActionChanged returns early while it is still
            // false.
            _ready = true;

            ForceCheck.IsChecked = App.Store.Current.ForceClose;
            if (!string.IsNullOrEmpty(App.Store.Current.DailyTime))
                DailyBox.Text = App.Store.Current.DailyTime;
            // Restores the saved days. SetDays treats an empty parsed list as every day, so with
            // nothing saved all day buttons start checked.
            SetDays(TaskSchedulerService.Parse(App.Store.Current.DailyDays));
            SyncChips();
            // Called by hand with null arguments so the initial action's force-checkbox
            // visibility, ring icon, banner and preview are applied once the saved values are in
            // place.
            OnActionChanged(null, null);

            // The timer is started in OnLoaded and stopped in OnUnloaded, so the preview refreshes
            // every two seconds only while the view is on screen.
            _previewTimer.Tick += (s, e) => UpdatePreview();

            // Service subscriptions and the timer follow the view's time on screen: each Loaded
            // adds the handlers and each Unloaded removes them, so repeated navigation does not
            // stack duplicate handlers.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            App.Schedule.Tick += OnScheduleTick;
            App.Schedule.StateChanged += OnScheduleChanged;
            _previewTimer.Start();

            // Volver al módulo no debe hacer olvidar la red que se está vigilando.
            if (App.Schedule.IsActive)
            {
                // Makes the selector match the action the service is already running, instead of
                // whatever was last clicked.
                SelectAction(App.Schedule.Action);
                // For a condition mode, copies back the watched minutes and rechecks the matching
                // mode button so the form shows what is being watched.
                if (PowerActionInfo.IsCondition(App.Schedule.Mode))
                {
                    ConditionBox.Text = App.Schedule.ConditionMinutes.ToString();
                    (App.Schedule.Mode == ScheduleMode.Inactividad ? ModeIdle : ModeDownload).IsChecked = true;
                }
            }
            // Passing false jumps the ring straight to the current progress instead of animating
            // up from zero on every return to the view.
            RefreshCountdown(false);
            UpdatePreview();
            // This is async void, so loading finishes without waiting for the daily-task check;
            // ShowDaily runs later when the check returns.
            RefreshDailyStatus();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Mirrors OnLoaded exactly, so every handler added there is removed here.
            App.Schedule.Tick -= OnScheduleTick;
            App.Schedule.StateChanged -= OnScheduleChanged;
            _previewTimer.Stop();
        }

        // ------------------------------------------------------------------ elección

        /// <summary>Acción elegida en el selector.</summary>
        private PowerAction SelectedAction
        {
            // Buttons are tested in a fixed order, and when none is checked the result falls back
            // to Apagar.
            get
            {
                if (ActReiniciar.IsChecked == true) return PowerAction.Reiniciar;
                if (ActHibernar.IsChecked == true) return PowerAction.Hibernar;
                if (ActSuspender.IsChecked == true) return PowerAction.Suspender;
                if (ActSesion.IsChecked == true) return PowerAction.CerrarSesion;
                return PowerAction.Apagar;
            }
        }

        /// <summary>
        /// Every action not matched by the first four cases, including CerrarSesion, checks
        /// ActSesion.
        /// </summary>
        private void SelectAction(PowerAction a)
        {
            (a == PowerAction.Apagar ? ActApagar
                : a == PowerAction.Reiniciar ? ActReiniciar
                : a == PowerAction.Hibernar ? ActHibernar
                : a == PowerAction.Suspender ? ActSuspender
                : ActSesion).IsChecked = true;
        }

        /// <summary>Al cambiar la acción, el cierre forzado se oculta para las acciones del temporizador interno.</summary>
        private void OnActionChanged(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            bool internalTimer = PowerActionInfo.UsesInternalTimer(SelectedAction);
            ForceCheck.Visibility = internalTimer ? Visibility.Collapsed : Visibility.Visible;
            // While a schedule is active the ring shows the armed action, so changing the selector
            // must not replace that icon. RefreshCountdown restores the selector's icon once
            // nothing is active.
            if (!App.Schedule.IsActive)
                RingIcon.Data = (Geometry)FindResource(PowerActionInfo.IconKey(SelectedAction));
            UpdateBanner();
            UpdatePreview();
        }

        /// <summary>
        /// Avisa de forma visible cuándo BeldeRa tiene que seguir abierto: para vigilar una
        /// condición o para las acciones que usan el temporizador interno.
        /// </summary>
        private void UpdateBanner()
        {
            // When both flags are true, the condition message wins, because the text choice tests
            // condition first.
            bool condition = PowerActionInfo.IsCondition(SelectedMode);
            bool internalTimer = PowerActionInfo.UsesInternalTimer(SelectedAction);
            InternalBanner.Visibility = condition || internalTimer ? Visibility.Visible : Visibility.Collapsed;
            InternalBannerText.Text = condition
                ? "BeldeRa debe quedar abierto (queda en la bandeja) para vigilar la condición."
                : "BeldeRa debe quedar abierto (queda en la bandeja) para ejecutar esta acción.";
        }

        // ------------------------------------------------------------------ modo y chips

        private ScheduleMode SelectedMode
        {
            get
            {
                // With no mode button checked, the mode falls back to Minutos.
                if (ModeClock.IsChecked == true) return ScheduleMode.AHora;
                if (ModeIdle.IsChecked == true) return ScheduleMode.Inactividad;
                if (ModeDownload.IsChecked == true) return ScheduleMode.Descarga;
                return ScheduleMode.Minutos;
            }
        }

        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            ScheduleMode mode = SelectedMode;
            // Minutos and AHora each have their own panel, while both condition modes share
            // ConditionPanel and differ only in ConditionText.
            MinutesPanel.Visibility = mode == ScheduleMode.Minutos ? Visibility.Visible : Visibility.Collapsed;
            ClockPanel.Visibility = mode == ScheduleMode.AHora ? Visibility.Visible : Visibility.Collapsed;
            ConditionPanel.Visibility = PowerActionInfo.IsCondition(mode) ? Visibility.Visible : Visibility.Collapsed;
            if (mode == ScheduleMode.Inactividad)
                ConditionText.Text = "Cuando nadie use el mouse ni el teclado durante:";
            else if (mode == ScheduleMode.Descarga)
            {
                // The threshold text is built from the same literal 50 used in the download
                // preview, so both places must change together.
                ConditionText.Text = "Cuando la descarga termine, es decir, cuando la red baje de " +
                    ActivityMonitor.FormatSpeed(50) + " durante:";
                // Restarts the preview monitor's network measurement and samples it once as soon
                // as download mode is chosen, before UpdatePreview reads DownloadKBps.
                _previewNet.ResetNetwork();
                _previewNet.NetworkQuietFor();
            }
            // Valores por defecto: 20 min de inactividad; 3 min para una descarga.
            if (PowerActionInfo.IsCondition(mode) && ConditionBox.Text.Trim().Length == 0)
                ConditionBox.Text = mode == ScheduleMode.Inactividad ? "20" : "3";
            UpdateBanner();
            UpdatePreview();
        }

        private void OnConditionChanged(object sender, TextChangedEventArgs e)
        {
            // ReadSeconds parses ConditionBox on every keystroke, so the preview shows a parse
            // error as soon as the text stops being valid.
            if (_ready) UpdatePreview();
        }

        private void OnChip(object sender, RoutedEventArgs e)
        {
            if (!_ready) return;
            // Each chip's Tag holds its minute count as text. Writing it into MinutesBox raises
            // OnMinutesChanged, which re-syncs the chips and refreshes the preview. Skipping an
            // equal value avoids a redundant TextChanged.
            string minutes = (string)((RadioButton)sender).Tag;
            if (MinutesBox.Text != minutes) MinutesBox.Text = minutes;
        }

        private void OnMinutesChanged(object sender, TextChangedEventArgs e)
        {
            if (!_ready) return;
            // A typed number that equals a chip's Tag checks that chip, and any other text leaves
            // every chip unchecked.
            SyncChips();
            UpdatePreview();
        }

        private void OnClockChanged(object sender, TextChangedEventArgs e)
        {
            if (_ready) UpdatePreview();
        }

        /// <summary>Marca el chip que coincide con lo escrito; si no hay ninguno, no marca otro.</summary>
        private void SyncChips()
        {
            // Trimming lets "30 " match a chip tagged "30". Every child of ChipsGrid is cast to
            // RadioButton, so that grid must hold only RadioButtons or the loop throws.
            string text = MinutesBox.Text.Trim();
            foreach (RadioButton chip in ChipsGrid.Children)
                chip.IsChecked = (string)chip.Tag == text;
        }

        /// <summary>Segundos del temporizador según el modo, o -1 con el error si la entrada no vale.</summary>
        private int ReadSeconds(out string error, out ScheduleMode mode)
        {
            // error stays empty unless a parse fails and fills it.
            error = "";
            mode = SelectedMode;
            // Condition modes are checked first and convert typed minutes to seconds, so
            // ConditionBox "20" gives 1200.
            if (PowerActionInfo.IsCondition(mode))
            {
                if (!TimeInput.TryParseMinutes(ConditionBox.Text, out int condMinutes, out error)) return -1;
                return condMinutes * 60;
            }
            if (mode == ScheduleMode.Minutos)
            {
                mode = ScheduleMode.Minutos;
                if (!TimeInput.TryParseMinutes(MinutesBox.Text, out int minutes, out error)) return -1;
                // For example, MinutesBox "45" gives 2700 seconds.
                return minutes * 60;
            }
            // Any mode not handled above is treated as a clock time.
            mode = ScheduleMode.AHora;
            if (!TimeInput.TryParseClock(ClockBox.Text, out TimeSpan at))
            {
                error = "Escribe una hora válida, por ejemplo 22:30.";
                return -1;
            }
            // The result depends on DateTime.Now, which is one reason the two-second timer keeps
            // refreshing the preview even without edits.
            return TimeInput.SecondsUntil(at, DateTime.Now);
        }

        /// <summary>Resume la orden que está por dar: cuenta regresiva o qué condición vigila.</summary>
        private void UpdatePreview()
        {
            if (!_ready) return;
            int seconds = ReadSeconds(out string error, out ScheduleMode mode);
            // Only the box that belongs to the current mode gets the "error" tag. The others are
            // cleared so a stale mark does not linger after switching modes.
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
            string name = PowerActionInfo.Nombre(SelectedAction);
            if (mode == ScheduleMode.Inactividad)
            {
                PreviewIcon.Data = (Geometry)FindResource("IcoMouse");
                // seconds / 60 is integer division, but condition seconds always come from whole
                // minutes, so it gives back exactly the typed number.
                PreviewText.Text = $"{name} tras {seconds / 60} min sin uso  ·  si alguien usa la PC, la espera vuelve a empezar";
            }
            else if (mode == ScheduleMode.Descarga)
            {
                // Si ya se vigila una descarga, se muestra la red que mide el servicio.
                var service = App.Schedule;
                // While a download watch is active, the service's own monitor is read, so the
                // preview and the status card show the same measurement.
                double speed = service.IsActive && service.Mode == ScheduleMode.Descarga
                    ? service.Activity.DownloadKBps : SampleNetwork();
                PreviewIcon.Data = (Geometry)FindResource("IcoDownload");
                PreviewText.Text = $"Red ahora: {ActivityMonitor.FormatSpeed(speed)}  ·  {name} cuando lleve {seconds / 60} min por debajo de {ActivityMonitor.FormatSpeed(50)}";
            }
            else
            {
                // Worked case: at 23:50 with 30 minutes the target is 00:20 the next day, shown as
                // "mañana a las 00:20". Dates beyond tomorrow show as dd/MM.
                DateTime target = DateTime.Now.AddSeconds(seconds);
                string day = target.Date == DateTime.Today ? "hoy"
                    : target.Date == DateTime.Today.AddDays(1) ? "mañana" : target.ToString("dd/MM");
                PreviewText.Text = $"{PowerActionInfo.Nombre(SelectedAction)} {day} a las {target:HH:mm}  ·  en {TimeInput.Humanize(TimeSpan.FromSeconds(seconds))}";
                PreviewIcon.Data = (Geometry)FindResource("IcoClock");
            }
        }

        // El medidor de red para la vista previa de antes de programar.
        private readonly DispatcherTimer _previewTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Kept apart from the service's monitor so a network speed can be shown before anything is
        /// armed.
        /// </summary>
        private readonly ActivityMonitor _previewNet = new ActivityMonitor();

        /// <summary>
        /// Called on each download-mode preview refresh, so the shown speed is a fresh sample
        /// roughly every two seconds, plus one on every edit.
        /// </summary>
        private double SampleNetwork()
        {
            _previewNet.NetworkQuietFor();
            return _previewNet.DownloadKBps;
        }

        // ------------------------------------------------------------------ programar / cancelar / aplazar

        private async void OnSchedule(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            int seconds = ReadSeconds(out string error, out ScheduleMode mode);
            // ReadSeconds reports which mode failed, so focus goes to the box the user must
            // correct.
            if (seconds < 0)
            {
                App.Toast.Show(error, ToastKind.Error);
                (mode == ScheduleMode.Minutos ? MinutesBox
                    : PowerActionInfo.IsCondition(mode) ? ConditionBox : ClockBox).Focus();
                return;
            }
            // Read before the await so the request uses the checkbox state at the moment of the
            // click.
            bool force = ForceCheck.IsChecked == true;

            await RunBusy(async () =>
            {
                OpResult result;
                // Condition modes receive whole minutes, because seconds / 60 undoes the
                // multiplication in ReadSeconds, while timed modes receive seconds.
                if (PowerActionInfo.IsCondition(mode))
                    result = await App.Schedule.ArmConditionAsync(SelectedAction, mode,
                        seconds / 60, force);
                else
                    result = await App.Schedule.ScheduleAsync(SelectedAction, seconds, mode, force);
                App.Toast.Show(result);
            });
        }

        private async void OnPostpone(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            await RunBusy(async () =>
            {
                // The toast shows the result's own message whether the postponement succeeded or
                // not.
                OpResult result = await App.Schedule.PostponeAsync(10);
                App.Toast.Show(result);
            });
        }

        private async void OnCancel(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            await RunBusy(async () =>
            {
                OpResult result = await App.Schedule.CancelAsync();
                // A failed cancel is shown as a warning rather than an error, using the result's
                // Ok flag to pick the kind.
                App.Toast.Show(result.Message, result.Ok ? ToastKind.Success : ToastKind.Warning);
            });
        }

        /// <summary>
        /// Only ScheduleButton is disabled here; postpone and cancel rely on their _busy checks.
        /// Any exception becomes an error toast, and the finally block re-enables the button even
        /// after a failure.
        /// </summary>
        private async Task RunBusy(Func<Task> work)
        {
            _busy = true;
            ScheduleButton.IsEnabled = false;
            try { await work(); }
            catch (Exception ex) { App.Toast.Show($"Ocurrió un error: {ex.Message}", ToastKind.Error); }
            finally
            {
                _busy = false;
                ScheduleButton.IsEnabled = true;
            }
        }

        // ------------------------------------------------------------------ cuenta regresiva

        private void OnScheduleTick(object sender, EventArgs e) => RefreshCountdown(true);

        /// <summary>
        /// Both events animate the ring toward the service's new progress instead of jumping to it.
        /// </summary>
        private void OnScheduleChanged(object sender, EventArgs e) => RefreshCountdown(true);

        /// <summary>Pinta la tarjeta y el anillo según haya un apagado programado o no.</summary>
        private void RefreshCountdown(bool animate)
        {
            ScheduleService schedule = App.Schedule;
            // Postpone visibility is updated before the branch, so it is also refreshed when
            // nothing is active.
            PostponeButton.Visibility = schedule.CanPostpone ? Visibility.Visible : Visibility.Collapsed;

            if (schedule.IsActive)
            {
                StatusTitle.Foreground = (Brush)FindResource("AccentLightBrush");
                CountdownText.Text = TimeInput.FormatCountdown(schedule.Remaining);
                CountdownText.Foreground = (Brush)FindResource("TextBrush");
                if (schedule.Mode == ScheduleMode.Inactividad)
                {
                    StatusTitle.Text = $"{PowerActionInfo.NombreAccion(schedule.Action)} sin uso";
                    // QuietFor is truncated to whole minutes, so 7.9 minutes without use reads "7
                    // de 20 min".
                    StatusDetail.Text = $"Sin uso: {(int)schedule.QuietFor.TotalMinutes} de {schedule.ConditionMinutes} min";
                }
                else if (schedule.Mode == ScheduleMode.Descarga)
                {
                    StatusTitle.Text = $"{PowerActionInfo.NombreAccion(schedule.Action)} tras descarga";
                    StatusDetail.Text = $"Red: {ActivityMonitor.FormatSpeed(schedule.Activity.DownloadKBps)}"
                        + (schedule.QuietFor > TimeSpan.Zero ? "  ·  en calma" : "  ·  descargando");
                }
                else
                {
                    StatusTitle.Text = $"{PowerActionInfo.Titulo(schedule.Action)}";
                    // Timed modes need TargetUtc to hold a value while the schedule is active,
                    // because .Value throws when it is null.
                    DateTime locale = schedule.TargetUtc.Value.ToLocalTime();
                    string day = locale.Date == DateTime.Today ? "Hoy"
                        : locale.Date == DateTime.Today.AddDays(1) ? "Mañana" : locale.ToString("dd/MM");
                    // The suffix tells whether the action will be run from inside the app or by
                    // Windows, according to RunsInsideApp.
                    StatusDetail.Text = $"{day} a las {locale:HH:mm}" + (schedule.RunsInsideApp ? "  ·  BeldeRa abierto" : "  ·  Windows");
                }
                RingIcon.Data = (Geometry)FindResource(PowerActionInfo.IconKey(schedule.Action));
                RingIcon.Foreground = (Brush)FindResource("AccentLightBrush");
                SetRing(schedule.Progress, animate);
                SetPulse(true);
            }
            else
            {
                StatusTitle.Text = "Nada programado";
                StatusTitle.Foreground = (Brush)FindResource("MutedBrush");
                CountdownText.Text = "00:00:00";
                CountdownText.Foreground = (Brush)FindResource("FaintBrush");
                StatusDetail.Text = "Elige una acción y un tiempo";
                // With nothing active, the ring shows the action currently chosen in the selector.
                RingIcon.Data = (Geometry)FindResource(PowerActionInfo.IconKey(SelectedAction));
                RingIcon.Foreground = (Brush)FindResource("FaintBrush");
                SetRing(0, animate);
                SetPulse(false);
            }
        }

        private void SetRing(double progress, bool animate)
        {
            if (!animate)
            {
                // The running animation is cleared first because a held animation value would
                // override the local Progress assignment.
                Ring.BeginAnimation(ProgressRing.ProgressProperty, null);
                Ring.Progress = progress;
                return;
            }
            // Forward moves take 600 ms with a cubic ease-out. Backward moves, such as dropping to
            // 0 after a cancel, take 480 ms with no easing. Both start from the ring's current
            // animated value.
            var anim = new DoubleAnimation(progress, TimeSpan.FromMilliseconds(progress > Ring.Progress ? 600 : 480))
            {
                EasingFunction = progress > Ring.Progress
                    ? new CubicEase { EasingMode = EasingMode.EaseOut } : null
            };
            Ring.BeginAnimation(ProgressRing.ProgressProperty, anim);
        }

        /// <summary>El punto late mientras hay una acción programada.</summary>
        private void SetPulse(bool on)
        {
            if (on == _pulsing) return;
            _pulsing = on;
            if (on)
            {
                // Opacity runs 0.35 to 1 in 1.6 s and auto-reverses forever, so one full beat
                // lasts 3.2 s.
                var pulse = new DoubleAnimation(0.35, 1, TimeSpan.FromSeconds(1.6))
                {
                    AutoReverse = true,
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                };
                Pulse.BeginAnimation(OpacityProperty, pulse);
            }
            else
                Pulse.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
        }

        // ------------------------------------------------------------------ apagado diario

        private async void RefreshDailyStatus()
        {
            // The check runs off the UI thread, and the continuation returns to the UI thread
            // before ShowDaily touches controls.
            bool exists = await Task.Run(() => App.Tasks.Exists());
            ShowDaily(exists);
        }

        private void ShowDaily(bool exists)
        {
            DailySwitch.IsChecked = exists;
            // Time and day inputs are locked while the task exists, so the form always matches the
            // created task; changing them means switching it off first.
            DailyBox.IsEnabled = !exists;
            DaysGrid.IsEnabled = !exists;
            // The status text is built from the stored settings, not read back from the task.
            string time = App.Store.Current.DailyTime;
            string days = TaskSchedulerService.Describe(
                TaskSchedulerService.Parse(App.Store.Current.DailyDays));
            DailyStatus.Text = exists
                ? $"Activo: {days}{(string.IsNullOrEmpty(time) ? "" : " a las " + time)} · aviso de 60 s"
                : "Desactivado · elige la hora y los días";
            DailyStatus.Foreground = (Brush)FindResource(exists ? "AccentLightBrush" : "MutedBrush");
        }

        private async void OnDailyToggled(object sender, RoutedEventArgs e)
        {
            // By the time this handler runs, IsChecked already holds the switch's new position.
            bool enable = DailySwitch.IsChecked == true;
            // Disabled until the work ends so a second toggle cannot start a parallel create or
            // delete.
            DailySwitch.IsEnabled = false;
            try
            {
                if (enable)
                {
                    if (!TimeInput.TryParseClock(DailyBox.Text, out TimeSpan at))
                    {
                        App.Toast.Show("Escribe una hora válida para el apagado diario, por ejemplo 23:00.", ToastKind.Error);
                        DailyBox.Tag = "error";
                        DailySwitch.IsChecked = false;
                        DailyBox.Focus();
                        return;
                    }
                    DailyBox.Tag = null;
                    // Rewritten in FormatClock's form so the box, the task and the store all hold
                    // the same text.
                    string time = TimeInput.FormatClock(at);
                    DailyBox.Text = time;
                    // Days are read on the UI thread before Task.Run, because the worker thread
                    // must not touch the toggle buttons.
                    List<string> days = SelectedDays();
                    OpResult result = await Task.Run(() => App.Tasks.Create(time, days));
                    App.Toast.Show(result);
                    // Settings are saved only after success, so a failed creation keeps the
                    // previously stored time and days.
                    if (result.Ok)
                    {
                        App.Store.Current.DailyTime = time;
                        // Stored as the checked Tags joined with commas, the string handed to
                        // TaskSchedulerService.Parse in the constructor and in ShowDaily.
                        App.Store.Current.DailyDays = string.Join(",", days);
                        App.Store.Save();
                    }
                    // ShowDaily resets the switch to the real outcome, so it flips back off when
                    // creation failed.
                    ShowDaily(result.Ok);
                }
                else
                {
                    OpResult result = await Task.Run(() => App.Tasks.Delete());
                    App.Toast.Show(result);
                    // After a failed delete the task is taken to still exist, so the switch is
                    // shown on again.
                    ShowDaily(!result.Ok);
                }
            }
            finally
            {
                DailySwitch.IsEnabled = true;
            }
        }

        /// <summary>
        /// Returns the Tags of checked ToggleButtons in grid order and ignores any other children
        /// of DaysGrid.
        /// </summary>
        private List<string> SelectedDays() => DaysGrid.Children.OfType<ToggleButton>()
            .Where(b => b.IsChecked == true)
            .Select(b => (string)b.Tag)
            .ToList();

        private void SetDays(List<string> days)
        {
            // An empty list means every day, so no saved days leaves all buttons checked.
            bool everyday = days.Count == 0;
            foreach (ToggleButton b in DaysGrid.Children.OfType<ToggleButton>())
                b.IsChecked = everyday || days.Contains((string)b.Tag);
        }

        /// <summary>Siempre debe quedar al menos un día marcado.</summary>
        private void OnDayToggled(object sender, RoutedEventArgs e)
        {
            // Runs after the toggle, so unchecking the last remaining day leaves zero selected and
            // the button is immediately checked again.
            if (SelectedDays().Count == 0)
            {
                ((ToggleButton)sender).IsChecked = true;
                App.Toast.Show("Elige al menos un día.", ToastKind.Info);
            }
        }
    }
}
