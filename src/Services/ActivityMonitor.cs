using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace BeldeRa.Services;

/// <summary>
/// Qué tan ocupado está el equipo: cuánto lleva sin escribir/mover el mouse y cuánto está
/// bajando de internet. Cada apagado por inactividad o por fin de descarga se apoya en esto.
/// </summary>
public sealed class ActivityMonitor
{
    /// <summary>Velocidad bajo la cual se da por terminada una descarga.</summary>
    public const double QuietKBps = 50;

    private static readonly TimeSpan SampleEvery = TimeSpan.FromSeconds(2);

    private long _lastBytes = -1;
    private string _lastNics = "";
    private DateTime _lastSampleUtc;
    private DateTime? _quietSinceUtc;

    /// <summary>Velocidad media de descarga medida en la última muestra, en KB/s.</summary>
    public double DownloadKBps { get; private set; }

    /// <summary>
    /// Olvida la base de medición. Hay que llamarla cuando el vigilante arranca una espera:
    /// si no, los bytes acumulados mientras no se vigilaba se verían como una descarga.
    /// </summary>
    public void ResetNetwork()
    {
        _lastBytes = -1;
        _quietSinceUtc = null;
        DownloadKBps = 0;
    }

    /// <summary>
    /// Cuánto hace que la descarga está por debajo de <see cref="QuietKBps"/>.
    /// Cero si ahora mismo hay bajada activa o aún no hay dos muestras que comparar.
    /// </summary>
    public TimeSpan NetworkQuietFor()
    {
        DateTime now = DateTime.UtcNow;

        // Samples at most every 2 seconds; calls in between reuse the last measurement. The first
        // call (-1) only sets the baseline.
        if (_lastBytes < 0 || now - _lastSampleUtc >= SampleEvery)
        {
            long bytes = ReceivedBytes(out string nics);

            // If the counter drops (an interface went down or reset), the sample is skipped
            // instead of producing a negative speed. So is a sample where the set of interfaces
            // changed: one that comes up brings its whole lifetime counter, not a download.
            if (_lastBytes >= 0 && bytes >= _lastBytes && nics == _lastNics)
            {
                // Example: 2,048,000 bytes in 2 s gives 2,048,000 / 1024 / 2 = 1000 KB/s.
                DownloadKBps = (bytes - _lastBytes) / 1024.0 / (now - _lastSampleUtc).TotalSeconds;
            }

            _lastBytes = bytes;
            _lastNics = nics;
            _lastSampleUtc = now;

            // Quiet time starts on the first slow sample and is not restarted by later ones; any
            // fast sample clears it.
            if (DownloadKBps >= QuietKBps) _quietSinceUtc = null;
            else _quietSinceUtc ??= now;
        }

        return _quietSinceUtc is DateTime since ? now - since : TimeSpan.Zero;
    }

    /// <summary>Bytes recibidos acumulados por las interfaces de red activas, y cuáles se sumaron.</summary>
    private static long ReceivedBytes(out string nics)
    {
        long total = 0;
        nics = "";

        try
        {
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Loopback and tunnels are skipped so local traffic or traffic counted twice is
                // not read as a download.
                if (nic.OperationalStatus != OperationalStatus.Up
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                    || nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;

                // One interface that fails to report does not stop the rest from being summed.
                try { total += nic.GetIPStatistics().BytesReceived; nics += nic.Id + ";"; }
                catch (Exception) { }
            }
        }
        catch (Exception) { }

        return total;
    }

    /// <summary>Tiempo que lleva el usuario sin escribir ni mover el mouse, según el escritorio.</summary>
    public static TimeSpan IdleTime()
    {
        // cbSize has to carry the struct size or the call fails.
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };

        // El ángulo muerto de los 49 días se esquiva con aritmética sin signo:
        // la resta siempre da el tiempo que ha pasado, aunque el contador de Windows ya haya dado la vuelta.
        return GetLastInputInfo(ref info)
            ? TimeSpan.FromMilliseconds(unchecked((uint)(Environment.TickCount - (int)info.dwTime)))
            : TimeSpan.Zero;
    }

    /// <summary>Velocidad ya redondeada para mostrarle al usuario.</summary>
    public static string FormatSpeed(double kbps)
        => kbps >= 1024 ? (kbps / 1024).ToString("0.0") + " MB/s" : Math.Round(kbps).ToString("0") + " KB/s";

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

    [StructLayout(LayoutKind.Sequential)]
    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }
}
