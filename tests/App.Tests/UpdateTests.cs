/*
 * Checks UpdateService against a local HttpListener that serves the files of stubs/update-server
 * and one manifest without a version. UPDATE_MANIFEST_URL points each test at a manifest, and the
 * listener runs from the constructor until Dispose closes it.
 */
using System.Net;
using System.Net.Sockets;
using BeldeRa.Services;
using Xunit;

namespace BeldeRa.Tests;

/// <summary>Actualizaciones, contra el stand-in de stubs/update-server servido en esta máquina.</summary>
public class UpdateTests : TestEnv
{
    /// <summary>
    /// Walks up from the build output until the stubs/update-server folder appears; this is
    /// computed once for the class.
    /// </summary>
    private static readonly string Stub = FindStub();
    private readonly HttpListener _server = new();

    public UpdateTests()
    {
        // El puerto que nombra stubs/update-server/version.json.
        _server.Prefixes.Add("http://127.0.0.1:8765/");
        // A fixed port works because the assembly attribute in TestEnv runs tests one after
        // another, and each test instance closes its listener.
        _server.Start();
        // Serve runs without being awaited; closing the listener makes GetContextAsync throw,
        // which ends its loop.
        _ = Serve();
    }

    private async Task Serve()
    {
        while (_server.IsListening)
        {
            HttpListenerContext c;
            try { c = await _server.GetContextAsync(); } catch (Exception) { return; }
            var name = c.Request.Url!.AbsolutePath.TrimStart('/');
            // sin-version.json is served from memory; any other name comes from the folder, or
            // gets a 404 if the file is absent.
            byte[]? body = name == "sin-version.json" ? "{\"notas\":\"sin número\"}"u8.ToArray()
                : File.Exists(Path.Combine(Stub, name)) ? File.ReadAllBytes(Path.Combine(Stub, name)) : null;
            c.Response.StatusCode = body == null ? 404 : 200;
            if (body != null) c.Response.OutputStream.Write(body);
            c.Response.Close();
        }
    }

    private static string FindStub()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "update-server"))) dir = dir.Parent!;
        return Path.Combine(dir.FullName, "stubs", "update-server");
    }

    private static void Manifest(string url) => Environment.SetEnvironmentVariable("UPDATE_MANIFEST_URL", url);

    [Fact]
    public async Task A_newer_version_is_found_and_its_installer_downloaded()
    {
        Manifest("http://127.0.0.1:8765/version.json");

        var r = await UpdateService.CheckAsync();

        Assert.True(r.Ok, r.Error);
        Assert.True(r.HasUpdate);
        Assert.Equal(new Version(9, 0, 0), r.Latest);
        Assert.True(r.CanAutoInstall);
        // CheckAsync keeps its result in the static Available.
        Assert.Same(r, UpdateService.Available);

        var installer = await UpdateService.DownloadInstallerAsync(r);
        Assert.Equal(File.ReadAllBytes(Path.Combine(Stub, "instalador.cmd")), File.ReadAllBytes(installer));
        File.Delete(installer);
    }

    [Fact]
    public async Task A_manifest_without_version_is_invalid()
    {
        Manifest("http://127.0.0.1:8765/sin-version.json");
        var r = await UpdateService.CheckAsync();
        Assert.False(r.Ok);
        Assert.Equal("La información de versión no es válida.", r.Error);
    }

    [Fact]
    public async Task No_server_cannot_check()
    {
        // Port 0 lets the system pick a free port; stopping the listener leaves nothing there, so
        // the check can't connect.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Manifest($"http://127.0.0.1:{port}/version.json");

        var r = await UpdateService.CheckAsync();

        Assert.False(r.Ok);
        Assert.StartsWith("No se pudo comprobar (", r.Error);
    }

    public override void Dispose()
    {
        // Clears the variable so later tests don't inherit this manifest.
        Manifest(null!);
        _server.Close();
        base.Dispose();
    }
}
