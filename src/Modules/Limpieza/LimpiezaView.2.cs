/*
 * Cleanup page that builds its tool rows once in code, measures temporary files and the recycle
 * bin on every load, and runs each action through one busy gate. Build captures a status TextBlock
 * for each row through ToolRow's out parameters. Actions report an OpResult through Show, which
 * writes that TextBlock, picks its colour and raises a toast. RunBusy disables every action button
 * and the quick-clean button while any job runs, so jobs never overlap. Quick clean chains temp
 * cleanup, recycle-bin emptying and a DNS flush inside one RunBusy call.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Limpieza
{
    public partial class LimpiezaView : UserControl
    {
        /// <summary>
        /// Status lines filled by ToolRow's out parameters during Build; Show and SetStatus write
        /// results into them later.
        /// </summary>
        private TextBlock _tempValue, _binValue, _diskValue, _dnsValue, _explorerValue, _repairValue;
        private bool _busy;
        /// <summary>
        /// Every ActionButton registers itself here so RunBusy can disable and re-enable all of
        /// them together.
        /// </summary>
        private readonly List<Button> _buttons = new List<Button>();

        public LimpiezaView()
        {
            InitializeComponent();
            Build();
            // Sizes are re-measured each time the view is loaded, not only on construction.
            Loaded += async (s, e) => await Analyze();
        }

        // ---------------------------------------------------------- construcción

        private void Build()
        {
            Sections.Children.Add(CardBuilder.SectionLabel("Liberar espacio", true));
            StackPanel rows;
            Sections.Children.Add(CardBuilder.Card(out rows));
            Add(rows, CardBuilder.ToolRow("IcoTrash", "Archivos temporales",
                "Lo que los programas dejan olvidado", out _tempValue,
                ActionButton("Limpiar", async () =>
                {
                    var v = _tempValue;
                    var r = await Task.Run(() => CleanupService.CleanTemp());
                    // success: true colours a good result green; the DNS and Explorer rows pass
                    // false and get the accent colour instead.
                    Show(v, r, success: true);
                })));
            Add(rows, CardBuilder.ToolRow("IcoTrash", "Papelera de reciclaje",
                "Archivos que ya borraste", out _binValue,
                ActionButton("Vaciar", () => EmptyBin())));
            Add(rows, CardBuilder.ToolRow("IcoDisk", "Liberador de Windows",
                "Actualizaciones viejas, miniaturas y más", out _diskValue,
                ActionButton("Abrir", () => { Show(_diskValue, CleanupService.OpenDiskCleanup(), false); return Task.FromResult(0); })));

            Sections.Children.Add(CardBuilder.SectionLabel("Arreglar problemas", false));
            Sections.Children.Add(CardBuilder.Card(out rows));
            Add(rows, CardBuilder.ToolRow("IcoGlobe", "Limpiar caché DNS",
                "Si una página no carga o se ve desactualizada", out _dnsValue,
                ActionButton("Limpiar", async () =>
                {
                    var v = _dnsValue;
                    var r = await Task.Run(() => CleanupService.FlushDns());
                    Show(v, r, success: false);
                })));
            Add(rows, CardBuilder.ToolRow("IcoRefresh", "Reiniciar el Explorador",
                "Si la barra de tareas o el escritorio se congelan", out _explorerValue,
                ActionButton("Reiniciar", () => RestartExplorer())));
            Add(rows, CardBuilder.ToolRow("IcoShield", "Reparar Windows",
                (CleanupService.HasDism ? "DISM y SFC" : "SFC") + " revisan los archivos del sistema. Pide permiso de administrador",
                out _repairValue, ActionButton("Reparar", () => Repair())));
        }

        private static void Add(StackPanel rows, UIElement row)
        {
            CardBuilder.AddDivider(rows);
            rows.Children.Add(row);
        }

        private Button ActionButton(string text, Func<Task> work)
        {
            var b = new Button
            {
                Style = (Style)FindResource("GhostButton"),
                MinHeight = 32,
                Height = 32,
                MinWidth = 78,
                Padding = new Thickness(12, 0, 12, 0),
                FontSize = 12.5,
                Content = text
            };
            // Clicks never call work directly; they go through RunBusy for the shared lock and
            // error handling.
            b.Click += async (s, e) => await RunBusy(work);
            _buttons.Add(b);
            return b;
        }

        // Evita que se haga dos limpiezas al mismo tiempo.
        private async Task RunBusy(Func<Task> work)
        {
            // All clicks arrive on the UI thread, so checking and setting _busy cannot interleave
            // between two clicks.
            if (_busy) return;
            _busy = true;
            // QuickButton is not in _buttons, so it is disabled separately.
            foreach (var b in _buttons) b.IsEnabled = false;
            QuickButton.IsEnabled = false;
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                // An exception only produces a toast; the row's status text keeps whatever it
                // showed before.
                App.Toast.Show("Ocurrió un error: " + ex.Message, ToastKind.Error);
            }
            finally
            {
                // Runs even after an exception, so the buttons are never left disabled.
                _busy = false;
                foreach (var b in _buttons) b.IsEnabled = true;
                QuickButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Colour rule: Ok with success → SuccessBrush, Ok without success → AccentLightBrush, not
        /// Ok → DangerBrush. The message always goes to both the row and a toast.
        /// </summary>
        private void Show(TextBlock target, OpResult r, bool success)
        {
            SetStatus(target, r.Message);
            target.Foreground = r.Ok
                ? (success ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("AccentLightBrush"))
                : (Brush)FindResource("DangerBrush");
            App.Toast.Show(r);
        }

        // ---------------------------------------------------------- análisis

        private async Task Analyze()
        {
            long items = 0;
            var temp = await Task.Run(() => CleanupService.TempSize());
            // items is a captured local assigned through out inside the worker lambda; it is read
            // only after the await, when the assignment has finished.
            var bin = await Task.Run(() => CleanupService.RecycleBinSize(out items));

            SetStatus(_tempValue,
                temp > 0 ? SystemInfoService.FormatBytes(temp, false) + " para liberar" : "Nada que limpiar");
            SetStatus(_binValue,
                items > 0
                    ? SystemInfoService.FormatBytes(bin, false) + " en " + items + (items == 1 ? " elemento" : " elementos")
                    : "Vacía");

            // Combined size for the quick-clean label, e.g. 300 MB of temp files plus 200 MB in
            // the bin appears as one FormatBytes value of 500 MB.
            long total = temp + bin;
            QuickText.Text = total > 0
                ? "Limpieza rápida · " + SystemInfoService.FormatBytes(total, false)
                : "Limpieza rápida";
        }

        private static void SetStatus(TextBlock t, string text)
        {
            t.Text = text;
            // A null or empty message collapses the line so it takes no space in the row.
            t.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        // ---------------------------------------------------------- acciones

        private async Task EmptyBin()
        {
            long items;
            // Counted synchronously on the UI thread only to word the confirmation; an empty bin
            // is emptied without asking.
            CleanupService.RecycleBinSize(out items);
            if (items > 0)
            {
                bool ok = DialogWindow.Confirm(Window.GetWindow(this),
                    "¿Vaciar la papelera?",
                    "Se borrarán para siempre " + items + (items == 1 ? " elemento" : " elementos") + ". No se puede deshacer.",
                    "Vaciar", "Cancelar");
                if (!ok) return;
            }
            var v = _binValue;
            var r = await Task.Run(() => CleanupService.EmptyRecycleBin());
            Show(v, r, success: true);
            // Re-measures afterwards so the bin row and the quick-clean total reflect the new
            // state; this also rewrites the temp row's text.
            await Analyze();
        }

        private async Task RestartExplorer()
        {
            if (!DialogWindow.Confirm(Window.GetWindow(this),
                "¿Reiniciar el Explorador?",
                "La barra de tareas y el escritorio desaparecerán unos segundos. Las ventanas de carpetas abiertas se cerrarán.",
                "Reiniciar", "Cancelar"))
                return;
            var v = _explorerValue;
            var r = await Task.Run(() => CleanupService.RestartExplorer());
            Show(v, r, success: false);
        }

        private Task Repair()
        {
            // RepairWindows is called synchronously on the UI thread and its result is shown at
            // once.
            Show(_repairValue, CleanupService.RepairWindows(), false);
            return Task.FromResult(0);
        }

        private async void OnQuickClean(object sender, RoutedEventArgs e)
        {
            long items;
            // The confirmation is built before RunBusy, so the bin count is read on the UI thread
            // outside the busy gate.
            CleanupService.RecycleBinSize(out items);
            // E.g. 2 items gives " y vaciará la papelera (2 elementos, no se puede deshacer)"; an
            // empty bin adds nothing to the prompt.
            string extra = items > 0 ? " y vaciará la papelera (" + items + (items == 1 ? " elemento" : " elementos") + ", no se puede deshacer)" : "";
            if (!DialogWindow.Confirm(Window.GetWindow(this),
                "¿Hacer la limpieza rápida?",
                "Borrará los archivos temporales" + extra + ". También limpiará la caché DNS.",
                "Limpiar", "Cancelar"))
                return;

            // Steps run one after another; an exception in any step skips the rest, and RunBusy
            // reports it. The bin-emptying call runs even when the bin was already empty.
            await RunBusy(async () =>
            {
                var a = await Task.Run(() => CleanupService.CleanTemp());
                Show(_tempValue, a, success: true);
                var b = await Task.Run(() => CleanupService.EmptyRecycleBin());
                Show(_binValue, b, success: true);
                var c = await Task.Run(() => CleanupService.FlushDns());
                Show(_dnsValue, c, success: false);
                App.Toast.Show("Limpieza rápida terminada.", ToastKind.Success);
                // The size suffix is dropped without re-running Analyze, so each row keeps the
                // message its step produced.
                QuickText.Text = "Limpieza rápida";
            });
        }
    }
}
