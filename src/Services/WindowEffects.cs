using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace BeldeRa.Services
{
    // El redondeo y la sombra nativa de Windows 11 recortan el marco de la ventana,
    // y la versión simple del redondeo deja esquinas con diente.
    // Le pedimos a DWM esquinas redondeadas anti-aliased.
    public static class WindowEffects
    {
        /// <summary>
        /// Attribute 33 with value 2 asks DWM for rounded corners; systems without the attribute
        /// return an error code, which is ignored.
        /// </summary>
        private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
        private const int DWMWCP_ROUND = 2;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        // Debe llamarse antes de que la ventana nativa aparezca.
        public static void RoundCorners(Window w)
        {
            try
            {
                // Handle is zero until the native window exists, and the call then does nothing.
                var hwnd = new WindowInteropHelper(w).Handle;
                int pref = DWMWCP_ROUND;
                DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref pref, sizeof(int));
            }
            catch { /* no es crítico si el sistema no lo soporta */ }
        }
    }
}
