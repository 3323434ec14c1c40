/*
 * Manages one fixed-name scheduled task that runs a shutdown with a 60-second delay, through
 * schtasks.exe. Create normalizes the days, chooses daily or weekly recurrence, validates the time
 * into HH:mm and overwrites any existing task. Delete treats a task that is already gone as
 * success. The static day helpers keep day codes in week order and build the Spanish schedule
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldeRa.Services
{
    // El apagado automático se guarda como tarea del sistema,
    // así sigue programado aunque se cierre la app.
    public sealed class TaskSchedulerService
    {
        public const string TaskName = "BeldeRa_Apagado";

        private static ProcessResult Run(string args)
        {
            return ProcessRunner.Run(ProcessRunner.SystemTool("schtasks.exe"), args, 15000);
        }

        public bool Exists() { return Run("/query /tn \"" + TaskName + "\"").Ok; }

        public OpResult Create(string time, IList<string> days)
        {
            List<string> normalized = Normalize(days);
            // No days or all seven give daily; otherwise, e.g. ["fri","mon"] becomes "/sc weekly
            // /d MON,FRI".
            string recurrence = (normalized.Count == 0 || normalized.Count == 7)
                ? "/sc daily" : "/sc weekly /d " + string.Join(",", normalized);
            TimeSpan clock;
            if (!TimeInput.TryParseClock(time, out clock))
                return OpResult.Fail("No se pudo crear la tarea de apagado. Hora no válida.");
            time = TimeInput.FormatClock(clock);
            // /f replaces a task with the same name, so calling Create again changes the schedule;
            // the inner quotes are backslash-escaped for the /tr command.
            ProcessResult r = Run("/create /tn \"" + TaskName + "\" /tr \"shutdown /s /t 60 /c \\\"BeldeRa: apagado automático\\\"\" " + recurrence + " /st " + time + " /f");
            return r.Ok
                ? OpResult.Success("Apagado automático activado: " + Describe(normalized) + " a las " + time + ".")
                : OpResult.Fail("No se pudo crear la tarea de apagado. " + (r.Started ? r.Detail : r.Error));
        }

        public OpResult Delete()
        {
            ProcessResult r = Run("/delete /tn \"" + TaskName + "\" /f");
            if (r.Ok) return OpResult.Success("Apagado automático desactivado.");
            // A failed delete counts as success when the task no longer exists.
            if (!Exists()) return OpResult.Success("No había apagado automático.");
            return OpResult.Fail("No se pudo quitar la tarea de apagado. " + (r.Started ? r.Detail : r.Error));
        }

        // Lunes a domingo, en el orden que usa SCHTASKS.
        public static readonly string[] AllDays = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
        /// <summary>
        /// Matched to AllDays by index; DayShort uses X for Wednesday so it differs from Tuesday's
        /// M.
        /// </summary>
        private static readonly string[] DayNames = { "lunes", "martes", "miércoles", "jueves", "viernes", "sábado", "domingo" };
        private static readonly string[] DayShort = { "L", "M", "X", "J", "V", "S", "D" };

        // Días programables en cualquier orden → siempre en orden de la semana.
        public static List<string> Normalize(IEnumerable<string> days)
        {
            // Case-insensitive, duplicates collapse and null gives an empty list:
            // ["sun","Mon","MON"] becomes ["MON","SUN"].
            return AllDays.Where(d => days != null && days.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();
        }

        // "MON,WED,FRI" → lista; cualquier cosa que no sea un día válido se descarta.
        public static List<string> Parse(string csv)
        {
            // Example: "mon, xyz,,FRI" becomes ["MON","FRI"].
            return Normalize((csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()));
        }

        public static string Describe(IList<string> days)
        {
            List<string> d = Normalize(days);
            if (d.Count == 0 || d.Count == 7) return "todos los días";
            // Weekdays give "de lunes a viernes", SAT and SUN give "fines de semana", ["WED"]
            // gives "cada miércoles", and ["MON","WED","FRI"] gives "L, X, V".
            if (d.SequenceEqual(AllDays.Take(5))) return "de lunes a viernes";
            if (d.SequenceEqual(AllDays.Skip(5))) return "fines de semana";
            if (d.Count == 1) return "cada " + DayNames[Array.IndexOf(AllDays, d[0])];
            return string.Join(", ", d.Select(x => DayShort[Array.IndexOf(AllDays, x)]));
        }
    }
}
