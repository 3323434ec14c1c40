/*
 * Shows the machine's system information as card sections, loaded in two phases. Load reads the
 * basic fields off the UI thread and renders them, then fills the slow fields into the same
 * object, caches it and renders again. The static cache is shared by every EquipoView instance, so
 * a view loaded later renders at once and reloads only if no slow phase has completed. Copy and
 * share read only the cache.
 */
using System.Windows;
using System.Windows.Controls;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Equipo;

/// <summary>Información del equipo en tarjetas legibles.</summary>
public partial class EquipoView : UserControl
{
    /// <summary>
    /// Set only after a slow phase completes, so SlowLoaded is expected to be true here.
    /// </summary>
    private static SystemInfo? _cache;
    private bool _loading;

    public EquipoView()
    {
        InitializeComponent();
        // Loaded can fire more than once for the same control, so each time it shows any cached
        // data first and then loads only when needed.
        Loaded += async (_, _) =>
        {
            if (_cache != null) Render(_cache);
            if (_cache == null || !_cache.SlowLoaded) await Load();
        };
    }

    private async Task Load()
    {
        // Blocks overlapping loads started by both Loaded and the refresh button.
        if (_loading) return;
        _loading = true;
        RefreshButton.IsEnabled = false;
        try
        {
            // The await resumes on the UI thread, so Render can touch controls directly.
            var info = await Task.Run(SystemInfoService.ReadBasic);
            Render(info);
            // FillSlow mutates the same info instance. If it throws, the cache keeps its previous
            // value.
            await Task.Run(() => SystemInfoService.FillSlow(info));
            _cache = info;
            Render(info);
        }
        catch (Exception ex)
        {
            // Failures in either phase end up here. The basic render may stay on screen with its
            // "Leyendo…" placeholders.
            App.Toast.Show("No se pudo leer la información del equipo: " + ex.Message, ToastKind.Error);
        }
        finally
        {
            _loading = false;
            RefreshButton.IsEnabled = true;
        }
    }

