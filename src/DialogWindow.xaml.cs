/*
 * Modal yes/no dialog with rounded corners. Confirm fills in the texts, optionally switches to the
 * accent-coloured update look, and returns true only when the Yes button closed the dialog.
 */
using System.Windows;

namespace BeldeRa;

public partial class DialogWindow : Window
{
    public DialogWindow()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => Services.WindowEffects.RoundCorners(this);
    }

    /// <summary>
    /// Danger-styled variant: friendly is false.
    /// </summary>
    public static bool Confirm(Window? owner, string title, string message, string yes, string no)
        => Confirm(owner, title, message, yes, no, false);

    public static bool Confirm(Window? owner, string title, string message, string yes, string no,
                               bool friendly)
    {
        var w = new DialogWindow();
        if (friendly)
        {
            // Variante amable (p. ej. actualizar): tono de acento en vez de peligro.
            w.IconBox.Background = (System.Windows.Media.Brush)w.FindResource("AccentSoftBrush");
            w.IconGlyph.Data = (System.Windows.Media.Geometry)w.FindResource("IcoUpdate");
            w.IconGlyph.Foreground = (System.Windows.Media.Brush)w.FindResource("AccentLightBrush");
            // The local Background value is cleared because it would override the Background set
            // by AccentButton.
            w.YesButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
            w.YesButton.Style = (System.Windows.Style)w.FindResource("AccentButton");
        }
        w.TitleText.Text = title;
        w.MessageText.Text = message;
        w.YesButton.Content = yes;
        w.NoButton.Content = no;
        // A hidden owner is not used; the dialog is centred on screen instead.
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.Topmost = true;
        // ShowDialog returns null or false for any close other than Yes, and both count as no.
        return w.ShowDialog() == true;
    }

    private void OnYes(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnNo(object sender, RoutedEventArgs e) => DialogResult = false;
}
