/*
 * Mutable settings holder; strings default to empty, and minimizing after game start defaults on.
 */
namespace Silently.Launcher.Models;

public sealed class LauncherSettings
{
    public string GameInstallPath { get; set; } = string.Empty;
    public string ServerAddress { get; set; } = string.Empty;
    public bool MinimizeAfterGameStart { get; set; } = true;
}
