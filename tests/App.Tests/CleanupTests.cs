/*
 * Checks temp cleaning against a private temp folder: only files and empty folders untouched for
 * more than a day are removed, and the result reports the freed size and the file count.
 */
using BeldeRa.Services;
using Xunit;

namespace BeldeRa.Tests;

/// <summary>Limpieza: solo se borra de los temporales lo que lleva más de un día sin tocarse.</summary>
public class CleanupTests : TestEnv
{
    /// <summary>
    /// Keeps the previous TMPDIR so Dispose can restore it after the test points it elsewhere.
    /// </summary>
    private readonly string? _tmp = Environment.GetEnvironmentVariable("TMPDIR");

    [Fact]
    public void Temp_cleaning_takes_old_files_and_empty_folders_only()
    {
        var temp = Directory.CreateDirectory(Path.Combine(Dir, "tmp")).FullName;
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        var old = Path.Combine(temp, "viejo.log");
        File.WriteAllBytes(old, new byte[3000]);
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-2));
        var recent = Path.Combine(temp, "nuevo.log");
        File.WriteAllBytes(recent, new byte[500]);
        var oldFolder = Directory.CreateDirectory(Path.Combine(temp, "vacia")).FullName;
        Directory.SetLastWriteTime(oldFolder, DateTime.Now.AddDays(-2));
        var newFolder = Directory.CreateDirectory(Path.Combine(temp, "reciente")).FullName;

        // The expected size is 3000, not 3500: only the backdated file counts, and the recent 500
        // bytes don't.
        Assert.Equal(3000, CleanupService.TempSize());

        var r = CleanupService.CleanTemp();

        Assert.True(r.Ok);
        // 3000 bytes show as 0 MB, and the deleted empty folder doesn't add to the file count.
        Assert.Equal("Se liberaron 0 MB (1 archivos).", r.Message);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        Assert.False(Directory.Exists(oldFolder));
        Assert.True(Directory.Exists(newFolder));
        Assert.Equal(0, CleanupService.TempSize());
    }

    public override void Dispose()
    {
        Environment.SetEnvironmentVariable("TMPDIR", _tmp);
        base.Dispose();
    }
}
