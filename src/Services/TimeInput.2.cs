using System;
using System.Globalization;

namespace BeldeRa.Services
{
    /// <summary>Entender lo que escribe el usuario en minutos y en horas.</summary>
    public static class TimeInput
    {
        public const int MinMinutes = 1;
        /// <summary>
        /// 5999 is the largest value that fits in two-digit hours and minutes (99:59).
        /// </summary>
        public const int MaxMinutes = 99 * 60 + 59;

        /// <summary>Acepta 1–5999 minutos. Devuelve false si no es un número válido o está fuera de rango.</summary>
        public static bool TryParseMinutes(string text, out int minutes, out string error)
        {
            error = "";
            text = (text ?? "").Trim();
            // NumberStyles.None rejects signs, spaces inside the number, and thousands separators.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
            {
                error = "Escribe un número entero de minutos.";
                return false;
            }
            if (minutes < MinMinutes || minutes > MaxMinutes)
            {
                error = "Usa entre " + MinMinutes + " y " + MaxMinutes + " minutos.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Acepta horas 0:00–23:59. Admite H:mm, HH:mm, H.mm (9.30), 9h30, 830 y 21.
        /// Devuelve false si no se puede interpretar con certeza.
        /// </summary>
        public static bool TryParseClock(string text, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            // '.' and 'h' are both turned into ':' first, so "9.30" and "9h30" follow the colon
            // path. Only a lowercase 'h' is recognised.
            text = (text ?? "").Trim().Replace('.', ':').Replace('h', ':');
            int h, m = 0;

            if (text.Contains(":"))
            {
                var parts = text.Split(':');
                // More than one separator, such as "9:30:00", is rejected.
                if (parts.Length != 2) return false;
                if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
                // An empty minute part is allowed, so "9:" and "9h" mean 9:00.
                if (parts[1].Length > 0 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out m)) return false;
            }
            else if (text.Length == 3 || text.Length == 4)
            {
                // 830 / 0830 → 8:30, 2130 → 21:30
                if (!int.TryParse(text.Substring(0, text.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
                // The last two digits are always the minutes. For example, "830" is 8:30 and "960"
                // fails the range check.
                if (!int.TryParse(text.Substring(text.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out m)) return false;
            }
            else
            {
                // Solo la hora: "21" → 21:00. Así ningún número se interpreta a medias.
                if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
            }

            // All input forms end up here, so out-of-range values such as "24" or "1275" are
            // rejected.
            if (h < 0 || h > 23 || m < 0 || m > 59) return false;
            time = new TimeSpan(h, m, 0);
            return true;
        }

        /// <summary>
        /// Only the hours and minutes of the day are shown, so days and seconds are dropped.
        /// </summary>
        public static string FormatClock(TimeSpan t) => t.Hours.ToString("00") + ":" + t.Minutes.ToString("00");

        /// <summary>Segundos hasta la próxima vez que sea esa hora (si ya pasó, para mañana).</summary>
        public static int SecondsUntil(TimeSpan clock, DateTime nowLocal)
        {
            var target = nowLocal.Date + clock;
            // A target equal to the current time counts as passed and moves to the next day, so
            // the result is always greater than zero.
            if (target <= nowLocal) target = target.AddDays(1);
            // The result is rounded up. For example, 59.2 s left gives 60.
            return (int)Math.Ceiling((target - nowLocal).TotalSeconds);
        }

        /// <summary>Texto corto para mostrar la duración: "5 min", "2 h 5 min", "2 h".</summary>
        public static string Humanize(TimeSpan t)
        {
            // The value is rounded up, so 61 seconds shows as "2 min", never less than the real
            // remaining time.
            int totalMin = (int)Math.Ceiling(t.TotalMinutes);
            if (totalMin < 1) return "menos de 1 min";
            int h = totalMin / 60, min = totalMin % 60;
            if (h == 0) return min + " min";
            return min == 0 ? h + " h" : h + " h " + min + " min";
        }

        /// <summary>Cuenta atrás en HH:mm:ss.</summary>
        public static string FormatCountdown(TimeSpan t)
        {
            // Rounding up means 0.3 s left still shows 00:00:01. Hours are not capped at 24.
            int total = (int)Math.Ceiling(t.TotalSeconds);
            int h = total / 3600, m = (total % 3600) / 60, s = total % 60;
            return h.ToString("00") + ":" + m.ToString("00") + ":" + s.ToString("00");
        }
    }
}
