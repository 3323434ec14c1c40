/*
 * Gives the Limpieza module its name, the IcoSparkle resource icon, and a new LimpiezaView for
 * every CrearVista call.
 */
using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Modules.Limpieza
{
    public sealed class LimpiezaModule : IRModule
    {
        public string Nombre => "Limpieza";
        public Geometry Icono => ModuleRegistry.Icon("IcoSparkle");
        public FrameworkElement CrearVista() => new LimpiezaView();
    }
}
