/*
 * Finds the game executable from the install folder and the configured file name, and starts it
 * with a command line built from the server address. SaubereAdresse is static and is also used by
 * the main window for display and validation. This keeps the target shown to the user equal to the
 * argument the game receives.
 */
using System.Diagnostics;
using System.IO;
using Silently.Launcher.Models;

namespace Silently.Launcher.Services;

public sealed class GameLaunchService
{
    /// <summary>
    /// Returns an empty string when no folder is set; File.Exists returns false for that, so
    /// CanLaunch returns false.
    /// </summary>
    public string GetExecutablePath(LauncherSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(settings.GameInstallPath))
            return Path.Combine(settings.GameInstallPath, LauncherKonfiguration.SpielDatei);

        return string.Empty;
    }

    public bool CanLaunch(LauncherSettings settings) => File.Exists(GetExecutablePath(settings));

    public Process Launch(LauncherSettings settings)
    {
        var executablePath = GetExecutablePath(settings);
        if (!File.Exists(executablePath))
            throw new FileNotFoundException($"{LauncherKonfiguration.SpielDatei} wurde im Installationsordner nicht gefunden.");

        // Made absolute so that a relative install folder still gives an absolute working
        // directory.
        executablePath = Path.GetFullPath(executablePath);
        var adresse = SaubereAdresse(settings.ServerAddress);

        // An address such as "host:7777" becomes "host:7777 -LauncherMode=Online"; an empty or
        // rejected address starts the game in offline mode.
        var startInfo = new ProcessStartInfo
        {
            FileName = executablePath,
            WorkingDirectory = Path.GetDirectoryName(executablePath),
            UseShellExecute = true,
            Arguments = string.IsNullOrEmpty(adresse)
                ? "-LauncherMode=Offline"
                : $"{adresse} -LauncherMode=Online"
        };

        return Process.Start(startInfo)
            ?? throw new InvalidOperationException("Das Spiel konnte nicht gestartet werden.");
    }

    // Nur Name oder IP mit optionalem :Port, als ein einzelnes Startargument weitergereicht.
    // Damit kann keine zweite Option untergeschoben werden.
    public static string SaubereAdresse(string? eingabe)
    {
        var text = (eingabe ?? string.Empty).Trim();
        if (text.Length == 0 || text.Length > 100) return string.Empty;

        foreach (var zeichen in text)
        {
            // IsAsciiLetterOrDigit also rejects non-ASCII letters, so internationalized names fail
            // here.
            if (!(char.IsAsciiLetterOrDigit(zeichen) || zeichen == '-' || zeichen == '.' || zeichen == ':'))
                return string.Empty;
        }

        // A leading dash would look like an option to the game, so it is rejected even though
        // every character is allowed.
        return text.StartsWith('-') ? string.Empty : text;
    }
}
