using System.Globalization;
using System.Text;
using Xunit;

// Las pruebas cambian variables de entorno del proceso (carpetas de datos y temporales, servidor
// de actualizaciones): corren una tras otra.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeldeRa.Tests;

/// <summary>Carpeta temporal propia de una prueba, y el entorno que la app lee al arrancar.</summary>
public abstract class TestEnv : IDisposable
{
    protected readonly string Dir = Directory.CreateTempSubdirectory("app-tests-").FullName;

    protected TestEnv()
    {
        // Como App.OnStartup: las consolas responden en la página OEM.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        // %APPDATA% de la app en Linux.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Dir);
    }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(Dir, true);
    }
}
