using System;
using System.Diagnostics;
using Microsoft.Win32;

namespace BeldeRa.Services;

/// <summary>
/// Arranque con Windows por HKCU\\...\\Run, con la opción «arrancar minimizada».
/// </summary>
public sealed class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "BeldeRa";

    /// <summary>Argumento de la línea de comando al auto-arrancar.</summary>
    public const string AutostartArg = "--autostart";
    public const string MinimizedArg = "--minimized";

    public static string ExePath
    {
        get
        {
            using var p = Process.GetCurrentProcess();
            // Returns the full path of the running executable; quoted below so paths with spaces
            // survive in the Run value.
            return p.MainModule!.FileName;
        }
    }

    private static string? ReadValue()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            // Any value type other than a string counts as disabled.
            return key?.GetValue(ValueName) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public bool IsEnabled => ReadValue() is not null;

    public bool StartsMinimized =>
        ReadValue() is { } cmd &&
        cmd.IndexOf(MinimizedArg, StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Activa o desactiva el arranque. Con «minimized» el comando lleva
    /// <c>--autostart --minimized</c> y la ventana baja a la bandeja sola.
    /// </summary>
    public OpResult Set(bool enabled, bool minimized)
    {
        try
        {
            // CreateSubKey opens the key and creates it when missing, so enabling works on a
            // profile without a Run key.
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            if (enabled)
                key.SetValue(ValueName, "\"" + ExePath + "\" " + AutostartArg + (minimized ? " " + MinimizedArg : ""));
            else if (key.GetValue(ValueName) is not null)
                key.DeleteValue(ValueName, throwOnMissingValue: false);
            return OpResult.Success(enabled ? "BeldeRa se iniciará con Windows." : "BeldeRa ya no se iniciará con Windows.");
        }
        catch (Exception ex)
        {
            return OpResult.Fail("No se pudo cambiar el inicio con Windows: " + ex.Message);
        }
    }
}
