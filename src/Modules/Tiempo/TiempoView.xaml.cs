/*
 * Shows computer usage from App.Usage: the current session's length and start, today's total, a
 * stopwatch, and past sessions. The view subscribes to Tick only while loaded. Each tick, button
 * press or clear calls Refresh, which updates the live texts every time but rebuilds the history
 * list only when the history count differs from the count last built. Sessions are listed newest
 * first, capped at HistoryShown, and a last session that ended as Repentino is also called out in
 * its own box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Tiempo;

/// <summary>
/// Cuánto tiempo se ha usado la computadora. Todo nace del acumulado de cada sesión (Services/UsageService):
/// la de ahora se calcula en vivo y, en cuanto se sella, se guarda con su porqué.
/// </summary>
public partial class TiempoView : UserControl
{
    /// <summary>
    /// At most the 30 newest sessions are listed. For example, with 45 saved, sessions 45 to 16
    /// appear.
    /// </summary>
    private const int HistoryShown = 30;
    /// <summary>
    /// A count can never be -1, so the first Refresh always builds the history.
    /// </summary>
    private int _historyCount = -1;

    public TiempoView()
    {
        InitializeComponent();

        // Subscribing on Loaded pairs with the unsubscribe on Unloaded, so an unloaded view gets
        // no ticks. Refresh runs at once so the texts are filled before the first tick.
        Loaded += (_, _) =>
        {
            App.Usage.Tick += OnTick;
            Refresh();
        };
        Unloaded += (_, _) => App.Usage.Tick -= OnTick;
    }

    private void OnTick(object? sender, EventArgs e) => Refresh();

    private void Refresh()
    {
        UsageService usage = App.Usage;

        SessionText.Text = UsageService.FormatClock(usage.CurrentDuration);
        DateTime start = usage.CurrentStartLocal;
        // A start today at 08:05 gives "Desde las 08:05". An earlier start gives the lower-cased
        // FormatDay text followed by " a las 08:05".
        SinceText.Text = "Desde " + (start.Date == DateTime.Today ? "las " : UsageService.FormatDay(start).ToLower() + " a las ")
                         + start.ToString("HH:mm");
        TodayText.Text = UsageService.FormatDuration(usage.TodayTotal());

        StopwatchText.Text = UsageService.FormatClock(usage.Stopwatch);
        bool running = usage.StopwatchRunning;
        // There are three states: running, paused with time above zero, or stopped at zero. The
        // toggle label follows the same split.
        StopwatchState.Text = running ? "Contando…" : usage.Stopwatch > TimeSpan.Zero ? "En pausa" : "Detenido";
        StopwatchState.Foreground = (Brush)FindResource(running ? "SuccessBrush" : "MutedBrush");
        ToggleText.Text = running ? "Pausar" : usage.Stopwatch > TimeSpan.Zero ? "Continuar" : "Iniciar";
        ToggleIcon.Data = (Geometry)FindResource(running ? "IcoPause" : "IcoPlay");
        ResetButton.IsEnabled = usage.Stopwatch > TimeSpan.Zero;

        // El historial solo se reconstruye cuando cambia (la sesión actual se cierra o se borra algo)
        if (usage.Data.History.Count != _historyCount) BuildHistory();
    }

    private void BuildHistory()
    {
        var history = App.Usage.Data.History;
        // The count is stored before building, so the next Refresh skips the rebuild until the
        // count changes.
        _historyCount = history.Count;
        HistoryHost.Children.Clear();

        // La última sesión terminó sola, sin que el equipo se hubiera apagado
        UsageSession? last = history.LastOrDefault();
        // Only the most recent session is checked for a sudden end.
        if (last is not null && last.End == SessionEnd.Repentino)
        {
            SuddenText.Text = "La usaste " + UsageService.FormatDuration(last.Duration) + " (" + UsageService.FormatRange(last) + ").";
            SuddenBox.Visibility = Visibility.Visible;
        }
        else
        {
            SuddenBox.Visibility = Visibility.Collapsed;
        }

        ClearButton.Visibility = history.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        if (history.Count == 0)
        {
            HistoryHost.Children.Add(new TextBlock
            {
                Text = "Aún no hay sesiones guardadas. Aparecerán aquí cada vez que apagues, reinicies o suspendas la computadora.",
                Style = (Style)FindResource("Sub"),
                Margin = new Thickness(2, 0, 0, 0)
            });
            return;
        }

        // Más reciente primero
        HistoryHost.Children.Add(CardBuilder.Card(out StackPanel rows));
        foreach (UsageSession s in history.AsEnumerable().Reverse().Take(HistoryShown))
        {
            bool sudden = s.End == SessionEnd.Repentino;
            TextBlock reason = new()
            {
                Text = SessionEnd.Texto(s.End),
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)FindResource(sudden ? "DangerBrush" : "FaintBrush")
            };
            CardBuilder.AddDivider(rows);
            // Sudden endings get the alert icon and DangerBrush; other endings get the clock icon
            // and FaintBrush.
            rows.Children.Add(CardBuilder.Row(sudden ? "IcoAlert" : "IcoClock", UsageService.FormatRange(s), UsageService.FormatDuration(s.Duration),
                extra: reason));
        }
    }

    /// <summary>
    /// Refresh runs immediately so the stopwatch reflects the click without waiting for the next
    /// tick.
    /// </summary>
    private void OnToggle(object sender, RoutedEventArgs e) { App.Usage.StopwatchToggle(); Refresh(); }
    private void OnReset(object sender, RoutedEventArgs e) { App.Usage.StopwatchReset(); Refresh(); }

    private void OnClear(object sender, RoutedEventArgs e)
    {
        if (!DialogWindow.Confirm(Window.GetWindow(this), "¿Borrar el historial?",
                "Se borrarán las sesiones anteriores. La sesión actual y el cronómetro no se tocan.",
                "Borrar", "Cancelar")) return;
        App.Usage.ClearHistory();
        // Resetting to -1 forces a rebuild after clearing, whatever count the history ends with.
        _historyCount = -1;
        Refresh();
    }
}
