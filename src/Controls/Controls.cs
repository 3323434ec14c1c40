/*
 * Builds the card-style UI pieces that the modules share. CardBuilder.Card returns a Border and
 * hands back its StackPanel through an out parameter. Callers fill that panel with Row or ToolRow
 * grids, separate them with AddDivider, and can put a UsageBar into a row's extra slot. Every
 * style and brush is looked up by key through Res, so these helpers need a running Application
 * that defines those keys. Glyph only stores a geometry and a stroke thickness as dependency
 * properties and has no drawing code. ProgressRing draws itself in OnRender as a track circle plus
 * a clockwise arc starting at the top.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BeldeRa.Controls;

// ── construcción compartida de tarjetas ──

public static class CardBuilder
{
    /// <summary>
    /// With first set, the top margin is 8 instead of 20, which suits the topmost label on a page.
    /// </summary>
    public static TextBlock SectionLabel(string text, bool first = false) => new()
    {
        Text = text,
        Style = (Style)Res("SectionLabel"),
        Margin = new Thickness(2, first ? 8 : 20, 0, 8),
    };

    /// <summary>
    /// The panel is passed back through rows so callers add rows to it directly. Padding is zero,
    /// so each row's own 16/12 margin sets the inset.
    /// </summary>
    public static Border Card(out StackPanel rows)
    {
        rows = new StackPanel();
        return new Border { Style = (Style)Res("Card"), Padding = new Thickness(0), Child = rows };
    }

    public static void AddDivider(StackPanel rows)
    {
        // A divider is added only when the panel already has children. Calling this before each
        // row therefore puts dividers between rows and never above the first one. Two calls in a
        // row still add two dividers.
        if (rows.Children.Count > 0)
            rows.Children.Add(new Border
            {
                Height = 1,
                Background = (Brush)Res("BorderBrush"),
                Margin = new Thickness(16, 0, 16, 0),
            });
    }

    /// <summary>
    /// The box size defaults to 34, but the glyph always stays 16x16. Top alignment keeps the icon
    /// level with the title when the text beside it wraps.
    /// </summary>
    public static Border IconBox(string iconKey, double size = 34) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(10),
        Background = (Brush)Res("AccentSoftBrush"),
        VerticalAlignment = VerticalAlignment.Top,
        Child = new Glyph
        {
            Data = (Geometry)Res(iconKey),
            Width = 16, Height = 16,
            Foreground = (Brush)Res("AccentLightBrush"),
        },
    };

    /// <summary>
    /// This overload discards the value TextBlock, for rows whose value never changes.
    /// </summary>
    public static Grid Row(string iconKey, string title, string value,
        UIElement? extra = null, UIElement? right = null)
        => Row(iconKey, title, value, out _, extra, right);

    /// <summary>
    /// The layout uses three columns: icon (Auto), text (Star) and an optional right element
    /// (Auto). valueText is handed back so the caller can update the shown value later.
    /// </summary>
    public static Grid Row(string iconKey, string title, string value,
        out TextBlock valueText, UIElement? extra = null, UIElement? right = null)
    {
        var grid = new Grid { Margin = new Thickness(16, 12, 16, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // No column is set, so the icon goes to column 0.
        grid.Children.Add(IconBox(iconKey));

        // The 10-unit right gap is added only when a right element will sit in column 2.
        var text = new StackPanel { Margin = new Thickness(12, 0, right != null ? 10 : 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = title, FontSize = 11.5, Foreground = (Brush)Res("MutedBrush") });
        valueText = new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) };
        text.Children.Add(valueText);
        if (extra != null) text.Children.Add(extra);
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        if (right != null)
        {
            Grid.SetColumn(right, 2);
            // Only a FrameworkElement has VerticalAlignment; any other UIElement is added
            // unchanged.
            if (right is FrameworkElement frel) frel.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(right);
        }
        return grid;
    }

    /// <summary>
    /// Fila de herramienta con texto que puede saltar de línea: el Grid
    /// resuelve las columnas ANTES de medir los textos, así que sin esto el
    /// centro tomaba el ancho entero y empujaba la acción fuera del panel.
    /// Columnas: icono (auto), texto (estrella), acción (auto).
    /// </summary>
    public static Grid ToolRow(string iconKey, string name, string description,
        out TextBlock status, UIElement right)
    {
        var grid = new Grid { Margin = new Thickness(16, 12, 16, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(IconBox(iconKey));

        var text = new StackPanel { Margin = new Thickness(12, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold });
        text.Children.Add(new TextBlock
        {
            Text = description, FontSize = 11.5,
            Foreground = (Brush)Res("MutedBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        });
        // The status line starts collapsed and stays empty; callers set its text and make it
        // visible when they have something to report.
        status = new TextBlock
        {
            FontSize = 11.5, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)Res("AccentLightBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        text.Children.Add(status);

        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        // Unlike in Row, right is required here and always goes into column 2.
        if (right is FrameworkElement frel) frel.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);

        return grid;
    }

    public static FrameworkElement UsageBar(double fraction, string caption)
    {
        // The fraction is clamped to [0,1], so 1.3 draws as full and -0.2 as empty.
        fraction = Math.Max(0, Math.Min(1, fraction));
        var bar = new Grid { Height = 6, Margin = new Thickness(0, 8, 0, 0) };
        bar.Children.Add(new Border { CornerRadius = new CornerRadius(3), Background = (Brush)Res("FieldBrush") });

        var fill = new Grid();
        // Two star columns share the width. For example, 0.25 gives 0.25* and 0.75*, so the fill
        // border in column 0 covers a quarter. At 0 the first column is 0* and the fill has no
        // width.
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
        fill.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
        fill.Children.Add(new Border
        {
            CornerRadius = new CornerRadius(3),
            Background = fraction >= 0.9 ? (Brush)Res("DangerBrush") : (Brush)Res("AccentGradient"),
        });
        bar.Children.Add(fill);

        var panel = new StackPanel();
        panel.Children.Add(bar);
        panel.Children.Add(new TextBlock
        {
            Text = caption,
            FontSize = 11.5,
            Foreground = (Brush)Res("MutedBrush"),
            Margin = new Thickness(0, 5, 0, 0),
        });
        return panel;
    }

    /// <summary>
    /// Application.FindResource throws when the key is not found, so a missing key fails at build
    /// time instead of returning null.
    /// </summary>
    private static object Res(string key) => Application.Current.FindResource(key);
}

// ── glyph: geometría en vista (estilo stroke) ───────────────────

public class Glyph : Control
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(Geometry), typeof(Glyph));

    /// <summary>
    /// StrokeThickness defaults to 2.0; Data has no default and reads as null.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(Glyph), new PropertyMetadata(2.0));

    public Geometry? Data
    {
        get => (Geometry?)GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }
}

// ── anillo de progreso (arco con extremos redondos + pista) ─────

public class ProgressRing : FrameworkElement
{
    /// <summary>
    /// All four properties are registered with AffectsRender, so changing any of them redraws the
    /// ring through OnRender. Progress defaults to 0 and Thickness to 6.
    /// </summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ProgressRing),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(ProgressRing),
            new FrameworkPropertyMetadata(6.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(ProgressRing),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ArcBrushProperty =
        DependencyProperty.Register(nameof(ArcBrush), typeof(Brush), typeof(ProgressRing),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
    public Brush? TrackBrush { get => (Brush?)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
    public Brush? ArcBrush { get => (Brush?)GetValue(ArcBrushProperty); set => SetValue(ArcBrushProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        // The ring fits the smaller side. When that side is no larger than the stroke, the radius
        // would be zero or negative, so nothing is drawn.
        var size = Math.Min(ActualWidth, ActualHeight);
        if (size <= Thickness) return;

        var center = new Point(ActualWidth / 2, ActualHeight / 2);
        // Half the stroke is subtracted on each side so the whole stroke stays inside the bounds.
        // Example: size 40 and thickness 6 give a radius of 17, so the outer edge reaches 20.
        var radius = (size - Thickness) / 2;

        dc.DrawEllipse(null, new Pen(TrackBrush, Thickness), center, radius, radius);

        // Progress is clamped to [0,1]. Below 0.0005 only the track is shown.
        var p = Math.Max(0, Math.Min(1, Progress));
        if (p <= 0.0005) return;
        var pen = new Pen(ArcBrush, Thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };

        // Near 1 the arc's start and end points would coincide and ArcTo would draw nothing, so a
        // full ellipse is drawn instead.
        if (p >= 0.9995)
        {
            dc.DrawEllipse(null, pen, center, radius, radius);
            return;
        }

        // The angle is measured clockwise from the top. The y axis points down, so the cosine term
        // is subtracted. Example: p=0.25 gives a=π/2, so the arc ends at (cx+r, cy), the 3 o'clock
        // position.
        var a = p * 2 * Math.PI;
        var start = new Point(center.X, center.Y - radius);
        var end = new Point(center.X + radius * Math.Sin(a), center.Y - radius * Math.Cos(a));

        var geo = new StreamGeometry();
        using (var c = geo.Open())
        {
            // The figure is neither filled nor closed, so only the stroked arc appears.
            c.BeginFigure(start, false, false);
            // isLargeArc is true above 0.5; without it, a 75% arc would be drawn the short way as
            // 25%.
            c.ArcTo(end, new Size(radius, radius), 0, p > 0.5, SweepDirection.Clockwise, true, true);
        }
        // The geometry is frozen before drawing, which makes it immutable.
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }
}
