/*
 * Settings page that binds its switches to the autostart and update-check state and shows the data
 * folder and the runtime.
 */
using System.Windows;
using System.Windows.Controls;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Ajustes;

public partial class AjustesView : UserControl
{
    public AjustesView()
    {
        InitializeComponent();
        StartupSwitch.IsChecked = App.AutoStart.IsEnabled;
        MinimizedSwitch.IsChecked = App.AutoStart.StartsMinimized;
        // The minimized option can be edited only while start-with-Windows is on.
        MinimizedSwitch.IsEnabled = StartupSwitch.IsChecked == true;
        UpdateSwitch.IsChecked = !App.Store.Current.UpdateCheckDisabled;

        FolderText.Text = StateStore.Folder;

        RuntimeText.Text =
            $"Compatible con Windows 7, 8.1, 10 y 11 · Ejecutándose con {ShellService.RuntimeName}";
    }

    private void OnStartupChanged(object sender, RoutedEventArgs e)
    {
        var on = StartupSwitch.IsChecked == true;
        // The minimized flag is passed only when startup is being turned on.
        var result = App.AutoStart.Set(on, on && MinimizedSwitch.IsChecked == true);
        if (!result.Ok)
        {
            App.Toast.Show(result);
            // On failure, both switches are reset to the actual AutoStart state.
            StartupSwitch.IsChecked = App.AutoStart.IsEnabled;
            MinimizedSwitch.IsChecked = App.AutoStart.StartsMinimized;
        }
        else if (sender == StartupSwitch)
        {
            // A success toast is shown only when the startup switch itself fired this handler.
            App.Toast.Show(result);
        }

        MinimizedSwitch.IsEnabled = StartupSwitch.IsChecked == true;
        // Turning startup off also clears the minimized option.
        if (!on) MinimizedSwitch.IsChecked = false;
    }

    private void OnUpdateSwitch(object sender, RoutedEventArgs e)
    {
        // The stored flag is the inverse of the switch.
        App.Store.Current.UpdateCheckDisabled = UpdateSwitch.IsChecked != true;
        App.Store.Save();
    }

    private void OnOpenFolder(object sender, RoutedEventArgs e)
    {
        // The folder is created first so the shell always opens an existing path.
        System.IO.Directory.CreateDirectory(StateStore.Folder);
        var result = ShellService.Open(StateStore.Folder);
        if (!result.Ok) App.Toast.Show(result);
    }
}
