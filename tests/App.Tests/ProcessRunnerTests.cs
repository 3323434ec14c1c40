/*
 * Runs small shell commands to check how ProcessRunner reports exit codes, output, timeouts and
 * programs that can't start.
 */
using BeldeRa.Services;
using Xunit;

namespace BeldeRa.Tests;

public class ProcessRunnerTests : TestEnv
{
    [Fact]
    public void Exit_code_and_detail_prefer_stderr_then_stdout_then_the_code()
    {
        // With both streams written and exit code 3, Detail takes the stderr line.
        var both = ProcessRunner.Run("/bin/sh", "-c \"echo salida; echo fallo 1>&2; exit 3\"");
        Assert.True(both.Started);
        Assert.False(both.Ok);
        Assert.Equal(3, both.ExitCode);
        Assert.Equal("fallo", both.Detail);

        Assert.Equal("salida", ProcessRunner.Run("/bin/sh", "-c \"echo salida; exit 1\"").Detail);
        // With no output at all, Detail falls back to a sentence with the exit code.
        Assert.Equal("Código de salida 2.", ProcessRunner.Run("/bin/sh", "-c \"exit 2\"").Detail);
        Assert.True(ProcessRunner.Run("/bin/sh", "-c true").Ok);
    }

    [Fact]
    public void Timeout_reports_minus_one()
    {
        // The 300 ms limit ends the five-second sleep: Started stays true and ExitCode becomes -1.
        var r = ProcessRunner.Run("/bin/sh", "-c \"sleep 5\"", timeoutMs: 300);
        Assert.True(r.Started);
        Assert.Equal(-1, r.ExitCode);
        Assert.Equal("El proceso no respondió a tiempo.", r.Detail);
    }

    [Fact]
    public void Missing_program_did_not_start()
    {
        var r = ProcessRunner.Run("/no/existe/programa.exe", "");
        Assert.False(r.Started);
        Assert.False(r.Ok);
        Assert.StartsWith("No se pudo ejecutar programa.exe: ", r.Detail);
    }
}
