using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace BeldeRa.Services;

/// <summary>
/// Mantenimiento: liberar temporales, vaciar la papelera, limpiar la DNS,
/// reiniciar el Explorador, abrir el Liberador de espacio y reparar Windows.
/// </summary>
public static class CleanupService
{
    /// <summary>
    /// Un temporal abierto por una instalación en curso no se ha quedado suelto:
    /// borrarlo solo se lleva a medio instalar. Dejamos margen antes de tocar.
    /// </summary>
    private static readonly TimeSpan TempMinAge = TimeSpan.FromHours(24);

    // ---------------------------------------------------------------- temporales

    /// <summary>
    /// Carpetas de temporales: la del usuario que lanza BeldeRa y la general de Windows,
    /// sin repetir una ruta, que a veces una apunta dentro de la otra.
    /// </summary>
    public static IEnumerable<string> TempFolders()
    {
        var candidates = new List<string>
        {
            Path.GetTempPath(),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
        };

        // The trailing backslash is trimmed so "C:\Windows\Temp\" and "C:\Windows\Temp" count as
        // the same folder.
        return candidates
            .Select(p => p.TrimEnd('\\'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Directory.Exists);
    }

    /// <summary>Cuánto ocuparía limpiar los temporales ahora mismo, sin tocar nada.</summary>
    public static long TempSize()
    {
        long total = 0;

        foreach (string folder in TempFolders())
        {
            foreach (FileInfo file in SafeFiles(folder))
            {
                // Uses the same age rule as CleanTemp, so the estimate matches what would actually
                // be deleted.
                if (IsOldEnough(file)) total += SafeLength(file);
            }
        }

        return total;
    }

    public static OpResult CleanTemp()
    {
        long freed = 0;
        int removed = 0;
        int locked = 0;

        foreach (string folder in TempFolders())
        {
            foreach (FileInfo file in SafeFiles(folder))
            {
                if (!IsOldEnough(file)) continue;

                // Size is read before deleting; afterwards the file no longer exists.
                long size = SafeLength(file);
                try
                {
                    // A read-only file would fail Delete; the attribute is cleared first.
                    if ((file.Attributes & FileAttributes.ReadOnly) != 0)
                    {
                        file.Attributes = FileAttributes.Normal;
                    }
                    file.Delete();
                    // Counted only once Delete succeeds; files in use go to locked and are not
                    // counted as freed.
                    freed += size;
                    removed++;
                }
                catch (Exception)
                {
                    locked++;
                }
            }

            // Runs after the files, so folders emptied just now can also go.
            DeleteEmptyFolders(folder);
        }

        string msg = "Se liberaron " + SystemInfoService.FormatBytes(freed, false) + " (" + removed + " archivos).";
        if (locked > 0) msg += " " + locked + " estaban en uso y se dejaron.";

        return OpResult.Success(msg);
    }

    private static bool IsOldEnough(FileInfo f)
    {
        // An unreadable date counts as recent, so the file is left alone.
        try { return DateTime.Now - f.LastWriteTime >= TempMinAge; }
        catch (Exception) { return false; }
    }

    private static long SafeLength(FileInfo f)
    {
        try { return f.Length; }
        catch (Exception) { return 0; }
    }

    /// <summary>Archivos bajo una carpeta, sin parar si una subcarpeta no deja entrar.</summary>
    private static IEnumerable<FileInfo> SafeFiles(string root)
    {
        // Explicit stack instead of recursion: deep trees do not overflow the call stack, and a
        // folder that cannot be entered is skipped without stopping the walk.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(root));

        while (pending.Count > 0)
        {
            DirectoryInfo dir = pending.Pop();

            FileInfo[] files;
            DirectoryInfo[] subdirs;
            try
            {
                files = dir.GetFiles();
                subdirs = dir.GetDirectories();
            }
            catch (Exception)
            {
                // A folder with no access is dropped along with everything below it; the rest
                // continues.
                continue;
            }

            foreach (FileInfo f in files) yield return f;

            foreach (DirectoryInfo sub in subdirs)
            {
                // sin seguir puntos de reanálisis: un temporal de verdad no los lleva.
                if ((sub.Attributes & FileAttributes.ReparsePoint) == 0) pending.Push(sub);
            }
        }
    }

    private static void DeleteEmptyFolders(string root)
    {
        string[] subdirs;
        try { subdirs = Directory.GetDirectories(root); }
        catch (Exception) { return; }

        foreach (string sub in subdirs)
        {
            try
            {
                // Reparse points are not entered, so the walk never leaves the temp folder through
                // a link.
                if ((new DirectoryInfo(sub).Attributes & FileAttributes.ReparsePoint) != 0) continue;

                // Children first: an inner folder deleted here can leave its parent empty in the
                // same pass.
                DeleteEmptyFolders(sub);

                // Solo se borra si está vacía y lleva tiempo sin tocarse.
                if (!Directory.EnumerateFileSystemEntries(sub).Any()
                    && DateTime.Now - Directory.GetLastWriteTime(sub) >= TempMinAge)
                {
                    // Directory.Delete without recursion fails if something appeared in between,
                    // and the catch swallows it.
                    Directory.Delete(sub);
                }
            }
            catch (Exception) { }
        }
    }

    // ---------------------------------------------------------------- papelera

    public static long RecycleBinSize(out long items)
    {
        items = 0;
        try
        {
            // The structure layout depends on process bitness; IntPtr.Size 8 means 64-bit.
            if (IntPtr.Size == 8)
            {
                var info = new SHQUERYRBINFO64 { cbSize = Marshal.SizeOf<SHQUERYRBINFO64>() };
                // A nonzero HRESULT is treated as an empty bin: size 0 and items 0.
                if (SHQueryRecycleBin(null, ref info) != 0) return 0;
                items = info.i64NumItems;
                return info.i64Size;
            }
            else
            {
                var info = new SHQUERYRBINFO32 { cbSize = Marshal.SizeOf<SHQUERYRBINFO32>() };
                if (SHQueryRecycleBin(null, ref info) != 0) return 0;
                items = info.i64NumItems;
                return info.i64Size;
            }
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static OpResult EmptyRecycleBin()
    {
        // The size is read before emptying so the message can say how much was freed.
        long size = RecycleBinSize(out long items);
        // Returns early so the API is not called on an empty bin.
        if (items == 0) return OpResult.Success("La papelera ya estaba vacía.");

        try
        {
            // Sin confirmación ni sonido ni cuadro de progreso: lo hacemos nosotros, y lo contamos.
            int hr = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
            if (hr != 0) return OpResult.Fail("No se pudo vaciar la papelera (código " + hr + ").");

            return OpResult.Success("Papelera vaciada: " + SystemInfoService.FormatBytes(size, false) + " liberados.");
        }
        catch (Exception ex)
        {
            return OpResult.Fail("No se pudo vaciar la papelera: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- red

    public static OpResult FlushDns()
    {
        ProcessResult r = ProcessRunner.Run(ProcessRunner.SystemTool("ipconfig.exe"), "/flushdns", 15000);
        if (!r.Ok) return OpResult.Fail("No se pudo limpiar la caché DNS. " + r.Detail);
        return OpResult.Success("Caché DNS limpiada. Si alguna página no cargaba, prueba de nuevo.");
    }

    // ---------------------------------------------------------------- Explorador

    /// <summary>
    /// La barra de tareas y el escritorio desaparecen un momento mientras vuelven.
    /// </summary>
    public static OpResult RestartExplorer()
    {
        try
        {
            // Explorer runs once per session, so only the one in this session is compared against.
            int session = Process.GetCurrentProcess().SessionId;
            foreach (Process p in Process.GetProcessesByName("explorer"))
            {
                using (p)
                {
                    // solo el de esta sesión: los de los demás usuarios se dejan
                    if (p.SessionId != session) continue;
                    try
                    {
                        p.Kill();
                        // Waits at most 5 s per process; if it has not died yet, the loop
                        // continues anyway.
                        p.WaitForExit(5000);
                    }
                    catch (Exception) { }
                }
            }

            // Si Windows tarda en volver a lanzarlo, se le da un empujón en vez de quedarse el escritorio a oscuras.
            Thread.Sleep(2000);
            // Only launched if none reappeared in this session, so a second Explorer is never
            // opened.
            if (!Process.GetProcessesByName("explorer").Any(p => p.SessionId == session))
            {
                using Process? _ = Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"))
                { UseShellExecute = false });
            }

            return OpResult.Success("Explorador de Windows reiniciado.");
        }
        catch (Exception ex)
        {
            return OpResult.Fail("No se pudo reiniciar el Explorador: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- herramientas de Windows

    /// <summary>Abre el Liberador de espacio de Windows (cleanmgr).</summary>
    public static OpResult OpenDiskCleanup()
    {
        try
        {
            using Process? _ = Process.Start(new ProcessStartInfo(ProcessRunner.SystemTool("cleanmgr.exe")) { UseShellExecute = false });
            return OpResult.Success("Se abrió el Liberador de espacio de Windows.");
        }
        catch (Exception ex)
        {
            return OpResult.Fail("No se pudo abrir el Liberador de espacio: " + ex.Message);
        }
    }

    /// <summary>DISM solo existe desde Windows 8.</summary>
    public static bool HasDism => Environment.OSVersion.Version >= new Version(6, 2);

    /// <summary>
    /// Revisa y repara la imagen de Windows (DISM) y después los archivos del sistema (SFC).
    /// Tarda y consume disco: se lanza en una ventana propia, con permisos de administrador.
    /// </summary>
    /// <remarks>
    /// DISM arregla lo que SFC usa para reparar, y por eso va primero.
    /// Los pasos se encadenan con <c>&amp;</c>: si DISM falla, SFC corre igualmente
    /// y la ventana queda abierta con cada resultado a la vista.
    /// </remarks>
    public static OpResult RepairWindows()
    {
        // /k deja la ventana abierta al terminar.
        string commands = HasDism
            ? "echo Paso 1 de 2: DISM revisa la imagen de Windows (puede tardar 10-20 min)... " +
              "& DISM /Online /Cleanup-Image /RestoreHealth " +
              "& echo. & echo Paso 2 de 2: SFC repara archivos del sistema... " +
              "& sfc /scannow"
            : "echo SFC repara archivos del sistema (puede tardar 10-20 min)... " +
              "& sfc /scannow";

        // In cmd, & runs the next command without checking the previous result.
        string script = "/k title BeldeRa - Reparar Windows & color 0B & " + commands
            + " & echo. & echo Listo. Reinicia el equipo si se repararon archivos. Ya puedes cerrar esta ventana.";

        try
        {
            // UseShellExecute is true because Verb "runas" (elevation) only works through the
            // shell.
            var psi = new ProcessStartInfo(ProcessRunner.SystemTool("cmd.exe"), script)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            using Process? _ = Process.Start(psi);
            return OpResult.Success("Reparación iniciada en una ventana aparte. No la cierres hasta que termine.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // El usuario dijo que no al aviso de administrador.
            return OpResult.Fail("Se necesita permiso de administrador para reparar Windows.");
        }
        catch (Exception ex)
        {
            return OpResult.Fail("No se pudo iniciar la reparación: " + ex.Message);
        }
    }

    // ---------------------------------------------------------------- PInvoke

    private const int SHERB_NOCONFIRMATION = 0x00000001;
    private const int SHERB_NOPROGRESSUI = 0x00000002;
    private const int SHERB_NOSOUND = 0x00000004;

    /// <summary>
    /// Pack 1: without padding, cbSize is followed directly by i64Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SHQUERYRBINFO32
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    // La edición de 64 bits que esperan las APIs nativas trae alineación de 8.
    [StructLayout(LayoutKind.Sequential, Pack = 8)]
    private struct SHQUERYRBINFO64
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Two overloads of the same export, one per layout; the runtime check in RecycleBinSize picks
    /// which one is called.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO64 pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBin(string? pszRootPath, ref SHQUERYRBINFO32 pSHQueryRBInfo);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(IntPtr hwnd, string? pszRootPath, int dwFlags);
}
