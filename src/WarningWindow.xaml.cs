/*
 * Shows a floating warning for the scheduled power action and keeps at most one such window open,
 * held in a static field. ShowFor creates it or refreshes the open one, and only while the
 * schedule is active. While open, it follows the schedule's Tick and StateChanged events. It
 * closes itself once the schedule stops or more than 75 seconds remain. Its buttons postpone the
 * action by 10, cancel it, or just close the window.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using BeldeRa.Services;

namespace BeldeRa;

/// <summary>Aviso flotante (esquina inferior derecha) de la acción programada.</summary>
public partial class WarningWindow : Window
{
    /// <summary>
    /// The open warning, so that ShowFor updates it instead of stacking a second window; Closed
    /// clears it only if it still points to this instance.
    /// </summary>
    private static WarningWindow? _current;

    public WarningWindow()
    {
        InitializeComponent();

        SourceInitialized += (_, _) => WindowEffects.RoundCorners(this);
        Loaded += (_, _) => PlaceBottomRight();

        App.Schedule.Tick += OnTick;
        App.Schedule.StateChanged += OnTick;
        // App.Schedule outlives the window, so the handlers are removed on close; otherwise the
        // schedule's events would keep calling OnTick on a closed window.
        Closed += (_, _) =>
        {
            App.Schedule.Tick -= OnTick;
            App.Schedule.StateChanged -= OnTick;
            if (ReferenceEquals(_current, this)) _current = null;
        };
    }

    public static void ShowFor(string message)
    {
        if (!App.Schedule.IsActive) return;

        if (_current is null)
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
        ScheduleService schedule = App.Schedule;

        TitleText.Text = message;
        ActionIcon.Data = (Geometry)FindResource(PowerActionInfo.IconKey(schedule.Action));

        PostponeButton.Visibility = schedule.CanPostpone ? Visibility.Visible : Visibility.Collapsed;

        DetailText.Text = schedule.Mode == ScheduleMode.Inactividad
            ? "Mueve el mouse para seguir usando la PC."
            : "Guarda tu trabajo antes de que ocurra.";

        OnTick(null, EventArgs.Empty);
    }

    private void OnTick(object? sender, EventArgs e)
    {
        ScheduleService schedule = App.Schedule;
        // The warning only covers the last 75 seconds: 80 s remaining closes it, while 74.2 s
        // shows 75 because the count is rounded up.
        bool outOfRange = !schedule.IsActive || schedule.Remaining.TotalSeconds > 75;

        if (outOfRange)
        {
            if (IsLoaded) Close();
            return;
        }

        PostponeButton.Visibility = schedule.CanPostpone ? Visibility.Visible : Visibility.Collapsed;
        SecondsText.Text = ((int)Math.Ceiling(schedule.Remaining.TotalSeconds)).ToString();
    }

    private void PlaceBottomRight()
    {
        Rect workArea = SystemParameters.WorkArea;
        // Runs on Loaded, after layout, so ActualWidth and ActualHeight are known; it leaves a
        // 16-pixel gap from the work-area corner.
        Left = workArea.Right - ActualWidth - 16;
        Top = workArea.Bottom - ActualHeight - 16;
    }

    private async void OnPostpone(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while awaiting, so repeated clicks cannot stack postponements.
        PostponeButton.IsEnabled = false;
        OpResult result = await App.Schedule.PostponeAsync(10);
        App.Toast.Show(result);
        // A failed postpone is shown both as a toast and as a tray balloon.
        if (!result.Ok) App.Tray.ShowBalloon("BeldeRa", result.Message, true);
        PostponeButton.IsEnabled = true;
    }

    private async void OnCancel(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        OpResult result = await App.Schedule.CancelAsync();
        App.Toast.Show(result);
        App.Tray.ShowBalloon("BeldeRa", result.Message, !result.Ok);
        if (IsLoaded) Close();
    }

    private void OnDismiss(object sender, RoutedEventArgs e) => Close();
}
