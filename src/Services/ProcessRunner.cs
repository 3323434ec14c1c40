using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace BeldeRa.Services;

/// <summary>Resultado de un proceso externo.</summary>
public sealed class ProcessResult
{
    public int ExitCode { get; set; }

    /// <summary>Falso cuando el proceso ni arrancó (binario inexistente, permisos), que es distinto de terminar con error.</summary>
    public bool Started { get; set; }

    /// <summary>
    /// A process that never started also has ExitCode 0 by default; that is why Started is checked
    /// too.
    /// </summary>
    public bool Ok => Started && ExitCode == 0;

    /// <summary>
    /// Lo que se le muestra al usuario cuando algo falla: la salida de error si la hay; si no, la estándar; si ninguna, el código.
    /// </summary>
    public string Detail
    {
        get
        {
            // When it did not start, there is no output: the launch exception is in Error.
            if (!Started) return Error;
            string err = StdErr.Trim();
            if (err.Length > 0) return err;
            string output = StdOut.Trim();
            return output.Length > 0 ? output : "Código de salida " + ExitCode + ".";
        }
    }

    public string Error { get; set; } = "";
    public string StdOut { get; set; } = "";
    public string StdErr { get; set; } = "";
}

/// <summary>Lanzador de ejecutables incluidos con Windows; centraliza el encoding de salida.</summary>
public static class ProcessRunner
{
    public static string SystemTool(string exe) => Path.Combine(Environment.SystemDirectory, exe);

    public static ProcessResult Run(string fileName, string arguments, int timeoutMs = 15000)
    {
        var result = new ProcessResult();

        try
        {
            // Las consolas de Windows responden en la página OEM, no en UTF-8: leerlas con
            // UTF-8 mezcla mal los acentos.
            Encoding consoleEncoding = Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage);

            var psi = new ProcessStartInfo(fileName, arguments)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = consoleEncoding,
                StandardErrorEncoding = consoleEncoding,
            };

            using var process = new Process { StartInfo = psi };

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            // Null Data marks the end of the stream and is not added as a line.
            process.OutputDataReceived += (s, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

            process.Start();
            // Set right after Start: from here on a failure is a process error, not a launch
            // failure.
            result.Started = true;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            if (!process.WaitForExit(timeoutMs))
            {
                // Kill may fail if the process ended in the meantime; the result is still reported
                // as a timeout.
                try { process.Kill(); } catch { }
                result.ExitCode = -1;
                result.StdErr = "El proceso no respondió a tiempo.";
                return result;
            }

            // Segunda espera sin tiempo límite: garantiza que los bytes restantes de stdout/stderr ya se volcaron desde sus hilos de lectura asíncronos antes de leer stdout.ToString().
            process.WaitForExit();

            result.ExitCode = process.ExitCode;
            result.StdOut = stdout.ToString();
            result.StdErr = stderr.ToString();
        }
        catch (Exception ex)
        {
            // Also covers an exception after Start, for example while waiting; it is then reported
            // as not started.
            result.Started = false;
            result.ExitCode = -1;
            result.Error = "No se pudo ejecutar " + Path.GetFileName(fileName) + ": " + ex.Message;
        }

        return result;
    }
}
