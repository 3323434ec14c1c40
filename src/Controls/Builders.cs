/*
 * Builds pieces of the app's WPF interface in code, taking every style, brush and icon geometry
 * from application resources by key through Res. Card returns a Border and hands back, through an
 * out parameter, the StackPanel that rows go into. A caller calls AddDivider before each row so
 * rows are separated. Row and ToolRow share a three-column layout: icon box, text stack, then an
 * optional control on the right. UsageBar draws a clamped fill bar with a caption, and Glyph is a
 * Control that carries an icon geometry and a stroke thickness as dependency properties.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BeldeRa.Controls
{
    /// <summary>Builders de UI principal: tarjetas y filas al estilo tokens de la app.</summary>
    public static class CardBuilder
    {
        /// <summary>
        /// FindResource throws when the key is missing, so every key used in this class must exist
        /// in the application's resources, and Application.Current must be set.
        /// </summary>
        private static object Res(string key) => Application.Current.FindResource(key);

        /// <summary>
        /// The first label of a page gets an 8 top margin instead of 20, so it sits closer to the
        /// top edge than the labels that split later sections.
        /// </summary>
        public static TextBlock SectionLabel(string text, bool first = false) => new()
        {
            Text = text,
            Style = (Style)Res("SectionLabel"),
            Margin = new Thickness(2, first ? 8 : 20, 0, 8)
        };

        /// <summary>
        /// Padding is zero because each row brings its own 16 horizontal margin, and the divider
        /// lines are inset to match it.
        /// </summary>
        public static Border Card(out StackPanel rows)
        {
            rows = new StackPanel();
            return new Border { Style = (Style)Res("Card"), Padding = new Thickness(0), Child = rows };
        }

        public static void AddDivider(StackPanel rows)
        {
            // A divider is added only when a row already exists, so none is placed above the first
            // row. The pattern is row A, then AddDivider, then row B.
            if (rows.Children.Count > 0)
                rows.Children.Add(new Border { Height = 1, Background = (Brush)Res("BorderBrush"), Margin = new Thickness(16, 0, 16, 0) });
        }

        /// <summary>
        /// The box size can change, but the glyph inside stays 16 by 16, centred by default
        /// alignment, and the box is aligned to the top so tall rows keep the icon level with the
        /// title.
        /// </summary>
        public static Border IconBox(string iconKey, double size = 34) => new()
        {
            Width = size, Height = size, CornerRadius = new CornerRadius(10),
            Background = (Brush)Res("AccentSoftBrush"),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new Glyph { Data = (Geometry)Res(iconKey), Width = 16, Height = 16, Foreground = (Brush)Res("AccentLightBrush") }
        };

        /// <summary>Fila tronco: icono + título + valor (+ extra opcional debajo) + control derecho.</summary>
        public static Grid Row(string iconKey, string title, string value, UIElement? extra = null, UIElement? right = null)
            => Row(iconKey, title, value, out _, extra, right);

        /// <summary>
        /// The out valueText lets the caller change the value text after the row is built without
        /// walking the visual tree.
        /// </summary>
        public static Grid Row(string iconKey, string title, string value, out TextBlock valueText,
                               UIElement? extra = null, UIElement? right = null)
        {
            // Column 0 is sized to the icon, column 1 takes all the remaining width, and column 2
            // is sized to the right-hand control.
            var g = new Grid { Margin = new Thickness(16, 12, 16, 12) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            g.Children.Add(IconBox(iconKey));

            // The 10 gap on the right is added only when a right-hand control exists; otherwise
            // the text runs to the row's edge.
            var stack = new StackPanel { Margin = new Thickness(12, 0, right is null ? 0 : 10, 0), VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = title, FontSize = 11.5, Foreground = (Brush)Res("MutedBrush") });
            valueText = new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
            stack.Children.Add(valueText);
            if (extra != null) stack.Children.Add(extra);
            Grid.SetColumn(stack, 1);
            g.Children.Add(stack);

            if (right != null)
            {
                Grid.SetColumn(right, 2);
                // Only a FrameworkElement has VerticalAlignment. Any other UIElement keeps its own
                // placement.
                if (right is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
                g.Children.Add(right);
            }
            return g;
        }

        /// <summary>Fila de herramienta de descarga.</summary>
        public static Grid ToolRow(string iconKey, string name, string description, out TextBlock status, UIElement right)
        {
            var g = new Grid { Margin = new Thickness(16, 12, 16, 12) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.Children.Add(IconBox(iconKey));

            var stack = new StackPanel { Margin = new Thickness(12, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
            stack.Children.Add(new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = description, FontSize = 11.5, Foreground = (Brush)Res("MutedBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
            // The status line starts collapsed and takes no space. Code that writes into it must
            // also make it visible.
            status = new TextBlock { FontSize = 11.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)Res("AccentLightBrush"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0), Visibility = Visibility.Collapsed };
            stack.Children.Add(status);
            Grid.SetColumn(stack, 1);
            g.Children.Add(stack);

            // Unlike Row, the right-hand control is required here and is always added to column 2.
            if (right is FrameworkElement fe) fe.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(right, 2);
            g.Children.Add(right);
            return g;
        }

        /// <summary>Barra de progreso de uso.</summary>
        public static FrameworkElement UsageBar(double fraction, string caption)
        {
            // The clamp keeps both star widths non-negative. For example, 1.3 becomes 1 and -0.2
            // becomes 0.
            fraction = Math.Max(0, Math.Min(1, fraction));
            var bar = new Grid { Height = 6, Margin = new Thickness(0, 8, 0, 0) };
            bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = (Brush)Res("FieldBrush") });
            var fill = new Grid();
            // With fraction 0.25, the columns get 0.25* and 0.75*, so the fill Border, which sits
            // in column 0 by default, covers a quarter of the track.
            fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
            fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
            // A fraction of 0.9 or more switches the fill from the accent gradient to the danger
            // brush.
            fill.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = fraction >= 0.9 ? (Brush)Res("DangerBrush") : (Brush)Res("AccentGradient") });
            bar.Children.Add(fill);
            return new StackPanel
            {
                Children =
                {
                    bar,
                    new TextBlock { Text = caption, FontSize = 11.5, Foreground = (Brush)Res("MutedBrush"), Margin = new Thickness(0, 5, 0, 0) }
                }
            };
        }
    }

    /// <summary>Icono de trazo por geometría.</summary>
    public class Glyph : Control
    {
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Glyph));

        /// <summary>
        /// An unset StrokeThickness reads as 2.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Glyph),
                new PropertyMetadata(2d));

        public Geometry? Data { get => (Geometry?)GetValue(DataProperty); set => SetValue(DataProperty, value); }
        public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    }
}
