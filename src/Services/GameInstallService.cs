/*
 * Makes sure a playable game executable is in the configured install folder, and downloads, checks
 * and unpacks the zip package named by a remote manifest when the installed version recorded on
 * disk differs. EnsureInstalledAsync reads the manifest through GetManifestAsync. It falls back to
 * the executable already on disk when no manifest URL is set, the server cannot be reached or the
 * manifest has no usable package. Otherwise it streams the archive into the settings directory,
 * compares its SHA-256 with the manifest, extracts it into a staging subfolder, copies that over
 * the install folder and writes a JSON version marker. IstAktuell reads that marker on later calls
 * so that a matching version skips the download.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Silently.Launcher.Models;

namespace Silently.Launcher.Services;

public sealed record GameInstallProgress(string Message, double Percentage);

public sealed record GameInstallResult(
    bool Success,
    string? ExecutablePath,
    string Message,
    Version? Version)
{
    public static GameInstallResult Ready(string datei, Version? version) =>
        new(true, datei, "Spiel ist bereit", version);

    public static GameInstallResult Failed(string meldung) =>
        new(false, null, meldung, null);
}

public sealed record GamePackage(
    string Version,
    string PackageUrl,
    string Sha256,
    string ExecutablePath = "Survival.exe");

public sealed record GameManifest(string Version, GamePackage? Game);

public sealed class GameInstallService
{
    /// <summary>
    /// One static client serves both the manifest request and the package download.
    /// </summary>
    private static readonly HttpClient Client = new()
    {
        Timeout = TimeSpan.FromMinutes(60),
    };

    /// <summary>
    /// Marker file in the install folder that holds the installed version as JSON; it is written
    /// after a successful copy and read by IstAktuell.
    /// </summary>
    private const string StandDatei = ".silently-game.json";

    public async Task<GameInstallResult> EnsureInstalledAsync(
        LauncherSettings settings,
        IProgress<GameInstallProgress>? progress,
        CancellationToken abbruch = default)
    {
        if (string.IsNullOrWhiteSpace(settings.GameInstallPath))
        {
            return GameInstallResult.Failed("Bitte zuerst einen Installationsordner auswählen.");
        }

        // The configured file name is used only on the fallback paths; once a valid manifest
        // exists, the executable path comes from manifest.Game.ExecutablePath instead, and the two
        // can differ.
        var spielDatei = Path.Combine(settings.GameInstallPath, LauncherKonfiguration.SpielDatei);
        if (string.IsNullOrWhiteSpace(LauncherKonfiguration.ManifestUrl))
        {
            return File.Exists(spielDatei)
                ? GameInstallResult.Ready(spielDatei, null)
                : GameInstallResult.Failed($"Im Installationsordner liegt keine {LauncherKonfiguration.SpielDatei}. Wähle unter Einstellungen den Ordner mit dem Spiel.");
        }

        GameManifest manifest;
        try
        {
            manifest = await GetManifestAsync(abbruch);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException)
        {
            // Network errors, timeouts, malformed JSON and an empty manifest all fall back to the
            // existing file; any other exception propagates to the caller.
            return File.Exists(spielDatei)
                ? GameInstallResult.Ready(spielDatei, null)
                : GameInstallResult.Failed("Der Update-Server ist nicht erreichbar und das Spiel ist noch nicht installiert.");
        }

        // The version must pass Version.TryParse: "1.4.0" is accepted, but "1.4-beta" is not and
        // leads to the fallback.
        if (manifest.Game is null ||
            !Version.TryParse(manifest.Game.Version, out var version) ||
            string.IsNullOrWhiteSpace(manifest.Game.PackageUrl) ||
            string.IsNullOrWhiteSpace(manifest.Game.Sha256))
        {
            // Ohne veröffentlichten Build spielt der Launcher die aktuell auf der
            // Festplatte stehende Datei, statt die Spielkomponente aus Versehen
            // komplett zu blockieren.
            return File.Exists(spielDatei)
                ? GameInstallResult.Ready(spielDatei, null)
                : GameInstallResult.Failed("Der Server stellt noch kein gültiges Spielpaket bereit.");
        }

        var ziel = Path.Combine(settings.GameInstallPath, manifest.Game.ExecutablePath);
        // A reinstall is skipped only when both the executable and a marker with the same version
        // exist; a missing or unreadable marker forces a full download even if the executable is
        // present.
        if (File.Exists(ziel) && IstAktuell(settings.GameInstallPath, version))
        {
            return GameInstallResult.Ready(ziel, version);
        }

        Directory.CreateDirectory(settings.GameInstallPath);
        // The archive lives outside the install folder and is named after the version, e.g.
        // version 1.4.0 gives downloads/Silently-1.4.0.zip.
        var archiv = Path.Combine(
            LauncherSettingsStore.SettingsDirectory,
            "downloads",
            $"Silently-{version}.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(archiv)!);

        progress?.Report(new GameInstallProgress("Spieldaten werden heruntergeladen …", 0));
        // HTTP errors and cancellation during the download are not caught here and reach the
        // caller.
        await LadeArchivAsync(manifest.Game.PackageUrl, archiv, progress, abbruch);

        progress?.Report(new GameInstallProgress("Download wird geprüft …", 92));
        string pruefsumme;
        await using (var strom = File.OpenRead(archiv))
        {
            var hash = await SHA256.HashDataAsync(strom, abbruch);
            // Convert.ToHexString produces uppercase hex, so the case-insensitive comparison below
            // also accepts a lowercase hash in the manifest.
            pruefsumme = Convert.ToHexString(hash);
        }

        if (!pruefsumme.Equals(manifest.Game.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Deleting the rejected archive means the next attempt downloads it again.
            File.Delete(archiv);
            return GameInstallResult.Failed("Die Sicherheitsprüfung des Spiel-Downloads ist fehlgeschlagen.");
        }

        // Erst in einen Zwischenordner entpacken, die neue Version validieren und
        // dann Datei für Datei ersetzen.
        var zwischen = Path.Combine(settings.GameInstallPath, $".silently-install-{Guid.NewGuid():N}");
        try
        {
            progress?.Report(new GameInstallProgress("Spieldaten werden installiert …", 94));
            // A path that escapes the staging folder throws InvalidDataException here; the finally
            // block still removes the staging folder.
            EntpackeSicher(archiv, zwischen);

            // This check runs before anything in the install folder is touched, so a package
            // without the executable leaves the current installation as it is.
            if (!File.Exists(Path.Combine(zwischen, manifest.Game.ExecutablePath)))
            {
                return GameInstallResult.Failed($"Das Spielpaket enthält die erwartete {manifest.Game.ExecutablePath} nicht.");
            }

            // Files are overwritten but never deleted, so files missing from the new package stay
            // in the install folder. The marker is written only after the copy, so an interrupted
            // copy keeps the old version number and triggers a reinstall.
            KopiereOrdner(zwischen, settings.GameInstallPath);

            var stand = new InstallierterStand(version.ToString());
            await File.WriteAllTextAsync(
                Path.Combine(settings.GameInstallPath, StandDatei),
                JsonSerializer.Serialize(stand),
                abbruch);
            File.Delete(archiv);

            progress?.Report(new GameInstallProgress("Spiel ist bereit", 100));
            return GameInstallResult.Ready(ziel, version);
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so staging folders do
            // not pile up in the install folder.
            if (Directory.Exists(zwischen))
            {
                Directory.Delete(zwischen, true);
            }
        }
    }

    public static async Task<GameManifest> GetManifestAsync(CancellationToken abbruch)
    {
        // Also used by UpdateCheckService with its own shorter deadline. A non-success status
        // throws HttpRequestException.
        using var antwort = await Client.GetAsync(LauncherKonfiguration.ManifestUrl, abbruch);
        antwort.EnsureSuccessStatusCode();
        await using var strom = await antwort.Content.ReadAsStreamAsync(abbruch);
        var manifest = await JsonSerializer.DeserializeAsync<GameManifest>(
            strom,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true },
            abbruch);
        // A JSON body of null deserializes to null; turning that into InvalidDataException lets
        // the callers' exception filters catch it.
        return manifest ?? throw new InvalidDataException("Das Manifest ist leer oder ungültig.");
    }

    private static async Task LadeArchivAsync(
        string url,
        string archiv,
        IProgress<GameInstallProgress>? progress,
        CancellationToken abbruch)
    {
        // Data goes to a .part file that is renamed only after the stream ends, so the .zip name
        // always means a complete download; a leftover .part from an aborted run is discarded.
        var teil = archiv + ".part";
        if (File.Exists(teil))
        {
            File.Delete(teil);
        }

        // ResponseHeadersRead lets the body be streamed in 1 MB chunks instead of being buffered
        // in memory as a whole.
        using var antwort = await Client.GetAsync(
            url,
            HttpCompletionOption.ResponseHeadersRead,
            abbruch);
        antwort.EnsureSuccessStatusCode();
        var gesamt = antwort.Content.Headers.ContentLength;
        await using (var ein = await antwort.Content.ReadAsStreamAsync(abbruch))
        await using (var aus = new FileStream(
            teil,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            1024 * 1024,
            FileOptions.Asynchronous))
        {
            var puffer = new byte[1024 * 1024];
            long geschrieben = 0;
            int gelesen;
            while ((gelesen = await ein.ReadAsync(puffer, abbruch)) > 0)
            {
                await aus.WriteAsync(puffer.AsMemory(0, gelesen), abbruch);
                geschrieben += gelesen;
                // Download progress is scaled to 0–90 and leaves room for the later steps: 50 MB
                // of 200 MB gives 22.5. Without a Content-Length it stays at 0, and Math.Min caps
                // it if more bytes arrive than announced.
                var anteil = gesamt is > 0
                    ? Math.Min(90d, geschrieben * 90d / gesamt.Value)
                    : 0d;
                // Integer division shows whole megabytes, so 1.5 MB is shown as 1.
                progress?.Report(new GameInstallProgress(
                    $"Spieldaten werden heruntergeladen … {geschrieben / 1048576:N0} MB",
                    anteil));
            }
        }
        // Overwriting replaces an archive of the same version left by an earlier attempt.
        File.Move(teil, archiv, true);
    }

    private static void EntpackeSicher(string archiv, string ziel)
    {
        using var zip = ZipFile.OpenRead(archiv);
        // The trailing separator stops a sibling such as "game2" from passing the prefix test for
        // "game"; added before GetFullPath, a drive root keeps a single one.
        var vollerPfad = Path.GetFullPath(ziel + Path.DirectorySeparatorChar);
        foreach (var eintrag in zip.Entries)
        {
            // Gegen Zip-Slip: kein Eintrag darf außerhalb des Ziels landen.
            var pfad = Path.GetFullPath(Path.Combine(ziel, eintrag.FullName));
            // An entry such as "../x.dll" resolves outside the target and aborts the extraction
            // before it is written, although earlier entries may already be on disk in the staging
            // folder.
            if (!pfad.StartsWith(vollerPfad, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Das Spielpaket enthält einen ungültigen Pfad.");
            }

            // An entry with an empty Name is a directory entry whose FullName ends in a slash, so
            // only the folder is created.
            if (string.IsNullOrEmpty(eintrag.Name))
            {
                Directory.CreateDirectory(pfad);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            eintrag.ExtractToFile(pfad, true);
        }
    }

    private static void KopiereOrdner(string quelle, string ziel)
    {
        // Creating the directories first also keeps the package's empty folders and gives every
        // copied file an existing parent folder.
        foreach (var ordner in Directory.EnumerateDirectories(quelle, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(Path.Combine(ziel, Path.GetRelativePath(quelle, ordner)));
        }
        foreach (var datei in Directory.EnumerateFiles(quelle, "*", SearchOption.AllDirectories))
        {
            var zielDatei = Path.Combine(ziel, Path.GetRelativePath(quelle, datei));
            File.Copy(datei, zielDatei, true);
        }
    }

    private static bool IstAktuell(string wurzel, Version version)
    {
        try
        {
            // Any failure, such as a missing marker or invalid JSON, is treated as not current,
            // which leads to a reinstall.
            var stand = JsonSerializer.Deserialize<InstallierterStand>(
                File.ReadAllText(Path.Combine(wurzel, StandDatei)));
            // Version equality compares every component, so a marker with "1.2" does not match a
            // manifest with "1.2.0" and triggers a reinstall.
            return stand is not null && Version.TryParse(stand.Version, out var installiert) && installiert == version;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Serialized as {"Version":"1.4.0"} in the marker file.
    /// </summary>
    private sealed record InstallierterStand(string Version);
}
