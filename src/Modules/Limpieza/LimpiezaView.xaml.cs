/*
 * Builds the cleanup screen in code as two cards of tool rows, each with a status line and an
 * action button whose work goes through RunBusy. RunBusy lets only one action run at a time: it
 * disables every registered button and QuickButton until the work ends, and turns exceptions into
 * an error toast. Analyze measures temp files and the recycle bin when the view loads and again
 * after the bin is emptied, filling the status lines and the quick-clean caption. Destructive
 * actions ask for confirmation first, and each result goes through Show, which colours the status
 * line and raises a toast.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Limpieza;

/// <summary>
/// Limpieza del sistema. Nada se borra sin antes mostrar cuánto (Services/CleanupService).
/// </summary>
public partial class LimpiezaView : UserControl
{
    public LimpiezaView()
    {
        InitializeComponent();
        Build();
        // Loaded fires after Build has assigned the status fields. Analyze is not wrapped in
        // RunBusy, so the buttons stay enabled while it measures.
        Loaded += async (_, _) => await Analyze();
    }

    /// <summary>
    /// Holds every button made by ActionButton, so RunBusy can disable them together.
    /// </summary>
    private readonly List<Button> _buttons = [];
    /// <summary>
    /// Assigned through the out parameters in Build, which runs before Loaded, so they are set by
    /// the time anything reads them.
    /// </summary>
    private TextBlock _tempValue = null!, _binValue = null!, _diskValue = null!, _dnsValue = null!,
        _explorerValue = null!, _repairValue = null!;

    private void Build()
    {
        Sections.Children.Add(CardBuilder.SectionLabel("Liberar espacio", first: true));
        Sections.Children.Add(CardBuilder.Card(out StackPanel free));
        // Add places a divider before each row.
        Add(free, CardBuilder.ToolRow("IcoTrash", "Archivos temporales", "Lo que los programas dejan olvidado",
            out _tempValue, ActionButton("Limpiar", async () =>
            {
                // Task.Run keeps the deletion off the UI thread, and the await resumes on the UI
                // thread so Show can touch the TextBlock.
                var r = await Task.Run(CleanupService.CleanTemp);
                Show(_tempValue, r, success: true);
            })));
        Add(free, CardBuilder.ToolRow("IcoTrash", "Papelera de reciclaje", "Archivos que ya borraste",
            out _binValue, ActionButton("Vaciar", EmptyBin)));
        Add(free, CardBuilder.ToolRow("IcoDisk", "Liberador de Windows", "Actualizaciones viejas, miniaturas y más",
            out _diskValue, ActionButton("Abrir", () => { Show(_diskValue, CleanupService.OpenDiskCleanup(), false); return Task.CompletedTask; })));

        Sections.Children.Add(CardBuilder.SectionLabel("Arreglar problemas"));
        Sections.Children.Add(CardBuilder.Card(out StackPanel fix));
        Add(fix, CardBuilder.ToolRow("IcoGlobe", "Limpiar caché DNS", "Si una página no carga o se ve desactualizada",
            out _dnsValue, ActionButton("Limpiar", async () =>
            {
                var r = await Task.Run(CleanupService.FlushDns);
                Show(_dnsValue, r, success: false);
            })));
        Add(fix, CardBuilder.ToolRow("IcoRefresh", "Reiniciar el Explorador", "Si la barra de tareas o el escritorio se congelan",
            out _explorerValue, ActionButton("Reiniciar", RestartExplorer)));
        Add(fix, CardBuilder.ToolRow("IcoShield", "Reparar Windows",
            (CleanupService.HasDism ? "DISM y SFC" : "SFC") + " revisan los archivos del sistema. Pide permiso de administrador",
            out _repairValue, ActionButton("Reparar", Repair)));
    }

    private static void Add(StackPanel rows, UIElement row) { CardBuilder.AddDivider(rows); rows.Children.Add(row); }

    /// <summary>
    /// Botón de la herramienta. Guarda la referencia para desactivarlo mientras el comando corre,
    /// porque sin la consola no se nota que el trabajo ya empezó y un segundo clic lanza el mismo proceso dos veces.
    /// </summary>
    private Button ActionButton(string text, Func<Task> work)
    {
        var button = new Button { Content = text, Style = (Style)FindResource("GhostButton"), MinHeight = 32, Height = 32,
            MinWidth = 78, Padding = new Thickness(12, 0, 12, 0), FontSize = 12.5 };
        button.Click += async (_, _) => await RunBusy(work);
        _buttons.Add(button);
        return button;
    }

    private bool _busy;

    private async Task RunBusy(Func<Task> work)
    {
        // A click that arrives while another action runs is ignored. The same flag also blocks
        // OnQuickClean, which goes through this method.
        if (_busy) return;
        _busy = true;
        foreach (var b in _buttons) b.IsEnabled = false;
        // QuickButton is not in _buttons, so it is toggled separately.
        QuickButton.IsEnabled = false;
        // The finally block re-enables everything even when work throws.
        try { await work(); }
        catch (Exception ex) { App.Toast.Show("Ocurrió un error: " + ex.Message, ToastKind.Error); }
        finally
        {
            _busy = false;
            foreach (var b in _buttons) b.IsEnabled = true;
            QuickButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// An Ok result uses SuccessBrush when success is true and AccentLightBrush when it is false;
    /// any failed result uses DangerBrush.
    /// </summary>
    private void Show(TextBlock target, OpResult r, bool success)
    {
        SetStatus(target, r.Message);
        target.Foreground = r.Ok
            ? (Brush)FindResource(success ? "SuccessBrush" : "AccentLightBrush")
            : (Brush)FindResource("DangerBrush");
        App.Toast.Show(r);
    }

    /// <summary>
    /// Mide los archivos temporales y la papelera para que los números estén antes de que la persona los borre.
    /// </summary>
    private async Task Analyze()
    {
        long items = 0;
        var temp = await Task.Run(CleanupService.TempSize);
        // items is assigned inside the lambda on a pool thread and read only after the await
        // completes.
        var bin = await Task.Run(() => CleanupService.RecycleBinSize(out items));

        SetStatus(_tempValue, temp > 0 ? SystemInfoService.FormatBytes(temp, false) + " para liberar" : "Nada que limpiar");
        // The bin text depends on the item count, not the byte size. For example, 1 item gives "…
        // en 1 elemento" and 0 gives "Vacía".
        SetStatus(_binValue, items > 0 ? SystemInfoService.FormatBytes(bin, false) + " en " + items + (items == 1 ? " elemento" : " elementos") : "Vacía");

        long quick = temp + bin;
        // The caption shows the sum of both sizes. For example, temp 300 MB plus bin 200 MB gives
        // "Limpieza rápida · 500 MB" as formatted by FormatBytes.
        QuickText.Text = quick > 0 ? "Limpieza rápida · " + SystemInfoService.FormatBytes(quick, false) : "Limpieza rápida";
    }

    private static void SetStatus(TextBlock t, string text)
    {
        t.Text = text;
        // An empty text collapses the line so it takes no space in the row.
        t.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async Task EmptyBin()
    {
        // The count is read on the UI thread only to build the dialog text. When it is 0, no
        // confirmation is shown and emptying goes ahead.
        CleanupService.RecycleBinSize(out long items);
        if (items > 0 && !DialogWindow.Confirm(Window.GetWindow(this), "¿Vaciar la papelera?",
                "Se borrarán para siempre " + items + (items == 1 ? " elemento" : " elementos") + ". No se puede deshacer.",
                "Vaciar", "Cancelar")) return;

        var r = await Task.Run(CleanupService.EmptyRecycleBin);
        Show(_binValue, r, success: true);
        // Re-measuring replaces the result message with fresh sizes. SetStatus changes only the
        // text, so the colour set by Show remains.
        await Analyze();
    }

    private async Task RestartExplorer()
    {
        if (!DialogWindow.Confirm(Window.GetWindow(this), "¿Reiniciar el Explorador?",
                "La barra de tareas y el escritorio desaparecerán unos segundos. Las ventanas de carpetas abiertas se cerrarán.",
                "Reiniciar", "Cancelar")) return;

        var r = await Task.Run(CleanupService.RestartExplorer);
        Show(_explorerValue, r, success: false);
    }

    private Task Repair()
    {
        // RepairWindows is called on the UI thread, and its result is wrapped to fit Func<Task>.
        Show(_repairValue, CleanupService.RepairWindows(), false);
        return Task.CompletedTask;
    }

    private async void OnQuickClean(object sender, RoutedEventArgs e)
    {
        CleanupService.RecycleBinSize(out long items);
        string extra = items > 0 ? " y vaciará la papelera (" + items + (items == 1 ? " elemento" : " elementos") + ", no se puede deshacer)" : "";
        // The dialog comes before RunBusy, so cancelling leaves the buttons untouched.
        if (!DialogWindow.Confirm(Window.GetWindow(this), "¿Hacer la limpieza rápida?",
                "Borrará los archivos temporales" + extra + ". También limpiará la caché DNS.", "Limpiar", "Cancelar")) return;

        await RunBusy(async () =>
        {
            // The three steps run in order, each shown as it finishes. An exception skips the
            // remaining steps and RunBusy shows it as an error toast.
            var tr = await Task.Run(CleanupService.CleanTemp);
            Show(_tempValue, tr, success: true);

            var bin = await Task.Run(CleanupService.EmptyRecycleBin);
            Show(_binValue, bin, success: true);

            var dns = await Task.Run(CleanupService.FlushDns);
            Show(_dnsValue, dns, success: false);
            // The final toast and the caption reset follow the three steps whatever their
            // individual results. The caption is not re-measured.
            App.Toast.Show("Limpieza rápida terminada.", ToastKind.Success);
            QuickText.Text = "Limpieza rápida";
        });
    }
}
