/*
 * Lists three toast kinds, Info, Success and Error, as a plain enum.
 */
using System.Text.Json;
using System.Windows.Controls;
using BeldeRa.Modules.Ajustes;
using BeldeRa.Modules.Herramientas;
using BeldeRa.Modules.Manguera;
using BeldeRa.Modules.Programador;
using BeldeRa.Modules.Sensores;

namespace BeldeRa.Services;

public enum ToastKind { Info, Success, Error }
