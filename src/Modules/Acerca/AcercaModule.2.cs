/*
 * Registers the "about" module and builds its view. The view shows the current version and either
 * an update banner or a manual-check row. At construction it uses the cached
 * UpdateService.Available, and later the result of CheckAsync when the check button is pressed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Acerca
{
    public sealed class AcercaModule : IRModule
    {
        public string Nombre => "Acerca de";
        public System.Windows.Media.Geometry Icono => ModuleRegistry.Icon("IcoInfo");
        public FrameworkElement CrearVista() => new AcercaView();
    }

    public partial class AcercaView : System.Windows.Controls.UserControl
    {
        public AcercaView()
        {
            InitializeComponent();
            VersionBadge.Text = "Versión " + UpdateService.Format(UpdateService.Current);
            ShowUpdate(UpdateService.Available);
        }

        private void ShowUpdate(UpdateCheck? r)
        {
            // hay is true only for a non-null result with HasUpdate set. A null result shows the
            // check row.
            var hay = r is { HasUpdate: true };
            UpdateBanner.Visibility = hay ? Visibility.Visible : Visibility.Collapsed;
            CheckRow.Visibility = hay ? Visibility.Collapsed : Visibility.Visible;
            if (!hay) return;
            UpdateTitle.Text = "BeldeRa " + UpdateService.Format(r!.Latest) + " ya está disponible";
            UpdateNotes.Text = string.IsNullOrWhiteSpace(r.Notas)
                ? "Descárgala gratis desde alvolix.example" : r.Notas;
            // The banner's Tag keeps the download URL that OnDownloadUpdate casts back to string.
            UpdateBanner.Tag = r.Url;
        }

        private async void OnCheckUpdates(object? sender, RoutedEventArgs e)
        {
            // The button stays disabled during the await so checks do not overlap. It is
            // re-enabled before the result is looked at, whether the check succeeded or failed.
            CheckButton.IsEnabled = false;
            CheckStatus.Text = "Buscando…";
            var r = await UpdateService.CheckAsync();
            CheckButton.IsEnabled = true;
            if (!r.Ok) { CheckStatus.Text = r.Error; return; }
            // The time of the last check is saved only when the check succeeded.
            App.Store.Current.LastUpdateCheckUtc = AppState.ToIso(DateTime.UtcNow);
            App.Store.Save();
            CheckStatus.Text = r.HasUpdate ? "" : "Tienes la última versión.";
            ShowUpdate(r);
        }

        private void OnDownloadUpdate(object? sender, RoutedEventArgs e) => Open((string)UpdateBanner.Tag);
        private void OnWeb(object? sender, RoutedEventArgs e) => Open("https://alvolix.example");
        private void OnWhatsApp(object? sender, RoutedEventArgs e) => Open("https://wa.me/000000000000");

        private static void Open(string url)
        {
            var r = ShellService.Open(url);
            // A toast appears only when opening fails. Success is silent.
            if (!r.Ok) App.Toast.Show(r);
        }
    }
}
