/*
 * Module entry pairing the name Equipo and the IcoCpu icon with a new EquipoView per call.
 */
using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Modules.Equipo;

public sealed class EquipoModule : IRModule
{
    public string Nombre => "Equipo";

    public Geometry Icono => ModuleRegistry.Icon("IcoCpu");

    public FrameworkElement CrearVista() => new EquipoView();
}
