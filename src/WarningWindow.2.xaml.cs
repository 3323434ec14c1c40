/*
 * Shows a bottom-right countdown window when the schedule is about to run. ShowFor keeps at most
 * one window through a static field, creating it or refreshing its text. While open it follows the
 * schedule's Tick and StateChanged events, updating the seconds and closing itself when nothing is
 * active or more than 75 seconds remain, as after a postpone. It unsubscribes from both events
 * when closed.
 */
using System;
using System.Windows;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa
{
    /// <summary>
    /// Aviso propio que aparece 1 minuto antes: su propia ventana animada, sin
    /// depender de los globos nativos del sistema, que muchas PC tienen apagados.
    /// </summary>
    public partial class WarningWindow : Window
    {
        /// <summary>
        /// The one open warning; cleared when that window closes.
        /// </summary>
        private static WarningWindow? _current;

        public WarningWindow()
        {
            InitializeComponent();
            SourceInitialized += (_, _) => WindowEffects.RoundCorners(this);
            Loaded += (_, _) => PlaceBottomRight();
            // These subscriptions are removed in the Closed handler below.
            App.Schedule.Tick += OnTick;
            App.Schedule.StateChanged += OnTick;
            Closed += (_, _) =>
            {
                App.Schedule.Tick -= OnTick;
                App.Schedule.StateChanged -= OnTick;
                if (_current == this) _current = null;
            };
        }

        public static void ShowFor(string message)
        {
            // No warning is shown when nothing is scheduled.
            if (!App.Schedule.IsActive) return;
            if (_current == null)
            {
                _current = new WarningWindow();
                _current.Refresh(message);
                _current.Show();
            }
            else
            {
                _current.Refresh(message);
            }
        }

        private void Refresh(string message)
        {
            var s = App.Schedule;
            TitleText.Text = message;
            ActionIcon.Data = (System.Windows.Media.Geometry)FindResource(PowerActionInfo.IconKey(s.Action));
            PostponeButton.Visibility = s.CanPostpone ? Visibility.Visible : Visibility.Collapsed;
            DetailText.Text = s.Mode == ScheduleMode.Inactividad
                ? "Mueve el mouse para seguir usando la PC."
                : "Guarda tu trabajo antes de que ocurra.";
            // Fills the seconds at once instead of waiting for the next tick.
            OnTick(null, EventArgs.Empty);
        }

        private void OnTick(object? sender, EventArgs e)
        {
            var s = App.Schedule;
            // Example: after postponing, the remaining time jumps above 75 seconds and the window
            // closes; before it is loaded, it only returns.
            if (!s.IsActive || s.Remaining.TotalSeconds > 75)
            {
                if (IsLoaded) Close();
                return;
            }
            PostponeButton.Visibility = s.CanPostpone ? Visibility.Visible : Visibility.Collapsed;
            // Rounded up, so 59.2 seconds shows 60.
            SecondsText.Text = ((int)System.Math.Ceiling(s.Remaining.TotalSeconds)).ToString();
        }

        private void PlaceBottomRight()
        {
            var area = SystemParameters.WorkArea;
            // Runs on Loaded because the actual size is known only after layout; it keeps 16 px
            // from the work area's edges.
            Left = area.Right - ActualWidth - 16;
            Top = area.Bottom - ActualHeight - 16;
        }

        private async void OnPostpone(object sender, RoutedEventArgs e)
        {
            // Disabled during the call so a double click cannot postpone twice.
            PostponeButton.IsEnabled = false;
            var r = await App.Schedule.PostponeAsync(10);
            App.Toast.Show(r);
            if (!r.Ok) App.Tray.ShowBalloon("BeldeRa", r.Message, error: true);
            PostponeButton.IsEnabled = true;
        }

        private async void OnCancel(object sender, RoutedEventArgs e)
        {
            CancelButton.IsEnabled = false;
            var r = await App.Schedule.CancelAsync();
            App.Toast.Show(r);
            App.Tray.ShowBalloon("BeldeRa", r.Message, error: !r.Ok);
            // The IsLoaded check skips Close if the schedule change already closed the window.
            if (IsLoaded) Close();
        }

        private void OnDismiss(object sender, RoutedEventArgs e) => Close();
    }
}
