using System.Windows;

namespace BeldeRa.Services
{
    /// <summary>Utilidades de shell del panel de acciones rápidas.</summary>
    public static class ShellService
    {
        /// <summary>Abre un archivo o URL con su aplicación asociada.</summary>
        public static OpResult Open(string target)
        {
            try
            {
                // UseShellExecute is required in .NET 8 for a document or URL to open with its
                // associated program.
                var psi = new System.Diagnostics.ProcessStartInfo(target) { UseShellExecute = true };
                // The Process handle is disposed at once; the launched program keeps running.
                using (System.Diagnostics.Process.Start(psi)) { }
                return OpResult.Success(string.Empty);
            }
            catch (System.Exception ex)
            {
                return OpResult.Fail("No se pudo abrir " + target + ": " + ex.Message);
            }
        }

        /// <summary>Texto del runtime activo.</summary>
        public static string RuntimeName => ".NET 8";
    }
}