    private void Render(SystemInfo i)
    {
        PcNameText.Text = i.PcName;
        WindowsText.Text = i.Windows;
        UptimeText.Text = "Encendido hace " + SystemInfoService.FormatUptime(i.Uptime);
        // Render runs twice per load, so every section is rebuilt from scratch.
        Sections.Children.Clear();

        // The placeholder reads "Leyendo…" before the slow phase and "No disponible" after it, for
        // fields that are still missing.
        var pending = i.SlowLoaded ? "No disponible" : "Leyendo…";

        Sections.Children.Add(CardBuilder.SectionLabel("Hardware", true));
        // The out parameter returns the card's row panel. It is reassigned for each section below.
        Sections.Children.Add(CardBuilder.Card(out var rows));
        // Trim removes the joining space, so the row is skipped when both parts are empty.
        var model = (i.Maker + " " + i.Model).Trim();
        if (model.Length > 0) Add(rows, CardBuilder.Row("IcoMonitor", "Fabricante y modelo", model));
        Add(rows, CardBuilder.Row("IcoCpu", "Procesador", i.Cpu + " · " + i.Threads + " hilos"));
        // Example: RamTotal 16 GB and RamFree 4 GB give 0.75, shown as "En uso: 75 %". A zero
        // total yields 0 rather than dividing by zero.
        double used = i.RamTotal > 0 ? 1.0 - (double)i.RamFree / i.RamTotal : 0;
        Add(rows, CardBuilder.Row("IcoRam", "Memoria RAM",
            SystemInfoService.FormatBytes(i.RamTotal, true) + (i.RamDetail != null ? " · " + i.RamDetail : ""),
            CardBuilder.UsageBar(used, "En uso: " + (int)Math.Round(used * 100) + " % · libre " +
                SystemInfoService.FormatBytes(i.RamFree, false))));
        Add(rows, CardBuilder.Row("IcoMonitor", "Tarjeta de video",
            i.Gpus.Count > 0 ? string.Join("\n", i.Gpus) : pending));
        Add(rows, CardBuilder.Row("IcoShield", "Número de serie", i.Serial ?? pending,
            right: i.Serial != null && i.Serial != "No disponible" ? SmallCopyButton(i.Serial) : null));
        if (i.Battery != null)
            Add(rows, CardBuilder.Row("IcoBattery", "Batería", i.Battery));

        Sections.Children.Add(CardBuilder.SectionLabel("Almacenamiento"));
        Sections.Children.Add(CardBuilder.Card(out rows));
        foreach (var d in i.PhysicalDisks)
            Add(rows, CardBuilder.Row("IcoDisk", "Disco físico", d));
        // Adds one placeholder disk row while the slow phase is pending.
        if (!i.SlowLoaded) Add(rows, CardBuilder.Row("IcoDisk", "Disco físico", pending));
        foreach (var d in i.Drives)
        {
            var name = "Unidad " + d.Name + (string.IsNullOrEmpty(d.Label) ? "" : " (" + d.Label + ")");
            Add(rows, CardBuilder.Row("IcoFolder", name,
                SystemInfoService.FormatBytes(d.Free, false) + " libres de " + SystemInfoService.FormatBytes(d.Total, false),
                CardBuilder.UsageBar(d.UsedFraction,
                    "Usado: " + (int)Math.Round(d.UsedFraction * 100) + " %")));
        }

        Sections.Children.Add(CardBuilder.SectionLabel("Red"));
        Sections.Children.Add(CardBuilder.Card(out rows));
        // With no networks, a single explanatory row keeps the card from being empty.
        if (i.Networks.Count == 0) Add(rows, CardBuilder.Row("IcoWifi", "Conexión", "Sin conexión de red"));
        foreach (var n in i.Networks)
            Add(rows, CardBuilder.Row(n.Wireless ? "IcoWifi" : "IcoGlobe", n.Name, "IP " + n.Ipv4 + "\nMAC " + n.Mac));

        Sections.Children.Add(CardBuilder.SectionLabel("Sistema"));
        Sections.Children.Add(CardBuilder.Card(out rows));
        Add(rows, CardBuilder.Row("IcoWindows", "Windows", i.Windows + "\n" + i.WindowsDetail));
        if (i.InstallDate != null)
            Add(rows, CardBuilder.Row("IcoClock", "Instalado el", i.InstallDate.Value.ToString("dd/MM/yyyy")));

        // This is enabled after the first render even though the cache may still be empty. The
        // handlers return without acting until it is set.
        CopyButton.IsEnabled = ShareButton.IsEnabled = true;
    }

    /// <summary>
    /// Each row is routed through here so a divider call precedes it.
    /// </summary>
    private static void Add(StackPanel rows, UIElement row)
    {
        CardBuilder.AddDivider(rows);
        rows.Children.Add(row);
    }

    private static Button SmallCopyButton(string text)
    {
        var b = new Button { Style = (Style)Application.Current.FindResource("GhostButton"),
            MinHeight = 30, Height = 30, Padding = new Thickness(10, 0, 10, 0), FontSize = 12, Content = "Copiar",
            ToolTip = "Copiar al portapapeles" };
        b.Click += (_, _) => CopyText(text, "Copiado.");
        return b;
    }

    private static void CopyText(string text, string ok)
    {
        try
        {
            // Clipboard.SetText can throw when another process holds the clipboard. Any exception
            // shows the busy message.
            Clipboard.SetText(text);
            App.Toast.Show(ok, ToastKind.Success);
        }
        catch (Exception)
        {
            App.Toast.Show("No se pudo copiar: el portapapeles está ocupado. Intenta de nuevo.", ToastKind.Error);
        }
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        if (_cache != null) CopyText(SystemInfoService.ToText(_cache), "Información copiada. Pégala donde quieras.");
    }

    private void OnShare(object sender, RoutedEventArgs e)
    {
        if (_cache == null) return;
        // The report text is percent-encoded as the query value of a share URL. A failed open is
        // reported through its result.
        var r = ShellService.Open("https://wa.me/?text=" + Uri.EscapeDataString(SystemInfoService.ToText(_cache)));
        if (!r.Ok) App.Toast.Show(r);
    }

    private async void OnRefresh(object sender, RoutedEventArgs e) => await Load();
}
