/*
 * Shows the machine's hardware, storage, network and Windows details, with copy and share actions.
 * Load reads the quick fields on a worker thread and renders them. It then fills the slow fields
 * on the same object, renders again, and only then stores the object in a static cache that every
 * instance shares for the life of the process. Later visits render the cache at once and reload
 * only while it is missing or its SlowLoaded flag is false. Copy and share read only that cache.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Equipo
{
    public partial class EquipoView : UserControl
    {
        // Reutilizable entre visitas .- se lee una sola vez por sesión.
        private static SystemInfo _cache;
        /// <summary>
        /// Per-instance re-entry flag: a second Load while one is running returns at once, so a
        /// Refresh click during the automatic load does nothing.
        /// </summary>
        private bool _loading;

        public EquipoView()
        {
            InitializeComponent();
            // Loaded can fire each time the view re-enters the visual tree. Cached data is drawn
            // first so the page is never blank, and a load follows only when there is no cache or
            // its slow part never finished.
            Loaded += async (s, e) =>
            {
                if (_cache != null) Render(_cache);
                if (_cache == null || !_cache.SlowLoaded) await Load();
            };
        }

        private async Task Load()
        {
            if (_loading) return;
            _loading = true;
            RefreshButton.IsEnabled = false;
            try
            {
                SystemInfo info;
                try
                {
                    // The first phase gives name, Windows and uptime quickly; rendering here lets
                    // the user see them while the slow phase runs.
                    info = await Task.Run(() => SystemInfoService.ReadBasic());
                    Render(info);
                    // FillSlow mutates the same info object on a worker thread. The object reaches
                    // _cache only after both phases succeed, so an exception in either phase
                    // leaves any earlier cache untouched.
                    await Task.Run(() => SystemInfoService.FillSlow(info));
                    _cache = info;
                    Render(info);
                }
                catch (Exception ex)
                {
                    // On failure, whatever the first phase already rendered stays on screen; only
                    // a toast reports the error.
                    App.Toast.Show("No se pudo leer la información del equipo: " + ex.Message, ToastKind.Error);
                }
            }
            finally
            {
                // Reset in finally so an exception never leaves the view locked with Refresh
                // disabled.
                _loading = false;
                RefreshButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Rebuilds every card from scratch (Children.Clear), so calling it after each phase
        /// replaces rather than duplicates rows.
        /// </summary>
        private void Render(SystemInfo i)
        {
            PcNameText.Text = i.PcName;
            WindowsText.Text = i.Windows;
            UptimeText.Text = "Encendido hace " + SystemInfoService.FormatUptime(i.Uptime);

            Sections.Children.Clear();
            // Placeholder for slow fields: "Leyendo…" while the slow phase is pending, "No
            // disponible" once it has run and a value is still missing.
            string na = i.SlowLoaded ? "No disponible" : "Leyendo…";

            Sections.Children.Add(CardBuilder.SectionLabel("Hardware", true));
            StackPanel rows;
            Sections.Children.Add(CardBuilder.Card(out rows));
            // Null Maker or Model concatenate as empty, so with both blank the trimmed text is ""
            // and the row is skipped.
            string brand = (i.Maker + " " + i.Model).Trim();
            if (brand.Length > 0)
                Add(rows, CardBuilder.Row("IcoMonitor", "Fabricante y modelo", brand, null, null));
            Add(rows, CardBuilder.Row("IcoCpu", "Procesador", i.Cpu + " · " + i.Threads + " hilos", null, null));
            // Fraction of RAM in use, e.g. 8 GB total with 2 GB free gives 1 − 0.25 = 0.75, shown
            // as "En uso: 75 %". A zero total yields 0 instead of dividing by zero.
            double ramUsed = i.RamTotal > 0 ? 1.0 - (double)i.RamFree / i.RamTotal : 0;
            Add(rows, CardBuilder.Row("IcoRam", "Memoria RAM",
                SystemInfoService.FormatBytes(i.RamTotal, true) + (i.RamDetail != null ? " · " + i.RamDetail : ""),
                CardBuilder.UsageBar(ramUsed, "En uso: " + (int)Math.Round(ramUsed * 100) + " % · libre " +
                    SystemInfoService.FormatBytes(i.RamFree, false)), null));
            Add(rows, CardBuilder.Row("IcoMonitor", "Tarjeta de video",
                i.Gpus.Count > 0 ? string.Join("\n", i.Gpus) : na, null, null));
            // The copy button appears only for a real serial, not for null and not for the literal
            // "No disponible" text.
            Add(rows, CardBuilder.Row("IcoShield", "Número de serie", i.Serial ?? na, null,
                i.Serial != null && i.Serial != "No disponible" ? SmallCopyButton(i.Serial) : null));
            if (i.Battery != null)
                Add(rows, CardBuilder.Row("IcoBattery", "Batería", i.Battery, null, null));

            Sections.Children.Add(CardBuilder.SectionLabel("Almacenamiento", false));
            Sections.Children.Add(CardBuilder.Card(out rows));
            foreach (string d in i.PhysicalDisks)
                Add(rows, CardBuilder.Row("IcoDisk", "Disco físico", d, null, null));
            // Until the slow phase finishes, one placeholder disk row stands in for the physical
            // disks.
            if (!i.SlowLoaded)
                Add(rows, CardBuilder.Row("IcoDisk", "Disco físico", na, null, null));
            foreach (var d in i.Drives)
            {
                // Builds the drive title, e.g. Name "D:" with Label "Datos" gives "Unidad D:
                // (Datos)"; an empty label adds nothing.
                string title = "Unidad " + d.Name + (string.IsNullOrEmpty(d.Label) ? "" : " (" + d.Label + ")");
                Add(rows, CardBuilder.Row("IcoFolder", title,
                    SystemInfoService.FormatBytes(d.Free, false) + " libres de " + SystemInfoService.FormatBytes(d.Total, false),
                    CardBuilder.UsageBar(d.UsedFraction, "Usado: " + (int)Math.Round(d.UsedFraction * 100) + " %"),
                    null));
            }

            Sections.Children.Add(CardBuilder.SectionLabel("Red", false));
            Sections.Children.Add(CardBuilder.Card(out rows));
            // With no network entries, a single "Sin conexión de red" row keeps the card from
            // being empty.
            if (i.Networks.Count == 0)
                Add(rows, CardBuilder.Row("IcoWifi", "Conexión", "Sin conexión de red", null, null));
            foreach (var n in i.Networks)
                Add(rows, CardBuilder.Row(n.Wireless ? "IcoWifi" : "IcoGlobe", n.Name,
                    "IP " + n.Ipv4 + "\nMAC " + n.Mac, null, null));

            Sections.Children.Add(CardBuilder.SectionLabel("Sistema", false));
            Sections.Children.Add(CardBuilder.Card(out rows));
            Add(rows, CardBuilder.Row("IcoWindows", "Windows", i.Windows + "\n" + i.WindowsDetail, null, null));
            if (i.InstallDate != null)
                Add(rows, CardBuilder.Row("IcoClock", "Instalado el", i.InstallDate.Value.ToString("dd/MM/yyyy"), null, null));

            // These buttons are enabled after the first render even though _cache may still be
            // null then; OnCopy and OnShare check for that.
            CopyButton.IsEnabled = true;
            ShareButton.IsEnabled = true;
        }

        /// <summary>
        /// Each row goes through here so a divider is placed ahead of it.
        /// </summary>
        private static void Add(StackPanel rows, UIElement row)
        {
            CardBuilder.AddDivider(rows);
            rows.Children.Add(row);
        }

        private static Button SmallCopyButton(string text)
        {
            var b = new Button
            {
                Style = (Style)Application.Current.FindResource("GhostButton"),
                MinHeight = 30,
                Height = 30,
                Padding = new Thickness(10, 0, 10, 0),
                FontSize = 12,
                Content = "Copiar",
                ToolTip = "Copiar al portapapeles"
            };
            // The serial string is captured by the closure, so the button copies the value it was
            // built with.
            b.Click += (s, e) => CopyText(text, "Copiado.");
            return b;
        }

        /// <summary>
        /// Clipboard.SetText throws when another process holds the clipboard; the catch turns that
        /// into an error toast instead of a crash.
        /// </summary>
        private static void CopyText(string text, string ok)
        {
            try
            {
                Clipboard.SetText(text);
                App.Toast.Show(ok, ToastKind.Success);
            }
            catch (Exception)
            {
                // El portapapeles puede estar tomado por otro programa en ese instante.
                App.Toast.Show("No se pudo copiar: el portapapeles está ocupado. Intenta de nuevo.", ToastKind.Error);
            }
        }

        private void OnCopy(object sender, RoutedEventArgs e)
        {
            // Uses only the cache, so nothing happens until a full two-phase load has succeeded at
            // least once.
            if (_cache != null)
                CopyText(SystemInfoService.ToText(_cache), "Información copiada. Pégala donde quieras.");
        }

        private void OnShare(object sender, RoutedEventArgs e)
        {
            if (_cache == null) return;
            // The text is URL-escaped and passed to WhatsApp's wa.me share link through the shell;
            // a failed open is reported with the OpResult toast.
            var r = ShellService.Open("https://wa.me/?text=" + Uri.EscapeDataString(SystemInfoService.ToText(_cache)));
            if (!r.Ok) App.Toast.Show(r);
        }

        private async void OnRefresh(object sender, RoutedEventArgs e)
        {
            // async void is acceptable here because Load catches its own exceptions and resets its
            // state in finally.
            await Load();
        }
    }
}
