/*
 * Registers the settings module and its view. The constructor copies the autostart,
 * minimized-start and update-check settings into the switches, and each handler writes a change
 * back through App.AutoStart or App.Store.
 */
using System.Windows;
using System.Windows.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Ajustes
{
    public sealed class AjustesModule : IRModule
    {
        public string Nombre => "Ajustes";
        public System.Windows.Media.Geometry Icono => ModuleRegistry.Icon("IcoSettings");
        public FrameworkElement CrearVista() => new AjustesView();
    }

    public partial class AjustesView : System.Windows.Controls.UserControl
    {
        public AjustesView()
        {
            InitializeComponent();
            StartupSwitch.IsChecked = App.AutoStart.IsEnabled;
            MinimizedSwitch.IsChecked = App.AutoStart.StartsMinimized;
            // The minimized option can be changed only while start-with-Windows is on.
            MinimizedSwitch.IsEnabled = StartupSwitch.IsChecked == true;
            UpdateSwitch.IsChecked = !App.Store.Current.UpdateCheckDisabled;
            FolderText.Text = StateStore.Folder;
            RuntimeText.Text = "Compatible con Windows 7, 8.1, 10 y 11 · Ejecutándose con " + ShellService.RuntimeName;
        }

        private void OnStartupChanged(object? sender, RoutedEventArgs e)
        {
            var enable = StartupSwitch.IsChecked == true;
            // Minimized start is requested only when autostart is being turned on.
            var r = App.AutoStart.Set(enable, enable && MinimizedSwitch.IsChecked == true);
            // On failure, both switches are reset to what App.AutoStart reports, so the UI does
            // not show a setting that was not applied.
            if (!r.Ok)
            {
                App.Toast.Show(r);
                StartupSwitch.IsChecked = App.AutoStart.IsEnabled;
                MinimizedSwitch.IsChecked = App.AutoStart.StartsMinimized;
            }
            else if (sender == StartupSwitch)
            {
                // A success toast appears only for changes made through StartupSwitch. Success
                // from any other sender is silent.
                App.Toast.Show(r);
            }
            MinimizedSwitch.IsEnabled = StartupSwitch.IsChecked == true;
            // Turning autostart off also clears the minimized option.
            if (!enable) MinimizedSwitch.IsChecked = false;
        }

        private void OnUpdateSwitch(object? sender, RoutedEventArgs e)
        {
            // The stored flag is the inverse of the switch, so a checked switch saves
            // UpdateCheckDisabled as false.
            App.Store.Current.UpdateCheckDisabled = UpdateSwitch.IsChecked != true;
            App.Store.Save();
        }

        private void OnOpenFolder(object? sender, RoutedEventArgs e)
        {
            // The folder is created first so there is always something to open. CreateDirectory
            // does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(StateStore.Folder);
            var r = ShellService.Open(StateStore.Folder);
            if (!r.Ok) App.Toast.Show(r);
        }
    }
}
