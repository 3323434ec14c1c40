/*
 * Parses user-typed minute counts and clock times, and formats durations and countdowns.
 * TryParseMinutes and TryParseClock validate input. FormatClock, Humanize and FormatCountdown
 * produce display strings. SecondsUntil finds the next occurrence of a clock time.
 */
using System;
using System.Globalization;

namespace BeldeRa.Services
{
    public static class TimeInput
    {
        public const int MinMinutes = 1;
        public const int MaxMinutes = 99 * 60 + 59; // 99 h 59 min

        public static bool TryParseMinutes(string text, out int minutes, out string error)
        {
            error = "";
            text = (text ?? "").Trim();
            // The text is trimmed first because NumberStyles.None rejects whitespace, signs and
            // separators, so "90" passes while "-5" and "1,000" fail.
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out minutes))
            { error = "Escribe un número entero de minutos."; return false; }
            // The range is 1 to 5999 minutes.
            if (minutes < MinMinutes || minutes > MaxMinutes)
            { error = "Usa entre " + MinMinutes + " y " + MaxMinutes + " minutos."; return false; }
            return true;
        }

        // Horas tipo reloj: "3", "3:05", "3.05", "305"... se queda en HH:mm.
        public static bool TryParseClock(string text, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            // '.' and 'h' both become ':', so "3h05" and "3.05" parse like "3:05".
            text = (text ?? "").Trim().Replace('.', ':').Replace('h', ':');
            int h, m = 0;
            if (text.Contains(":"))
            {
                string[] parts = text.Split(':');
                // "1:2:3" fails; an empty minute part, as in "3:", means 03:00.
                if (parts.Length != 2) return false;
                if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
                if (parts[1].Length > 0 && !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out m)) return false;
            }
            else if (text.Length == 3 || text.Length == 4) // "hhmm"
            {
                // The last two digits are minutes: "305" gives 03:05 and "1230" gives 12:30, while
                // "2460" fails the range check.
                if (!int.TryParse(text.Substring(0, text.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
                if (!int.TryParse(text.Substring(text.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out m)) return false;
            }
            else if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out h)) return false;
            // Other lengths are read as the hour alone, so "7" becomes 07:00.
            if (h < 0 || h > 23 || m < 0 || m > 59) return false;
            time = new TimeSpan(h, m, 0);
            return true;
        }

        public static string FormatClock(TimeSpan t)
        {
            return t.Hours.ToString("00") + ":" + t.Minutes.ToString("00");
        }

        // Segundos hasta la próxima aparición de esa hora (hoy si aún no ha pasado, mañana si no).
        public static int SecondsUntil(TimeSpan clock, DateTime nowLocal)
        {
            DateTime next = nowLocal.Date + clock;
            // A time equal to now moves to tomorrow: at 22:30, 06:00 gives 27000 seconds and 22:30
            // gives 86400.
            if (next <= nowLocal) next = next.AddDays(1);
            return (int)Math.Ceiling((next - nowLocal).TotalSeconds);
        }

        public static string Humanize(TimeSpan t)
        {
            // Rounds up: 90 seconds gives "2 min", 61 minutes gives "1 h 1 min", 120 minutes gives
            // "2 h", and zero or less gives "menos de 1 min".
            int totalMinutes = (int)Math.Ceiling(t.TotalMinutes);
            if (totalMinutes < 1) return "menos de 1 min";
            int h = totalMinutes / 60, m = totalMinutes % 60;
            if (h == 0) return m + " min";
            return h + " h" + (m != 0 ? " " + m + " min" : "");
        }

        public static string FormatCountdown(TimeSpan t)
        {
            // Rounds up and does not cap the hours: 3661.2 seconds gives "01:01:02", and 100 hours
            // shows as "100".
            int total = (int)Math.Ceiling(t.TotalSeconds);
            int h = total / 3600, m = (total % 3600) / 60, s = total % 60;
            return h.ToString("00") + ":" + m.ToString("00") + ":" + s.ToString("00");
        }
    }
}
