using System.Windows;
using BeldeRa.Services;

namespace BeldeRa
{
    /// <summary>
    /// Diálogo propio de BeldeRa, para que las confirmaciones se vean como el
    /// resto de la ventana en vez de un cuadro gris de Windows.
    /// </summary>
    public partial class DialogWindow : Window
    {
        public DialogWindow()
        {
            InitializeComponent();
            SourceInitialized += (_, _) => WindowEffects.RoundCorners(this);
        }

        public static bool Confirm(Window? owner, string title, string message, string yes, string no)
        {
            var dlg = new DialogWindow();
            dlg.TitleText.Text = title;
            dlg.MessageText.Text = message;
            dlg.YesButton.Content = yes;
            dlg.NoButton.Content = no;

            // A hidden owner, such as the main window sitting in the tray, would center the dialog
            // on an invisible window, so the dialog centers on screen instead.
            if (owner != null && owner.IsVisible)
                dlg.Owner = owner;
            else
                dlg.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            dlg.Topmost = true;
            // Only Yes returns true. Escape, through IsCancel on No, or any other close counts as
            // false.
            return dlg.ShowDialog() == true;
        }

        private void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;
        private void OnNo(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
