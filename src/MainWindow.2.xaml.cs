/*
 * Hosts the module views behind a navigation rail and shows short in-window notices. The
 * constructor builds one radio button per registered module; checking a button swaps the host
 * content with a fade and slide-in. Toast requests from App.Toast are shown in an overlay that a
 * timer fades out, with errors staying longer. Closing the window hides it to the tray unless
 * App.IsExiting is set, so App's static services must exist before this window is created.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using BeldeRa.Modules;
using BeldeRa.Services;

namespace BeldeRa
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The interval here is only a default; ShowToast sets it for each notice.
        /// </summary>
        private readonly DispatcherTimer _toastTimer = new() { Interval = TimeSpan.FromSeconds(3.2) };

        public MainWindow()
        {
            InitializeComponent();
            SourceInitialized += (_, _) => WindowEffects.RoundCorners(this);
            BuildNavigation();
            VersionText.Text = "v" + UpdateService.Format(UpdateService.Current);

            // Any part of the app can request a toast through the shared service and it appears in
            // this window.
            App.Toast.Requested += (_, e) => ShowToast(e.Message, e.Kind);

            // The tick handler stops the timer, so each notice fades out once.
            _toastTimer.Tick += (_, _) => HideToast();
        }

        private void BuildNavigation()
        {
            // Buttons follow the registry order; after the loop the first one is checked, which
            // fires Checked and shows that module on open.
            foreach (var module in ModuleRegistry.Todos)
            {
                var stack = new StackPanel();
                stack.Children.Add(new Controls.Glyph
                {
                    Data = module.Icono,
                    Width = 20,
                    Height = 20,
                });
                stack.Children.Add(new TextBlock
                {
                    Text = module.Nombre,
                    FontSize = 10.5,
                    Margin = new Thickness(0, 5, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                });

                var item = new RadioButton
                {
                    Style = (Style)FindResource("NavItem"),
                    Content = stack,
                    GroupName = "nav",
                    Tag = module,
                    ToolTip = module.Nombre,
                };
                System.Windows.Automation.AutomationProperties.SetName(item, module.Nombre);
                // Tag carries the module so the handler can find it; a fresh view is created every
                // time an item is selected.
                item.Checked += (s, _) => ShowModule((IRModule)((RadioButton)s).Tag);

                // The shared "nav" group makes the items exclusive, so checking one unchecks the
                // rest.
                NavPanel.Children.Add(item);
            }

            ((RadioButton)NavPanel.Children[0]).IsChecked = true;
        }

        private void ShowModule(IRModule module)
        {
            // El contenido entra con un barrido suave, no aparece de golpe.
            Host.Content = module.CrearVista();
            // The easing applies only to the vertical shift; the opacity fade is linear.
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Example: opacity goes 0 to 1 over 220 ms while the content slides up from 10 px to 0
            // over 280 ms.
            Host.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)));
            HostShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(10, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
        }

        /// <summary>Muestra la ventana y la trae al frente (la llama la PDI al pulsar el ícono).</summary>
        public void BringToFront()
        {
            // Show is needed when the window was hidden to the tray; a minimized window is
            // restored before activation.
            if (!IsVisible) Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
            // Toggling Topmost raises the window above others without leaving it pinned on top.
            Topmost = true;  // truco para forzar el frente en Windows moderno
            Topmost = false;
            Focus();
        }

        // ========== Notificaciones (translúcidas, integradas en la ventana) ==========

        private void ShowToast(string message, ToastKind kind)
        {
            // Blank messages are ignored, leaving any current notice and its timer untouched.
            if (string.IsNullOrWhiteSpace(message)) return;

            ToastText.Text = message;
            ToastDot.Fill = kind == ToastKind.Error ? (Brush)FindResource("DangerBrush")
                          : kind == ToastKind.Success ? (Brush)FindResource("SuccessBrush")
                          : (Brush)FindResource("AccentBrush");
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            // Only the target value is given, so the fade starts from the current opacity and a
            // new notice over a visible one does not flash.
            ToastBox.BeginAnimation(OpacityProperty,
                new DoubleAnimation(1, TimeSpan.FromMilliseconds(180)));
            ToastShift.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty,
                new DoubleAnimation(-12, 0, TimeSpan.FromMilliseconds(260)) { EasingFunction = ease });

            // Stopping and restarting gives each new notice its full time: 6 seconds for errors,
            // 3.2 otherwise.
            _toastTimer.Stop();
            _toastTimer.Interval = TimeSpan.FromSeconds(kind == ToastKind.Error ? 6 : 3.2);
            _toastTimer.Start();
        }

        private void HideToast()
        {
            _toastTimer.Stop();
            // The notice fades from its current opacity to 0 over 300 ms.
            ToastBox.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, TimeSpan.FromMilliseconds(300)));
        }

        private void OnMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void OnClose(object sender, RoutedEventArgs e) => Close();

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Cerrar la ventana la esconde en la bandeja; BeldeRa sigue vivo.
            if (!App.IsExiting)
            {
                // Cancelling the close keeps the window and the app alive; it is only hidden.
                e.Cancel = true;
                Hide();
                // The tray hint is shown once and the flag is saved, so later closes hide
                // silently.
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
}
