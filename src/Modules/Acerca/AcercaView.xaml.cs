/*
 * Shows the version, either an update banner or a manual check row, and contact links. The
 * constructor renders the cached UpdateService.Available result. OnCheckUpdates runs a fresh
 * check, records its time and re-renders through ShowUpdate. ShowUpdate stores the result in the
 * banner's Tag for OnDownloadUpdate.
 */
using System.Windows;
using System.Windows.Controls;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Acerca;

public partial class AcercaView : UserControl
{
    public AcercaView()
    {
        InitializeComponent();

        VersionBadge.Text = $"Versión {UpdateService.Format(UpdateService.Current)}";
        ShowUpdate(UpdateService.Available);
    }

    // ── updates ─────────────────────────────────────────────────

    private void ShowUpdate(UpdateCheck? r)
    {
        // A null result or one without an update shows the check row; the banner and the check row
        // are never visible together.
        var available = r?.HasUpdate == true;
        UpdateBanner.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        CheckRow.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        if (!available) return;

        UpdateTitle.Text = $"BeldeRa {UpdateService.Format(r!.Latest)} ya está disponible";
        UpdateNotes.Text = string.IsNullOrWhiteSpace(r.Notas)
            ? "Descárgala gratis desde alvolix.example"
            : r.Notas;
        // The Tag carries the result to OnDownloadUpdate.
        UpdateBanner.Tag = r;
        UpdateButton.Content = r.CanAutoInstall ? "Actualizar" : "Descargar";
    }

    private async void OnCheckUpdates(object sender, RoutedEventArgs e)
    {
        // The button stays disabled while the await runs, so overlapping checks cannot start.
        CheckButton.IsEnabled = false;
        CheckStatus.Text = "Buscando…";
        var result = await UpdateService.CheckAsync();
        CheckButton.IsEnabled = true;

        // On failure the error text is shown, no timestamp is saved and the banner is left as it
        // was.
        if (!result.Ok) { CheckStatus.Text = result.Error; return; }

        App.Store.Current.LastUpdateCheckUtc = AppState.ToIso(DateTime.UtcNow);
        App.Store.Save();

        CheckStatus.Text = result.HasUpdate ? "" : "Tienes la última versión.";
        ShowUpdate(result);
    }

    private async void OnDownloadUpdate(object sender, RoutedEventArgs e)
    {
        await App.StartUpdate(UpdateBanner.Tag as UpdateCheck);
    }

    // ── contacto ────────────────────────────────────────────────

    private void OnWeb(object sender, RoutedEventArgs e) => Open("https://alvolix.example");
    private void OnWhatsApp(object sender, RoutedEventArgs e) => Open("https://wa.me/10000000000");

    /// <summary>
    /// Only failures are reported, through a toast.
    /// </summary>
    private static void Open(string url)
    {
        var result = ShellService.Open(url);
        if (!result.Ok) App.Toast.Show(result);
    }
}
