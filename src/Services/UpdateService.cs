using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace BeldeRa.Services
{
    // Lo que publica el manifiesto de versión
    [DataContract]
    public sealed class VersionManifest
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "url")] public string Url { get; set; }
        [DataMember(Name = "notas")] public string Notas { get; set; }
        [DataMember(Name = "instalador")] public string Instalador { get; set; }
    }

    public sealed class UpdateCheck
    {
        public bool Ok { get; set; }              // se pudo consultar
        public bool HasUpdate { get; set; }
        public Version Latest { get; set; }
        public string Url { get; set; }
        public string Notas { get; set; }
        public string Error { get; set; }
        public string Instalador { get; set; }     // dirección del instalador, si el manifiesto la da

        // Sin instalador, «Actualizar» abre la página de descarga (Url).
        public bool CanAutoInstall => !string.IsNullOrEmpty(Instalador);
    }

    public static class UpdateService
    {
        // UPDATE_MANIFEST_URL apunta la comprobación a otro servidor (p. ej. uno de prueba en esta máquina).
        public static string ManifestUrl =>
            Environment.GetEnvironmentVariable("UPDATE_MANIFEST_URL") ?? "https://descargas.example/beldera/version.json";
        public const string DownloadPage = "https://descargas.example/beldera";

        public static Version Current
        {
            get
            {
                // .NET Framework guarda la versión como 1.1.0.0; se usan solo tres partes
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
            }
        }

        public static string Format(Version v)
        {
            // Drops a zero build so 1.1.0 prints as "1.1", while 1.1.2 prints as "1.1.2".
            return v.Build <= 0 ? v.ToString(2) : v.ToString(3);
        }

        // La última comprobación, para no repetirla.
        public static UpdateCheck Available { get; private set; }

        public static async Task<UpdateCheck> CheckAsync()
        {
            try
            {
                // TLS 1.2 en máquinas viejas: si no, el https falla en Win7/8
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;

                string json;
                using (var http = new HttpClient())
                {
                    http.Timeout = TimeSpan.FromSeconds(10);
                    http.DefaultRequestHeaders.UserAgent.ParseAdd("BeldeRa/" + Format(Current));
                    // Cada consulta con su propio número o el caché de la CDN la pisa y reporta la versión vieja.
                    json = await http.GetStringAsync(ManifestUrl + "?t=" + DateTime.UtcNow.Ticks).ConfigureAwait(false);
                }

                var m = Parse(json);
                // A missing version field counts as invalid, the same as unparseable text such as
                // "abc".
                if (m == null || !Version.TryParse(m.Version ?? "", out var latest))
                    return new UpdateCheck { Error = "La información de versión no es válida." };

                var r = new UpdateCheck
                {
                    Ok = true,
                    Latest = latest,
                    HasUpdate = latest > Current,
                    Url = string.IsNullOrEmpty(m.Url) ? DownloadPage : m.Url,
                    Notas = m.Notas ?? "",
                    Instalador = m.Instalador
                };
                // Only a check that found a newer version is kept; an up-to-date or failed result
                // clears or leaves this property as it was.
                Available = r.HasUpdate ? r : null;
                return r;
            }
            catch (Exception ex)
            {
                // Mensaje claro, sin la URL ni el nombre del canal que cae.
                return new UpdateCheck { Error = "No se pudo comprobar (" + Describe(ex) + ")." };
            }
        }

        // Baja el instalador a la carpeta temporal y devuelve su ruta; si falla, lanza la excepción.
        public static async Task<string> DownloadInstallerAsync(UpdateCheck r)
        {
            using (var http = new HttpClient())
            {
                http.Timeout = TimeSpan.FromMinutes(5);
                http.DefaultRequestHeaders.UserAgent.ParseAdd("BeldeRa/" + Format(Current));
                byte[] data = await http.GetByteArrayAsync(r.Instalador).ConfigureAwait(false);
                string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(r.Instalador).LocalPath));
                File.WriteAllBytes(path, data);
                return path;
            }
        }

        // Por el shell, para que Windows pueda pedir permiso; si el usuario dice que no, sale una Win32Exception.
        public static void RunInstaller(string path)
        {
            using (System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true })) { }
        }

        private static string Describe(Exception ex)
        {
            // HttpClient signals its 10-second timeout as a TaskCanceledException.
            if (ex is TaskCanceledException) return "sin respuesta del servidor";
            if (ex is HttpRequestException)  return "sin conexión o página no disponible";
            // Parse errors from DataContractJsonSerializer land here and show their own message.
            return ex.Message;
        }

        private static VersionManifest Parse(string json)
        {
            // ReadObject throws on malformed JSON; CheckAsync turns that into an error result.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                var ser = new DataContractJsonSerializer(typeof(VersionManifest));
                return (VersionManifest)ser.ReadObject(ms);
            }
        }
    }
}
