using System.Windows;
using System.Windows.Media;

namespace BeldeRa.Modules;

/// <summary>
/// Sidebar page: display name, icon and view factory.
/// </summary>
public interface IRModule
{
    string Nombre { get; }
    /// <summary>Geometría de la barra lateral.</summary>
    Geometry Icono { get; }
    /// <summary>
    /// Builds the page's content element.
    /// </summary>
    FrameworkElement CrearVista();
}
