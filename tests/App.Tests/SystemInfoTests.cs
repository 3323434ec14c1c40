/*
 * Checks SystemInfoService.ToText line by line, first with every field filled and then with some
 * left empty, plus the byte and uptime formats.
 */
using BeldeRa.Services;
using Xunit;

namespace BeldeRa.Tests;

/// <summary>Equipo: el texto para copiar o compartir y sus formatos.</summary>
public class SystemInfoTests : TestEnv
{
    /// <summary>
    /// This is the binary gigabyte, the unit the byte formatter is checked against.
    /// </summary>
    private const long GB = 1024L * 1024 * 1024;

    [Fact]
    public void ToText_lists_what_is_known()
    {
        var i = new SystemInfo
        {
            PcName = "PC-SALA", User = "ana", Windows = "Windows 11 Pro 23H2", WindowsDetail = "64 bits",
            Maker = "LENOVO", Model = "82R9", Serial = "SN123", Cpu = "Ryzen 5", Threads = 12,
            RamTotal = 16 * GB, RamDetail = "2 módulos · 3200 MHz", Battery = "87 % · conectado",
            Uptime = TimeSpan.FromMinutes(90),
        };
        i.Gpus.Add("Radeon");
        i.PhysicalDisks.Add("NVMe · 512 GB · SSD");
        i.Drives.Add(new DriveData { Name = "C:", Total = 500 * GB, Free = 100 * GB });
        i.Networks.Add(new NetData { Name = "Wi-Fi", Ipv4 = "192.0.2.7", Mac = "AA-BB" });

        // ToText joins lines with Environment.NewLine, so splitting on it gives one entry per
        // line.
        var lines = SystemInfoService.ToText(i).Split(Environment.NewLine);

        // Each GPU, disk, drive and network gets its own line, and a drive shows free space before
        // the total with one decimal.
        Assert.Equal(new[]
        {
            "*Información del equipo — BeldeRa*",
            "Equipo: PC-SALA (usuario ana)",
            "Sistema: Windows 11 Pro 23H2 · 64 bits",
            "Modelo: LENOVO 82R9",
            "N.º de serie: SN123",
            "Procesador: Ryzen 5 (12 hilos)",
            "Memoria RAM: 16 GB · 2 módulos · 3200 MHz",
            "Video: Radeon",
            "Disco: NVMe · 512 GB · SSD",
            "Unidad C: 100.0 GB libres de 500.0 GB",
            "Red: Wi-Fi · IP 192.0.2.7 · MAC AA-BB",
            "Batería: 87 % · conectado",
            "Encendido hace: 1 h 30 min",
        }, lines);
    }

    [Fact]
    public void ToText_leaves_out_what_is_missing()
    {
        // An empty maker and model, and no serial or battery, should drop those lines entirely.
        var i = new SystemInfo
        {
            PcName = "PC", User = "ana", Windows = "Windows 10", WindowsDetail = "64 bits",
            Maker = "", Model = "", Cpu = "Intel", Threads = 4, RamTotal = 8 * GB,
            Uptime = TimeSpan.FromSeconds(20),
        };

        var text = SystemInfoService.ToText(i);

        Assert.DoesNotContain("Modelo:", text);
        Assert.DoesNotContain("N.º de serie", text);
        Assert.DoesNotContain("Batería", text);
        Assert.Contains("Memoria RAM: 8 GB" + Environment.NewLine, text);
        // 20 seconds of uptime shows as 1 min, not zero.
        Assert.EndsWith("Encendido hace: 1 min", text);
    }

    [Fact]
    public void Bytes_and_uptime()
    {
        Assert.Equal("500 MB", SystemInfoService.FormatBytes(524_288_000, false));
        Assert.Equal("1.5 GB", SystemInfoService.FormatBytes(3 * GB / 2, false));
        // 1.6 GB rounds to a whole 2 GB when the flag is true.
        Assert.Equal("2 GB", SystemInfoService.FormatBytes(3 * GB / 2 + GB / 10, true));
        // About 931.5 binary GB rounds to 932.
        Assert.Equal("932 GB", SystemInfoService.FormatBytes(1_000_204_886_016, true));
        Assert.Equal("2 TB", SystemInfoService.FormatBytes(2048 * GB, true));
        // With the flag false, GB and TB keep one decimal while MB stays whole.
        Assert.Equal("2.0 TB", SystemInfoService.FormatBytes(2048 * GB, false));

        // 26.5 hours gives 1 d 2 h, because minutes are dropped once days appear.
        Assert.Equal("1 d 2 h", SystemInfoService.FormatUptime(TimeSpan.FromHours(26.5)));
        Assert.Equal("3 h 5 min", SystemInfoService.FormatUptime(new TimeSpan(3, 5, 0)));
    }
}
