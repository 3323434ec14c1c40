/*
 * Describes the Apagado module for the registry: its name, the IcoPower resource icon, and a new
 * ApagadoView on every CrearVista call.
 */
using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Modules.Apagado
{
    public sealed class ApagadoModule : IRModule
    {
        public string Nombre => "Apagado";
        public Geometry Icono => ModuleRegistry.Icon("IcoPower");
        public FrameworkElement CrearVista() => new ApagadoView();
    }
}
