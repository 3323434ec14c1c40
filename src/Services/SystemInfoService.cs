/*
 * Builds a SystemInfo record in two stages: ReadBasic fills what the registry, kernel32,
 * DriveInfo, NetworkInterface and the WinForms power status give at once, and FillSlow later adds
 * serial, GPUs, physical disks and RAM modules from one PowerShell run, then sets SlowLoaded.
 * ToText turns a record into a text block, using FormatBytes and FormatUptime. It expects a record
 * that went through ReadBasic, because it reads Maker.Length and Model.Length. The Reg and Clean
 * helpers return null instead of throwing, so a missing value leaves a fallback text rather than
 * an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BeldeRa.Services
{
    /// <summary>Lee datos del equipo directamente del registro y de la API del sistema (rápido).</summary>
    public static class SystemInfoService
    {
        //------------------------------------------------------------ API sistema
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            /// <summary>
            /// Field order and types follow the native MEMORYSTATUSEX layout; with sequential
            /// layout the offsets line up, so reordering or retyping a field would shift every
            /// value after it.
            /// </summary>
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// The 64-bit tick count avoids the wrap that the 32-bit GetTickCount has after about 49.7
        /// days of uptime.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>Datos inmediatos, sin esperar a wmic / WMI.</summary>
        public static SystemInfo ReadBasic()
        {
            var si = new SystemInfo { PcName = Environment.MachineName, User = Environment.UserName, Threads = Environment.ProcessorCount,
                Uptime = TimeSpan.FromMilliseconds(GetTickCount64()) };

            // On a 64-bit OS the 64-bit view is opened explicitly, so a 32-bit process reads the
            // real SOFTWARE keys instead of the WOW6432Node redirect.
            using (var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
            {
                ReadWindows(hklm, si);
                si.Cpu = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")) ?? "Desconocido";
                string maker = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"));
                string model = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"));
                // When the BIOS key has no usable product name, both values come from the
                // baseboard entries; the maker keeps the BIOS value if the baseboard maker is
                // missing or filler.
                if (model == null)
                {
                    maker = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer")) ?? maker;
                    model = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"));
                }
                si.Maker = maker ?? ""; si.Model = model ?? "";
            }

            // GlobalMemoryStatusEx needs dwLength set to the struct size before the call. If the
            // call fails, RamTotal and RamFree stay at 0.
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            if (GlobalMemoryStatusEx(ref ms))
            {
                si.RamTotal = (long)ms.ullTotalPhys;
                si.RamFree = (long)ms.ullAvailPhys;
            }

            // TrimEnd turns a root such as "C:\" into "C:" for display.
            foreach (var d in SafeDrives())
                si.Drives.Add(new DriveData { Name = d.Name.TrimEnd('\\'), Label = d.VolumeLabel, Total = d.TotalSize, Free = d.TotalFreeSpace });

            ReadNetworks(si);
            si.Battery = ReadBattery();
            return si;
        }

        //------------------------------------------------------------ Lento (WMI)
        /// <summary>Serie, placa, GPU, discos físicos (salud) y módulos de RAM. Tarda un par de segundos.</summary>
        public static void FillSlow(SystemInfo i)
        {
            // Todo en UNA sola llamada a PowerShell.
            var ps = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            // Each query prints lines in KEY=value form, and disk lines join their fields with
            // '|'. With SilentlyContinue, a query that fails just prints nothing and the others
            // still run.
            const string script =
                "$ErrorActionPreference='SilentlyContinue';" +
                "'SERIAL='+(Get-WmiObject Win32_BIOS).SerialNumber;" +
                "'BBSERIAL='+(Get-WmiObject Win32_BaseBoard).SerialNumber;" +
                "Get-WmiObject Win32_VideoController | % { 'GPU='+$_.Name };" +
                "Get-WmiObject Win32_DiskDrive | % { 'DISK='+$_.Index+'|'+$_.Model+'|'+$_.Size };" +
                "Get-WmiObject -Namespace root\\Microsoft\\Windows\\Storage MSFT_PhysicalDisk | % { 'PDISK='+$_.DeviceId+'|'+$_.MediaType+'|'+$_.HealthStatus };" +
                "Get-WmiObject Win32_PhysicalMemory | % { 'RAM='+$_.Capacity+'|'+$_.Speed }";
            // The script is passed as Base64 of UTF-16LE bytes, the form -EncodedCommand expects,
            // so no quoting of its text is needed. The run is given 30 seconds.
            var r = ProcessRunner.Run(ps, "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " +
                Convert.ToBase64String(Encoding.Unicode.GetBytes(script)), 30000);

            var disks = new List<string[]>();
            var pdisks = new Dictionary<string, string[]>();          // por número: tipo, estado
            var ram = new List<string[]>();                           // capacidad, velocidad
            string systemSerial = null, boardSerial = null;

            // Trim also strips the '\r' left by splitting on '\n'. The key ends at the first '=',
            // so values may contain '='. Lines without '=' and unknown keys are ignored.
            foreach (string raw in (r.StdOut ?? "").Split('\n'))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string k = line.Substring(0, eq), v = line.Substring(eq + 1).Trim();
                switch (k)
                {
                    case "SERIAL": systemSerial = Clean(v); break;
                    case "BBSERIAL": boardSerial = Clean(v); break;
                    // Repeated adapter names are added only once.
                    case "GPU": if (v.Length > 0 && !i.Gpus.Contains(v)) i.Gpus.Add(v); break;
                    case "DISK": disks.Add(v.Split('|')); break;
                    case "PDISK":
                    {
                        var p = v.Split('|');
                        // Physical disks are keyed by DeviceId so they can be matched with the
                        // Index of DISK lines; a later line with the same id replaces the earlier
                        // one.
                        if (p.Length >= 3) pdisks[p[0]] = p;
                        break;
                    }
                    case "RAM": ram.Add(v.Split('|')); break;
                }
            }

            // The BIOS serial wins over the board serial; Clean has already turned filler values
            // into null.
            i.Serial = systemSerial ?? boardSerial ?? "No disponible";

            // Discos físicos
            foreach (var d in disks.Where(d => d.Length >= 3))
            {
                // If the size does not parse, size stays 0 and FormatBytes shows "0 MB".
                long size; long.TryParse(d[2], out size);
                string line = d[1].Trim() + " · " + FormatBytes(size, true);
                string[] pd;
                if (pdisks.TryGetValue(d[0], out pd))
                {
                    // Only the MediaType and HealthStatus codes listed here add a label; any other
                    // value adds nothing to the line.
                    if (pd[1] == "4") line += " · SSD"; else if (pd[1] == "3") line += " · HDD";
                    line += pd[2] == "0" ? " · Saludable" : pd[2] == "1" ? " · Con advertencias" : pd[2] == "2" ? " · Con fallas" : "";
                }
                i.PhysicalDisks.Add(line);
            }

            // Módulos de RAM: "2 módulos · 3200 MHz"
            if (ram.Count > 0)
            {
                // The speed is taken from the first module that reports a non-empty, non-"0"
                // value. For example, two rows of ["8589934592","3200"] give "2 módulos · 3200
                // MHz". If no module reports a speed, only the count is shown.
                string speed = ram.Select(x => x.Length > 1 ? x[1] : "").FirstOrDefault(s => s.Length > 0 && s != "0");
                i.RamDetail = ram.Count + (ram.Count == 1 ? " módulo" : " módulos") + (speed != null ? " · " + speed + " MHz" : "");
            }

            i.SlowLoaded = true;
        }

        //------------------------------------------------------------ texto para WhatsApp
        public static string ToText(SystemInfo i)
        {
            var sb = new StringBuilder();
            sb.AppendLine("*Información del equipo — BeldeRa*");
            sb.AppendLine("Equipo: " + i.PcName + " (usuario " + i.User + ")");
            sb.AppendLine("Sistema: " + i.Windows + " · " + i.WindowsDetail);
            // The line is written only when maker or model has text; Trim drops the space when one
            // of them is empty.
            if (i.Maker.Length + i.Model.Length > 0) sb.AppendLine("Modelo: " + (i.Maker + " " + i.Model).Trim());
            if (!string.IsNullOrEmpty(i.Serial)) sb.AppendLine("N.º de serie: " + i.Serial);
            sb.AppendLine("Procesador: " + i.Cpu + " (" + i.Threads + " hilos)");
            sb.AppendLine("Memoria RAM: " + FormatBytes(i.RamTotal, true) + (i.RamDetail != null ? " · " + i.RamDetail : ""));
            foreach (var g in i.Gpus) sb.AppendLine("Video: " + g);
            foreach (var pd in i.PhysicalDisks) sb.AppendLine("Disco: " + pd);
            foreach (var d in i.Drives)
                sb.AppendLine("Unidad " + d.Name + " " + FormatBytes(d.Free, false) + " libres de " + FormatBytes(d.Total, false));
            foreach (var n in i.Networks) sb.AppendLine("Red: " + n.Name + " · IP " + n.Ipv4 + " · MAC " + n.Mac);
            // Battery is null on machines without a battery (see ReadBattery), so the line is
            // skipped there.
            if (i.Battery != null) sb.AppendLine("Batería: " + i.Battery);
            sb.AppendLine("Encendido hace: " + FormatUptime(i.Uptime));
            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        //------------------------------------------------------------ helpers
        public static string FormatBytes(long bytes, bool round)
        {
            // Units are binary (1024-based), but the TB switch happens at 1000 GB. A
            // 1,000,204,886,016-byte disk is 931.5 GB, giving "932 GB" with round and "931.5 GB"
            // without it. A 2,000,398,934,016-byte disk is 1863 GB, giving "1.8 TB". The decimal
            // separator follows the current culture.
            double gb = bytes / 1024.0 / 1024 / 1024;
            if (gb >= 1000)
            {
                double tb = gb / 1024;
                return tb.ToString(round ? "0.#" : "0.0", CultureInfo.CurrentCulture) + " TB";
            }
            // Anything under 1 GB falls through to whole megabytes, so 0 bytes gives "0 MB".
            if (gb >= 1) return gb.ToString(round ? "0" : "0.0", CultureInfo.CurrentCulture) + " GB";
            double mb = bytes / 1024.0 / 1024;
            return mb.ToString("0", CultureInfo.CurrentCulture) + " MB";
        }

        public static string FormatUptime(TimeSpan t)
        {
            // Only the two largest units are shown: 1 day, 3 h and 20 min gives "1 d 3 h". Under
            // an hour, the value is never below "1 min".
            if (t.TotalDays >= 1) return (int)t.TotalDays + " d " + t.Hours + " h";
            if (t.TotalHours >= 1) return (int)t.TotalHours + " h " + t.Minutes + " min";
            return Math.Max(1, t.Minutes) + " min";
        }

        private static void ReadWindows(RegistryKey hklm, SystemInfo i)
        {
            const string cv = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            string product = Reg(hklm, cv, "ProductName") ?? "Windows";
            string build = Reg(hklm, cv, "CurrentBuild") ?? Reg(hklm, cv, "CurrentBuildNumber") ?? "";
            string ubr = Reg(hklm, cv, "UBR");
            string displayVersion = Reg(hklm, cv, "DisplayVersion") ?? Reg(hklm, cv, "ReleaseId");
            string csd = Reg(hklm, cv, "CSDVersion");

            int b;
            // Builds 22000 and above are labeled Windows 11 by replacing that text in ProductName;
            // other product names are left as they are.
            if (int.TryParse(build, out b) && b >= 22000) product = product.Replace("Windows 10", "Windows 11");

            // DisplayVersion, or ReleaseId if it is missing, is appended; CSDVersion is used only
            // when both are absent.
            i.Windows = product + (displayVersion != null ? " " + displayVersion : (csd != null ? " " + csd : ""));
            i.WindowsDetail = (Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits") +
                              (build.Length > 0 ? " · compilación " + build + (ubr != null ? "." + ubr : "") : "");

            long installSec;
            // InstallDate is read as seconds since the Unix epoch in UTC and stored in local time;
            // a missing or zero value leaves it null.
            if (long.TryParse(Reg(hklm, cv, "InstallDate"), out installSec) && installSec > 0)
                i.InstallDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(installSec).ToLocalTime();
        }

        /// <summary>
        /// If GetDrives throws, the sequence is simply empty. A drive whose properties throw (for
        /// example, one that is not ready) is skipped. Only fixed, ready drives with a non-zero
        /// size are yielded.
        /// </summary>
        private static IEnumerable<DriveInfo> SafeDrives()
        {
            DriveInfo[] all;
            try { all = DriveInfo.GetDrives(); } catch { yield break; }
            foreach (var d in all)
            {
                bool ok;
                try { ok = d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0; }
                catch { ok = false; }
                if (ok) yield return d;
            }
        }

        private static void ReadNetworks(SystemInfo i)
        {
            try
            {
                foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // An adapter is kept only when it is up, is not loopback or tunnel, has a
                    // gateway and has an IPv4 address. An exception stops the scan but keeps the
                    // adapters already added.
                    if (n.OperationalStatus != OperationalStatus.Up) continue;
                    if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback || n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    var p = n.GetIPProperties();
                    if (p.GatewayAddresses.Count == 0) continue;                         // sin puerta de enlace = no es la conexión principal
                    var ip = p.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
                    if (ip == null) continue;
                    // The MAC is written as dash-separated hex pairs; an empty address gives an
                    // empty string.
                    byte[] mac = n.GetPhysicalAddress().GetAddressBytes();
                    i.Networks.Add(new NetData
                    {
                        Name = n.Name,
                        Ipv4 = ip.Address.ToString(),
                        Mac = string.Join("-", mac.Select(b => b.ToString("X2"))),
                        Wireless = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                    });
                }
            }
            catch { }
        }

        private static string ReadBattery()
        {
            try
            {
                var ps = System.Windows.Forms.SystemInformation.PowerStatus;
                // BatteryChargeStatus is a flags value, so NoSystemBattery is tested with a mask;
                // either that flag or Unknown means no battery line.
                if ((ps.BatteryChargeStatus & System.Windows.Forms.BatteryChargeStatus.NoSystemBattery) != 0
                    || ps.BatteryChargeStatus == System.Windows.Forms.BatteryChargeStatus.Unknown) return null;
                // BatteryLifePercent is a 0–1 fraction, so 0.874 becomes 87.
                int pct = (int)Math.Round(ps.BatteryLifePercent * 100f);
                return pct + " %" + (ps.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online ? " · conectado" : " · con batería");
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns the value trimmed as text, or null when the key or value is missing or reading
        /// throws. Numeric values such as UBR or InstallDate are converted with the invariant
        /// culture.
        /// </summary>
        private static string Reg(RegistryKey root, string path, string name)
        {
            try
            {
                using (var k = root.OpenSubKey(path))
                {
                    object v = k == null ? null : k.GetValue(name);
                    return v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
                }
            }
            catch { return null; }
        }

        /// <summary>El BIOS y la placa traen muchos valores de relleno ("To be filled by O.E.M.", "X", etc.).</summary>
        private static string Clean(string s)
        {
            // Runs of whitespace collapse to a single space before the check. Short entries such
            // as "none" and "0" must match the whole value, while entries longer than four
            // characters also match inside it. So "To Be Filled By O.E.M." becomes null, but a
            // serial containing "0" is kept.
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = Regex.Replace(s.Trim(), @"\s{2,}", " ");
            string l = s.ToLowerInvariant();
            if (new[] { "to be filled", "system serial number", "system product name", "system manufacturer",
                        "default string", "not applicable", "not specified", "none", "0", "o.e.m." }
                .Any(bad => l == bad || (l.Contains(bad) && bad.Length > 4)))
                return null;
            return s;
        }
    }
}
