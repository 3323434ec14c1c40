using System;
using System.Collections.Generic;

namespace BeldeRa.Services;

/// <summary>
/// Una unidad lógica del equipo, con su espacio total y libre.
/// </summary>
public sealed class DriveData
{
    public string Name { get; set; }
    public string Label { get; set; }
    public long Total { get; set; }
    public long Free { get; set; }

    /// <summary>Fracción usada 0-1; con espacio desconocido queda en 0.</summary>
    public double UsedFraction => Total > 0 ? 1 - (double)Free / Total : 0;
}

/// <summary>Una tarjeta de red, con su IP y su MAC.</summary>
public sealed class NetData
{
    public string Name { get; set; }
    public string Ipv4 { get; set; }
    public string Mac { get; set; }
    public bool Wireless { get; set; }
}

/// <summary>
/// Ficha del equipo. <see cref="SlowLoaded"/> indica que ya llegaron los datos
/// que tardan más en obtenerse.
/// </summary>
public sealed class SystemInfo
{
    // --- Sesión y sistema operativo ---
    public string PcName { get; set; }
    public string User { get; set; }
    public string Windows { get; set; }          // "Windows 11 Pro 23H2"
    public string WindowsDetail { get; set; }    // revisión del OS
    public DateTime? InstallDate { get; set; }
    public TimeSpan Uptime { get; set; }

    // --- Hardware ---
    public string Maker { get; set; }            // p. ej. LENOVO
    public string Model { get; set; }            // p. ej. 82R9
    public string Cpu { get; set; }
    public int Threads { get; set; }
    /// <summary>
    /// Entries are expected to be unique; the list itself does not enforce it.
    /// </summary>
    public List<string> Gpus { get; } = new();         // tarjetas de video, sin repetir
    public long RamTotal { get; set; }
    public long RamFree { get; set; }
    public string RamDetail { get; set; }        // p. ej. "16 GB · 2 módulos"
    public List<string> PhysicalDisks { get; } = new();
    public string Serial { get; set; }
    public string Battery { get; set; }          // "Batería al 87%" o "" si no hay

    /// <summary>Unidades lógicas con su barra de uso.</summary>
    public List<DriveData> Drives { get; } = new();

    /// <summary>
    /// Filled with the slow data, so it may be empty until SlowLoaded is true.
    /// </summary>
    public List<NetData> Networks { get; } = new();

    /// <summary>Cambia al llegar los datos lentos (modelo, marca, tarjetas de red).</summary>
    public bool SlowLoaded { get; set; }
}
