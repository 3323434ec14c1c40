/*
 * Gathers a snapshot of the local Windows machine in two phases and renders it as Spanish support
 * text. ReadBasic builds a SystemInfo from the environment, the HKLM registry through Reg and
 * Clean, the native memory and uptime calls, fixed drives, network adapters that have a gateway,
 * and the power status. FillSlow then runs one PowerShell WMI script on that same object and
 * parses its KEY=value lines to add serial, GPUs, physical disks and RAM modules before setting
 * SlowLoaded. ToText turns the filled object into lines, using FormatBytes and FormatUptime, which
 * are also public for other callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace BeldeRa.Services
{
    public static class SystemInfoService
    {
        /// <summary>
        /// Fills a MEMORYSTATUSEX; the call returns false instead of filling it when dwLength is
        /// not the struct's size.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        /// <summary>
        /// Milliseconds since boot, as a 64-bit count so long uptimes do not wrap.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        /// <summary>
        /// Marshalled field by field in declaration order, so the order and widths must match the
        /// native layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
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

        public static SystemInfo ReadBasic()
        {
            // Uptime converts the boot tick count, e.g. 90,000,000 ms becomes 1 day 1 hour.
            var i = new SystemInfo
            {
                PcName   = Environment.MachineName,
                User     = Environment.UserName,
                Threads  = Environment.ProcessorCount,
                Uptime   = TimeSpan.FromMilliseconds(GetTickCount64()),
            };

            // On a 64-bit OS the 64-bit view is opened explicitly, so a 32-bit process reads the
            // real keys rather than the redirected ones.
            using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
                       Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default))
            {
                ReadWindows(hklm, i);
                // Only processor 0 is read; a missing or placeholder name falls back to
                // "Desconocido".
                i.Cpu = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString")) ?? "Desconocido";
                string mk = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemManufacturer"));
                string md = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName"));
                // When the BIOS product name is missing or a placeholder, both values come from
                // the baseboard, but the BIOS maker is kept if the baseboard has none.
                if (md == null)
                {
                    mk = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer")) ?? mk;
                    md = Clean(Reg(hklm, @"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct"));
                }
                // Empty strings rather than null, because ToText adds their lengths.
                i.Maker = mk ?? "";
                i.Model = md ?? "";
            }

            // dwLength must be set before the call; on failure RamTotal and RamFree keep their
            // defaults.
            var ms = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            if (GlobalMemoryStatusEx(ref ms))
            {
                i.RamTotal = (long)ms.ullTotalPhys;
                i.RamFree  = (long)ms.ullAvailPhys;
            }

            // The trailing backslash is trimmed, so "C:\" is listed as "C:".
            foreach (DriveInfo d in SafeDrives())
                i.Drives.Add(new DriveData { Name = d.Name.TrimEnd('\\'), Label = d.VolumeLabel, Total = d.TotalSize, Free = d.TotalFreeSpace });

            // Both helpers swallow their own exceptions, so a failure leaves Networks empty or
            // Battery null.
            ReadNetworks(i);
            i.Battery = ReadBattery();

            return i;
        }

        public static void FillSlow(SystemInfo i)
        {
            string script =
                "$ErrorActionPreference='SilentlyContinue';" +
                "'SERIAL='+(Get-WmiObject Win32_BIOS).SerialNumber;" +
                "'BBSERIAL='+(Get-WmiObject Win32_BaseBoard).SerialNumber;" +
                "Get-WmiObject Win32_VideoController | % { 'GPU='+$_.Name };" +
                "Get-WmiObject Win32_DiskDrive | % { 'DISK='+$_.Index+'|'+$_.Model+'|'+$_.Size };" +
                "Get-WmiObject -Namespace root\\Microsoft\\Windows\\Storage MSFT_PhysicalDisk | % { 'PDISK='+$_.DeviceId+'|'+$_.MediaType+'|'+$_.HealthStatus };" +
                "Get-WmiObject Win32_PhysicalMemory | % { 'RAM='+$_.Capacity+'|'+$_.Speed }";
            string path = Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe");
            string cmd = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            ProcessResult r = ProcessRunner.Run(path, cmd, 30000);

            var disks = new List<string[]>();
            var pdisks = new Dictionary<string, string[]>();
            var rams = new List<string[]>();
            string serial = null, bbSerial = null;

            // Each output line is expected as KEY=value; splitting on '\n' and trimming also drops
            // the '\r' that ends each line.
            foreach (string raw in (r.StdOut ?? "").Split('\n'))
            {
                string line = raw.Trim();
                int e = line.IndexOf('=');
                // Skips lines with no '=' and lines that start with '='.
                if (e <= 0) continue;
                string key = line.Substring(0, e), v = line.Substring(e + 1).Trim();
                switch (key)
                {
                    case "SERIAL": serial = Clean(v); break;
                    case "BBSERIAL": bbSerial = Clean(v); break;
                    case "GPU":
                        // Duplicate or empty GPU names are skipped, so two identical cards appear
                        // once.
                        if (v.Length > 0 && !i.Gpus.Contains(v)) i.Gpus.Add(v); break;
                    case "DISK": disks.Add(v.Split('|')); break;
                    case "PDISK":
                        string[] p = v.Split('|');
                        // PDISK rows are keyed by device id, so a later row with the same id
                        // replaces the earlier one.
                        if (p.Length >= 3) pdisks[p[0]] = p; break;
                    case "RAM": rams.Add(v.Split('|')); break;
                }
            }

            // The BIOS serial wins, then the baseboard serial, then "No disponible".
            i.Serial = serial ?? bbSerial ?? "No disponible";
            // Rows with fewer than three fields are dropped; an unparsable size leaves bytes at 0,
            // shown as "0 MB".
            foreach (string[] d in disks.Where(d => d.Length >= 3))
            {
                long.TryParse(d[2], out long bytes);
                string line = d[1].Trim() + " · " + FormatBytes(bytes, true);
                string[] pd;
                // Joins each DISK index to the PDISK device id, e.g. "0|ModelX|500107862016" with
                // "0|4|0" gives "ModelX · 466 GB · SSD · Saludable".
                if (pdisks.TryGetValue(d[0], out pd))
                {
                    if (pd[1] == "4") line += " · SSD";
                    else if (pd[1] == "3") line += " · HDD";
                    line += pd[2] == "0" ? " · Saludable" : pd[2] == "1" ? " · Con advertencias" : pd[2] == "2" ? " · Con fallas" : "";
                }
                i.PhysicalDisks.Add(line);
            }
            if (rams.Count > 0)
            {
                // Uses the first module that reports a nonzero speed, e.g. two rows with speed
                // 3200 give "2 módulos · 3200 MHz".
                string speed = rams.Select(m => m.Length > 1 ? m[1] : "").FirstOrDefault(s => s.Length > 0 && s != "0");
                i.RamDetail = rams.Count + (rams.Count == 1 ? " módulo" : " módulos") +
                              (speed != null ? " · " + speed + " MHz" : "");
            }
            i.SlowLoaded = true;
        }

        public static string ToText(SystemInfo i)
        {
            var lines = new StringBuilder();
            lines.AppendLine("*Información del equipo — BeldeRa*");
            lines.AppendLine("Equipo: " + i.PcName + " (usuario " + i.User + ")");
            lines.AppendLine("Sistema: " + i.Windows + " · " + i.WindowsDetail);
            // Model is written only when maker or model is non-empty, and Trim removes the gap
            // when one of them is empty.
            if (i.Maker.Length + i.Model.Length > 0) lines.AppendLine("Modelo: " + (i.Maker + " " + i.Model).Trim());
            // Serial is written only when set, as FillSlow does, so text built before FillSlow has
            // no serial line.
            if (!string.IsNullOrEmpty(i.Serial)) lines.AppendLine("N.º de serie: " + i.Serial);
            lines.AppendLine("Procesador: " + i.Cpu + " (" + i.Threads + " hilos)");
            lines.AppendLine("Memoria RAM: " + FormatBytes(i.RamTotal, true) + (i.RamDetail != null ? " · " + i.RamDetail : ""));
            foreach (string g in i.Gpus) lines.AppendLine("Video: " + g);
            foreach (string p in i.PhysicalDisks) lines.AppendLine("Disco: " + p);
            foreach (DriveData d in i.Drives) lines.AppendLine("Unidad " + d.Name + " " + FormatBytes(d.Free, false) + " libres de " + FormatBytes(d.Total, false));
            foreach (NetData n in i.Networks) lines.AppendLine("Red: " + n.Name + " · IP " + n.Ipv4 + " · MAC " + n.Mac);
            if (i.Battery != null) lines.AppendLine("Batería: " + i.Battery);
            lines.AppendLine("Encendido hace: " + FormatUptime(i.Uptime));
            // TrimEnd drops the final line break left by AppendLine.
            return lines.ToString().TrimEnd();
        }

        public static string FormatBytes(long bytes, bool round)
        {
            // Bytes become binary gigabytes; 1000 GB and above become TB, under 1 GB become whole
            // MB.
            double gb = bytes / 1024.0 / 1024.0 / 1024.0;
            // Example: 2,000,000,000,000 bytes is about 1862.6 GB and prints as "1.8 TB"; the
            // decimal separator follows the current culture.
            if (gb >= 1000) return (gb / 1024.0).ToString(round ? "0.#" : "0.0", System.Globalization.CultureInfo.CurrentCulture) + " TB";
            // round picks "0" or "0.0": 500,107,862,016 bytes gives "466 GB" or "465.8 GB".
            if (gb >= 1) return gb.ToString(round ? "0" : "0.0", System.Globalization.CultureInfo.CurrentCulture) + " GB";
            return (bytes / 1024.0 / 1024.0).ToString("0", System.Globalization.CultureInfo.CurrentCulture) + " MB";
        }

        public static string FormatUptime(TimeSpan t)
        {
            // Example: 1 day 5 h 30 min gives "1 d 5 h", 2 h 15 min gives "2 h 15 min", and
            // anything under a minute gives "1 min".
            if (t.TotalDays >= 1)  return (int)t.TotalDays + " d " + t.Hours + " h";
            if (t.TotalHours >= 1) return (int)t.TotalHours + " h " + t.Minutes + " min";
            return Math.Max(1, t.Minutes) + " min";
        }

        private static void ReadWindows(RegistryKey hklm, SystemInfo i)
        {
            const string cv = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
            string name    = Reg(hklm, cv, "ProductName") ?? "Windows";
            // CurrentBuild is preferred and CurrentBuildNumber is the fallback; an empty build
            // removes the build part from WindowsDetail.
            string build   = Reg(hklm, cv, "CurrentBuild") ?? Reg(hklm, cv, "CurrentBuildNumber") ?? "";
            string ubr     = Reg(hklm, cv, "UBR");
            string display = Reg(hklm, cv, "DisplayVersion") ?? Reg(hklm, cv, "ReleaseId");
            string csd     = Reg(hklm, cv, "CSDVersion");
            int build0; // en Windows 11 el nombre del registro sigue diciendo 10
            if (int.TryParse(build, out build0) && build0 >= 22000) name = name.Replace("Windows 10", "Windows 11");
            // DisplayVersion, then ReleaseId, then CSDVersion is appended to the product name.
            i.Windows = name + (display != null ? " " + display : (csd != null ? " " + csd : ""));
            // Example: build "19045" with UBR "1234" on 64-bit gives "64 bits · compilación
            // 19045.1234".
            i.WindowsDetail = (Environment.Is64BitOperatingSystem ? "64 bits" : "32 bits") +
                              (build.Length > 0 ? " · compilación " + build + (ubr != null ? "." + ubr : "") : "");
            long seconds;
            // InstallDate holds seconds since the Unix epoch in UTC and is shown in local time;
            // zero or an unparsable value leaves it unset.
            if (long.TryParse(Reg(hklm, cv, "InstallDate"), out seconds) && seconds > 0)
                i.InstallDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(seconds).ToLocalTime();
        }

        private static IEnumerable<DriveInfo> SafeDrives()
        {
            DriveInfo[] all;
            // Lazy iterator: a failure while listing drives ends the sequence with no drives.
            try { all = DriveInfo.GetDrives(); }
            catch (Exception) { yield break; }
            foreach (DriveInfo d in all)
            {
                bool ok;
                // A drive whose properties throw, such as one that is not ready, is skipped
                // instead of ending the loop.
                try { ok = d.DriveType == DriveType.Fixed && d.IsReady && d.TotalSize > 0; }
                catch (Exception) { ok = false; }
                if (ok) yield return d;
            }
        }

        // IP y MAC de las conexiones reales (con puerta de enlace): sin ella son los
        // adaptadores fantasma de VMware y VirtualBox, que no sirven al soporte.
        private static void ReadNetworks(SystemInfo i)
        {
            // Any exception stops the scan, but adapters already added stay in Networks.
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus != OperationalStatus.Up ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                        ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                    IPInterfaceProperties props = ni.GetIPProperties();
                    if (props.GatewayAddresses.Count == 0) continue;
                    // Only the first IPv4 address of each adapter is kept; adapters with only IPv6
                    // are skipped.
                    UnicastIPAddressInformation v4 = props.UnicastAddresses.FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                    if (v4 == null) continue;
                    // MAC bytes are written as uppercase hex pairs joined by '-', e.g. 0A-1B-2C.
                    byte[] mac = ni.GetPhysicalAddress().GetAddressBytes();
                    i.Networks.Add(new NetData
                    {
                        Name = ni.Name,
                        Ipv4 = v4.Address.ToString(),
                        Mac  = string.Join("-", mac.Select(b => b.ToString("X2"))),
                        Wireless = ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211,
                    });
                }
            }
            catch (Exception) { }
        }

        private static string ReadBattery()
        {
            try
            {
                var s = System.Windows.Forms.SystemInformation.PowerStatus;
                // No battery or an unknown charge state gives null, which ToText omits.
                if ((s.BatteryChargeStatus & System.Windows.Forms.BatteryChargeStatus.NoSystemBattery) != 0
                    || s.BatteryChargeStatus == System.Windows.Forms.BatteryChargeStatus.Unknown) return null;
                // BatteryLifePercent is a 0 to 1 fraction, e.g. 0.874 on mains power gives "87 % ·
                // conectado".
                return (int)Math.Round(s.BatteryLifePercent * 100) + " %" +
                       (s.PowerLineStatus == System.Windows.Forms.PowerLineStatus.Online ? " · conectado" : " · con batería");
            }
            catch (Exception) { return null; }
        }

        private static string Reg(RegistryKey root, string path, string name)
        {
            try
            {
                // A missing subkey gives k null and a missing value gives v null; both end as
                // null, as do any read errors.
                using (RegistryKey k = root.OpenSubKey(path))
                {
                    object v = k?.GetValue(name);
                    // Numeric values such as DWORDs become invariant decimal strings and are
                    // trimmed.
                    return v != null ? Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture).Trim() : null;
                }
            }
            catch (Exception) { return null; }
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            // Runs of whitespace collapse to one space before the placeholder check.
            s = Regex.Replace(s.Trim(), @"\s{2,}", " ");
            string low = s.ToLowerInvariant();
            // Exact matches are rejected, and so is any value containing a listed entry longer
            // than four characters: "System Product Name" and "O.E.M. board" are rejected, while
            // "Nonesuch" is kept because "none" is only matched exactly.
            if (new[] { "to be filled", "system serial number", "system product name", "system manufacturer",
                        "default string", "not applicable", "not specified", "none", "0", "o.e.m." }
                .Any(bad => low == bad || (low.Contains(bad) && bad.Length > 4))) return null;
            return s;
        }
    }
}
