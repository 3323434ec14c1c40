/*
 * Implements IRModule with a fixed name, an icon looked up by key in ModuleRegistry, and a new
 * ApagadoView on every CrearVista call.
 */
using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Modules.Apagado;

/// <summary>Módulo de apagado del equipo.</summary>
public sealed class ApagadoModule : IRModule
{
    public string Nombre => "Apagado";
    public Geometry Icono => ModuleRegistry.Icon("IcoPower");
    public FrameworkElement CrearVista() => new ApagadoView();
}
