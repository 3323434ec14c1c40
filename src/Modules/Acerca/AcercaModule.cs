/*
 * Registers the about page for the sidebar: its name, an icon from ModuleRegistry, and a fresh
 * AcercaView on each CrearVista call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BeldeRa.Controls;
using BeldeRa.Services;

namespace BeldeRa.Modules.Acerca;

public sealed class AcercaModule : IRModule
{
    public string Nombre => "Acerca de";
    public Geometry Icono => ModuleRegistry.Icon("IcoInfo");
    public FrameworkElement CrearVista() => new AcercaView();
}
