using System;
using System.Collections.Generic;
using System.Linq;

namespace BeldeRa.Services
{
    /// <summary>Apagado automático mediante el Programador de tareas de Windows (schtasks).</summary>
    public sealed class TaskSchedulerService
    {
        /// <summary>
        /// The fixed name lets Create overwrite, and Delete and Exists find, the same single task.
        /// </summary>
        public const string TaskName = "BeldeRa_Apagado";

        /// <summary>Abreviaturas de los días que entiende schtasks.</summary>
        public static readonly string[] AllDays = { "MON", "TUE", "WED", "THU", "FRI", "SAT", "SUN" };
        /// <summary>
        /// DayNames and DayShort run in parallel with AllDays. The three arrays must keep the same
        /// order and length.
        /// </summary>
        private static readonly string[] DayNames = { "lunes", "martes", "miércoles", "jueves", "viernes", "sábado", "domingo" };
        private static readonly string[] DayShort = { "L", "M", "X", "J", "V", "S", "D" };

        private static ProcessResult Run(string args)
            => ProcessRunner.Run(ProcessRunner.SystemTool("schtasks.exe"), args, 15000);

        /// <summary>
        /// Any failure of the query, not only a missing task, is reported as "does not exist".
        /// </summary>
        public bool Exists() => Run("/query /tn \"" + TaskName + "\"").Ok;

        /// <summary>Crea la tarea que apaga el equipo a la hora indicada.</summary>
        /// <param name="time">Hora de apagado en HH:mm (24 h).</param>
        /// <param name="days">Abreviaturas de los días. Vacío o siete = todos los días.</param>
        public OpResult Create(string time, IList<string> days)
        {
            TimeSpan clock;
            if (!TimeInput.TryParseClock(time, out clock))
                return OpResult.Fail("No se pudo crear la tarea de apagado. Hora no válida.");
            // The time is rewritten as HH:mm, so input such as "9.30" reaches schtasks as "09:30".
            time = TimeInput.FormatClock(clock);

            var set = Normalize(days);
            string schedule;
            // No days selected and all seven both produce a daily task.
            if (set.Count == 0 || set.Count == 7) schedule = "/sc daily";
            else schedule = "/sc weekly /d " + string.Join(",", set);

            // shutdown /s /t 60 avisa al usuario y apaga al minuto; /f reemplaza la tarea si ya existe.
            var args = "/create /tn \"" + TaskName + "\" /tr \"shutdown /s /t 60 /c \\\"BeldeRa: apagado automático\\\"\" "
                       + schedule + " /st " + time + " /f";

            // The /st time is in the machine's local time.
            var r = Run(args);
            if (r.Ok) return OpResult.Success("Apagado automático activado: " + Describe(set) + " a las " + time + ".");
            return OpResult.Fail("No se pudo crear la tarea de apagado. " + (r.Started ? r.Detail : r.Error));
        }

        public OpResult Delete()
        {
            var r = Run("/delete /tn \"" + TaskName + "\" /f");
            if (r.Ok) return OpResult.Success("Apagado automático desactivado.");
            // No existía: da igual, el objetivo estaba cumplido.
            if (!Exists()) return OpResult.Success("No había apagado automático.");
            return OpResult.Fail("No se pudo quitar la tarea de apagado. " + (r.Started ? r.Detail : r.Error));
        }

        /// <summary>Deja los días en orden canónico: Lunes..Domingo.</summary>
        public static List<string> Normalize(IEnumerable<string> days)
            => AllDays.Where(d => days != null && days.Contains(d, StringComparer.OrdinalIgnoreCase)).ToList();

        /// <summary>
        /// Blank items are dropped. For example, "fri, mon,,MON" becomes MON, FRI.
        /// </summary>
        public static List<string> Parse(string csv)
            => Normalize((csv ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(d => d.Trim()));

        public static string Describe(IList<string> days)
        {
            var set = Normalize(days);
            if (set.Count == 0 || set.Count == 7) return "todos los días";
            // These comparisons depend on Normalize returning days in canonical order.
            if (set.SequenceEqual(AllDays.Take(5))) return "de lunes a viernes";
            if (set.SequenceEqual(AllDays.Skip(5))) return "fines de semana";
            if (set.Count == 1) return "cada " + DayNames[Array.IndexOf(AllDays, set[0])];
            return string.Join(", ", set.Select(d => DayShort[Array.IndexOf(AllDays, d)]));
        }
    }
}
