using System.Windows;

namespace BeldeRa.Modules
{
    /// <summary>Contrato de un módulo para el shell.</summary>
    public interface IRModule
    {
        string Nombre { get; }
        System.Windows.Media.Geometry Icono { get; }
        /// <summary>
        /// Each call returns a new view instance.
        /// </summary>
        FrameworkElement CrearVista();
    }
}
