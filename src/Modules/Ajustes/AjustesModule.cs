/*
 * Registers the settings page: its name, an icon and a fresh AjustesView on each CrearVista call.
 */
using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Modules.Ajustes;

public sealed class AjustesModule : IRModule
{
    public string Nombre => "Ajustes";
    public Geometry Icono => ModuleRegistry.Icon("IcoSettings");
    public FrameworkElement CrearVista() => new AjustesView();
}
