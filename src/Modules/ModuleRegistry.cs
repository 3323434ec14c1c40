/*
 * Fixed list of every module instance, created once in the listed order, plus a helper that loads
 * module icons from application resources. The icon helper runs each time a module's Icono
 * property is read.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using BeldeRa.Modules.Acerca;
using BeldeRa.Modules.Ajustes;
using BeldeRa.Modules.Apagado;
using BeldeRa.Modules.Equipo;
using BeldeRa.Modules.Limpieza;

namespace BeldeRa.Modules
{
    public static class ModuleRegistry
    {
        public static IReadOnlyList<IRModule> Todos { get; } = new IRModule[]
        {
            new ApagadoModule(),
            new EquipoModule(),
            new LimpiezaModule(),
            new AjustesModule(),
            new AcercaModule(),
        };

        /// <summary>
        /// FindResource throws if the key is missing, and the cast fails if the resource is not a
        /// Geometry.
        /// </summary>
        internal static Geometry Icon(string key) => (Geometry)Application.Current.FindResource(key);
    }
}
