using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using BeldeRa.Modules;
using BeldeRa.Services;

namespace BeldeRa;

public partial class MainWindow : Window
{
    /// <summary>
    /// Hides the toast after it is shown; ShowToast resets the interval each time.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.2) };

    public MainWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Services.WindowEffects.RoundCorners(this);

        BuildNavigation();
        VersionText.Text = "v" + UpdateService.Format(UpdateService.Current);
        // App.Toast must already exist, which OnStartup ensures by creating the services before
        // this window.
        App.Toast.Requested += (_, e) => ShowToast(e.Message, e.Kind);
        _toastTimer.Tick += (_, _) => HideToast();
    }

    private void BuildNavigation()
    {
        foreach (var module in ModuleRegistry.Todos)
        {
            var content = new StackPanel();
            content.Children.Add(new Controls.Glyph { Data = module.Icono, Width = 20, Height = 20 });
            content.Children.Add(new TextBlock
            {
                Text = module.Nombre,
                FontSize = 10.5,
                Margin = new Thickness(0, 5, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center
            });

            var btn = new RadioButton
            {
                Style = (Style)FindResource("NavItem"),
                Content = content,
                GroupName = "nav",
                Tag = module,
                ToolTip = module.Nombre
            };
            System.Windows.Automation.AutomationProperties.SetName(btn, module.Nombre);
            btn.Checked += (s, _) => ShowModule((IRModule)((RadioButton)s).Tag);
            NavPanel.Children.Add(btn);
        }

        ((RadioButton)NavPanel.Children[0]).IsChecked = true;
    }

    private void ShowModule(IRModule module)
    {
        // Each selection replaces the host content and replays a 220 ms fade-in and a 280 ms slide
        // up from 10 pixels.
        Host.Content = module.CrearVista();

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        Host.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
        HostShift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
    }

    public void BringToFront()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Turning Topmost on and then off raises the window above the others without leaving it
        // always on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void ShowToast(string message, ToastKind kind)
    {
        if (string.IsNullOrWhiteSpace(message)) return;
        ToastText.Text = message;
        ToastDot.Fill = kind == ToastKind.Error
            ? (Brush)FindResource("DangerBrush")
            : kind == ToastKind.Success ? (Brush)FindResource("SuccessBrush") : (Brush)FindResource("AccentBrush");

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // No From value, so a toast shown during a fade-out animates up from its current opacity.
        ToastBox.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
        ToastShift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(-12, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });

        // Restarting the timer gives the latest toast its full time: 6 seconds for errors, 3.2 for
        // everything else.
        _toastTimer.Stop();
        _toastTimer.Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 3.2);
        _toastTimer.Start();
    }

    private void HideToast()
    {
        _toastTimer.Stop();
        ToastBox.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
    }

    private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void OnClose(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Unless ExitApp set IsExiting, the close is cancelled and the window is only hidden. The
        // tray hint is shown once, and its flag is saved.
        if (!App.IsExiting)
        {
            e.Cancel = true;
            Hide();
            if (!App.Store.Current.TrayHintShown)
            {
                App.Tray.ShowBalloon("BeldeRa sigue activo",
                    "Está en la bandeja del sistema. Para salir usa clic derecho → Salir.");
                App.Store.Current.TrayHintShown = true;
                App.Store.Save();
            }
        }
        base.OnClosing(e);
    }
}
