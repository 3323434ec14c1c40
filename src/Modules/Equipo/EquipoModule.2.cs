/*
 * Supplies the Equipo module's name, its IcoCpu resource icon, and a fresh EquipoView each time
 * CrearVista is called.
 */
using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Modules.Equipo
{
    public sealed class EquipoModule : IRModule
    {
        public string Nombre => "Equipo";
        public Geometry Icono => ModuleRegistry.Icon("IcoCpu");
        public FrameworkElement CrearVista() => new EquipoView();
    }
}
