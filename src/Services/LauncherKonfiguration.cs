using System.IO;
using System.Text.Json;

namespace Silently.Launcher.Services;

// Eine Quelle für alles, was der Launcher von draußen bezieht — liegt in
// appsettings.json neben der Programmdatei. Fehlt ein Wert, greift der
// eingebaute Ersatz, damit der Launcher immer benutzbar bleibt.
public static class LauncherKonfiguration
{
    private static JsonElement? _wurzel;

    private static JsonElement Wurzel()
    {
        // The file is read once; later changes to it take effect only after a restart.
        if (_wurzel is not null) return _wurzel.Value;
        try
        {
            var pfad = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            using var dokument = JsonDocument.Parse(File.Exists(pfad) ? File.ReadAllText(pfad) : "{}");
            // The root is cloned because the document is disposed when this block ends.
            _wurzel = dokument.RootElement.Clone();
        }
        catch
        {
            using var dokument = JsonDocument.Parse("{}");
            _wurzel = dokument.RootElement.Clone();
        }
        return _wurzel.Value;
    }

    private static string Text(string name, string ersatz)
    {
        // A blank value counts as missing and also falls back.
        if (Wurzel().TryGetProperty(name, out var wert) && !string.IsNullOrWhiteSpace(wert.GetString()))
            return wert.GetString()!;
        return ersatz;
    }

    public static string SpielDatei => Text("gameExecutableName", "Survival.exe");

    // Leer: kein Herunterladen, nur vorhandene Dateien prüfen.
    public static string ManifestUrl => Text("updateManifestUrl", string.Empty);

    // Leer: nur über Eingabe.
    public static string StandardServer => Text("defaultServer", string.Empty);
}
