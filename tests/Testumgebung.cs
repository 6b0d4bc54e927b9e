using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Silently.Launcher.Services;

// All tests share one update server and one settings folder.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Silently.Launcher.Tests;

// Serves the files that the tests write, at the loopback address that updateManifestUrl in the
// tests' appsettings.json names, and keeps the launcher's settings in a temporary folder.
internal static class Testumgebung
{
    public static readonly string Ordner = Directory.CreateTempSubdirectory("silently-server-").FullName;

    public static string Basis => new Uri(LauncherKonfiguration.ManifestUrl).GetLeftPart(UriPartial.Authority) + "/";

    public static string ManifestPfad => Path.Combine(Ordner, Path.GetFileName(LauncherKonfiguration.ManifestUrl));

    public static string PaketPfad => Path.Combine(Ordner, "paket.zip");

    [ModuleInitializer]
    internal static void Starten()
    {
        // GetFolderPath gives "" for a folder that does not exist, so the folder is made first.
        Environment.SetEnvironmentVariable(
            "XDG_DATA_HOME", Directory.CreateTempSubdirectory("silently-daten-").FullName);
        var server = new HttpListener();
        server.Prefixes.Add(Basis);
        server.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var kontext = await server.GetContextAsync();
                var datei = Path.Combine(Ordner, kontext.Request.Url!.AbsolutePath.TrimStart('/'));
                if (File.Exists(datei))
                {
                    var inhalt = File.ReadAllBytes(datei);
                    kontext.Response.ContentLength64 = inhalt.Length;
                    kontext.Response.OutputStream.Write(inhalt);
                }
                else
                {
                    kontext.Response.StatusCode = 404;
                }
                kontext.Response.Close();
            }
        });
    }

    // Writes a package and the manifest that names it, with the package's own hash unless one is given.
    public static void Veroeffentlichen(string spielVersion, Action<ZipArchive> inhalt, string? sha256 = null)
    {
        File.Delete(PaketPfad);
        using (var zip = ZipFile.Open(PaketPfad, ZipArchiveMode.Create)) inhalt(zip);
        var game = new
        {
            version = spielVersion,
            packageUrl = Basis + Path.GetFileName(PaketPfad),
            sha256 = sha256 ?? Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(PaketPfad))),
        };
        File.WriteAllText(ManifestPfad, JsonSerializer.Serialize(new { version = "0.1", game }));
    }
}

internal sealed class Mitschrift<T> : List<T>, IProgress<T>
{
    public void Report(T wert) => Add(wert);
}
