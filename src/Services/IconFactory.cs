using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace BeldeRa.Services;

/// <summary>
/// Icono de la bandeja dibujado en el momento, sin depender de ningún archivo en disco.
/// </summary>
/// <remarks>
/// Un cuadrado de esquinas redondeadas con degradado y, encima, el símbolo de encendido en blanco.
/// Lleva un pequeño margen por cada lado para que no quede pegado al borde.
/// </remarks>
public static class IconFactory
{
    /// <param name="size">Tamaño en píxeles del icono; el sistema pide el que corresponde.</param>
    public static Icon Create(int size)
    {
        using var bitmap = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);

            // margen del 4% por lado, como mínimo un píxel
            float pad = Math.Max(1f, size * 0.04f);
            float body = size - 2f * pad;
            float radius = body * 0.28f;

            using (var path = new GraphicsPath())
            using (var fill = new LinearGradientBrush(
                       new RectangleF(pad, pad, body, body),
                       Color.FromArgb(140, 124, 255),
                       Color.FromArgb(79, 91, 230),
                       45f))
            using (var pen = new Pen(Color.White, Math.Max(1.6f, size * 0.085f)))
            {
                // esquinas redondeadas
                path.AddArc(pad, pad, 2 * radius, 2 * radius, 180, 90);
                path.AddArc(pad + body - 2 * radius, pad, 2 * radius, 2 * radius, 270, 90);
                path.AddArc(pad + body - 2 * radius, pad + body - 2 * radius, 2 * radius, 2 * radius, 0, 90);
                path.AddArc(pad, pad + body - 2 * radius, 2 * radius, 2 * radius, 90, 90);
                path.CloseFigure();
                g.FillPath(fill, path);

                pen.StartCap = pen.EndCap = LineCap.Round;
                float cx = size / 2f;
                float r = size * 0.235f;

                // símbolo de encendido: arco abierto por arriba y una línea vertical en la apertura.
                float cy = cx + size * 0.03f; // el símbolo baja un poco respecto al centro

                // Starts at -50° and sweeps 280°, which leaves 80° open centered at the top
                // (-90°), where the vertical line goes.
                g.DrawArc(pen, cx - r, cy - r, 2 * r, 2 * r, -50, 280);
                g.DrawLine(pen, cx, cy - r - size * 0.06f, cx, cy - size * 0.02f);
            }
        }

        // GetHicon creates a native handle that the Bitmap does not own.
        IntPtr handle = bitmap.GetHicon();
        try
        {
            // Clone makes an Icon that owns its own copy; that is why the original handle can be
            // destroyed afterwards.
            return (Icon)Icon.FromHandle(handle).Clone();
        }
        finally
        {
            // Without DestroyIcon, every call would leak a GDI handle.
            DestroyIcon(handle);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
