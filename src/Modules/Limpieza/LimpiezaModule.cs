/*
 * Module entry pairing the name Limpieza and the IcoSparkle icon with a new LimpiezaView on each
 * CrearVista call.
 */
using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Modules.Limpieza;

public sealed class LimpiezaModule : IRModule
{
    public string Nombre => "Limpieza";

    public Geometry Icono => ModuleRegistry.Icon("IcoSparkle");

    public FrameworkElement CrearVista() => new LimpiezaView();
}
