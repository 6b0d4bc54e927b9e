/*
 * Compares the launcher's own assembly version with the top-level version in the manifest and
 * returns a title and detail text for display, which also name the game version the server lists.
 * The manifest is read through GameInstallService.GetManifestAsync with a six-second limit, and
 * network, timeout, JSON or empty-manifest failures give a "server unreachable" result instead of
 * an exception.
 */
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Text.Json;

namespace Silently.Launcher.Services;

public sealed record UpdateCheckResult(string Title, string Detail);

public sealed class UpdateCheckService
{
    /// <summary>
    /// Without an assembly version this falls back to 0.0.0, so any parsable version in the
    /// manifest counts as newer.
    /// </summary>
    public static Version InstallierteVersion =>
        Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public async Task<UpdateCheckResult> CheckAsync(CancellationToken abbruch = default)
    {
        if (string.IsNullOrWhiteSpace(LauncherKonfiguration.ManifestUrl))
        {
            return new UpdateCheckResult(
                "Keine Update-Quelle eingerichtet",
                "Gespielt wird, was im Installationsordner liegt.");
        }

        try
        {
            // Cancelled either by the caller or after six seconds; both raise
            // OperationCanceledException, which the filter below turns into the unreachable
            // result.
            using var grenze = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            grenze.CancelAfter(TimeSpan.FromSeconds(6));
            var manifest = await GameInstallService.GetManifestAsync(grenze.Token);
            var spiel = manifest.Game is null
                ? "Der Server nennt noch kein Spielpaket."
                : $"Spielversion auf dem Server: {manifest.Game.Version}";

            return Version.TryParse(manifest.Version, out var verfuegbar) && verfuegbar > InstallierteVersion
                ? new UpdateCheckResult(
                    "Neuer Launcher verfügbar",
                    $"Version {verfuegbar} ist verfügbar (installiert: {InstallierteVersion.ToString(3)}). {spiel}")
                : new UpdateCheckResult("Launcher ist aktuell", spiel);
        }
        catch (Exception exception) when (
            exception is HttpRequestException or OperationCanceledException or JsonException or InvalidDataException)
        {
            return new UpdateCheckResult(
                "Update-Server nicht erreichbar",
                "Gespielt wird mit der installierten Version.");
        }
    }
}
