/*
 * Draws a circular progress indicator in OnRender, with no template. A full track circle is drawn
 * first, then an arc in ArcBrush that starts at the top and runs clockwise in proportion to
 * Progress. Every property is registered with AffectsRender, so setting any one of them redraws
 * the control.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Controls
{
    /// <summary>Anillo de progreso dibujado por código (0..1).</summary>
    public class ProgressRing : FrameworkElement
    {
        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register(nameof(Progress), typeof(double), typeof(ProgressRing),
                new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ThicknessProperty =
            DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(ProgressRing),
                new FrameworkPropertyMetadata(6d, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TrackBrushProperty =
            DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(ProgressRing),
                new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ArcBrushProperty =
            DependencyProperty.Register(nameof(ArcBrush), typeof(Brush), typeof(ProgressRing),
                new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

        public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }
        public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }
        public Brush TrackBrush { get => (Brush)GetValue(TrackBrushProperty); set => SetValue(TrackBrushProperty, value); }
        public Brush ArcBrush { get => (Brush)GetValue(ArcBrushProperty); set => SetValue(ArcBrushProperty, value); }

        protected override void OnRender(DrawingContext dc)
        {
            var side = Math.Min(ActualWidth, ActualHeight);
            // If the smaller side is no larger than the stroke, the radius would be zero or less,
            // so nothing is drawn.
            if (side <= Thickness) return;

            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            // The radius is pulled in by half the stroke so the whole stroke fits inside the
            // square. For example, side 40 and thickness 6 give radius 17, and the outer edge
            // lands at 20.
            var radius = (side - Thickness) / 2;

            // Pista
            dc.DrawEllipse(null, new Pen(TrackBrush, Thickness), center, radius, radius);

            // Progress is clamped to 0..1, and a value of 0.0005 or less draws only the track.
            var p = Math.Max(0, Math.Min(1, Progress));
            if (p <= 0.0005) return;

            var pen = new Pen(ArcBrush, Thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
            };

            // Near 1, a whole ellipse is drawn instead of an arc whose end point would almost meet
            // its start.
            if (p >= 0.9995)
            {
                dc.DrawEllipse(null, pen, center, radius, radius);
                return;
            }

            // The angle is measured clockwise from twelve o'clock. For example, p = 0.25 gives
            // π/2, which puts the end point at (center.X + radius, center.Y), the three o'clock
            // position.
            var angle = p * 2 * Math.PI;
            var start = new Point(center.X, center.Y - radius);
            var end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));

            var geo = new StreamGeometry();
            using (var ctx = geo.Open())
            {
                ctx.BeginFigure(start, isFilled: false, isClosed: false);
                // Two arcs join the same points. isLargeArc picks the longer one once p passes
                // 0.5, so for example p = 0.75 sweeps 270 degrees and not 90.
                ctx.ArcTo(end, new Size(radius, radius), 0, isLargeArc: p > 0.5,
                          sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: true);
            }
            // Freezing makes the geometry read-only before it is handed to the drawing context.
            geo.Freeze();
            dc.DrawGeometry(null, pen, geo);
        }
    }
}
