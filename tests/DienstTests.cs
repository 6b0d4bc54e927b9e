/*
 * Tests the services that work without installing the game: file verification of the game's
 * folder, the launcher update check against the test server's manifest, and saving and loading
 * settings.
 */
using Silently.Launcher.Models;
using Silently.Launcher.Services;

namespace Silently.Launcher.Tests;

public class DienstTests
{
    [Fact]
    public async Task Dateien_pruefen_zaehlt_Dateien_und_Bytes_ohne_Saved_Logs_Crashes()
    {
        var ordner = Directory.CreateTempSubdirectory("silently-pruefen-").FullName;
        // Survival.exe holds 5 bytes and welt.pak 3, so the expected totals are 2 files and 8
        // bytes; the x.txt files under Daten/Saved, Daten/Logs and Daten/Crashes must not be
        // counted.
        File.WriteAllText(Path.Combine(ordner, "Survival.exe"), "12345");
        File.WriteAllText(Path.Combine(ordner, "welt.pak"), "123");
        foreach (var ausgelassen in new[] { "Saved", "Logs", "Crashes" })
        {
            Directory.CreateDirectory(Path.Combine(ordner, "Daten", ausgelassen));
            File.WriteAllText(Path.Combine(ordner, "Daten", ausgelassen, "x.txt"), "nicht gezählt");
        }

        // VerifyAsync is given the executable's path, and it counts welt.pak too, so it checks the
        // whole folder that holds the executable.
        var ergebnis = await new LocalFileVerificationService().VerifyAsync(
            Path.Combine(ordner, "Survival.exe"), null, CancellationToken.None);

        Assert.True(ergebnis.Success);
        Assert.Equal(2, ergebnis.FileCount);
        Assert.Equal(8, ergebnis.TotalBytes);
    }

    [Fact]
    public async Task Dateien_pruefen_ohne_Spiel_oder_nach_Abbruch()
    {
        var ordner = Directory.CreateTempSubdirectory("silently-pruefen-").FullName;
        var spiel = Path.Combine(ordner, "Survival.exe");
        var pruefung = new LocalFileVerificationService();
        // With no Survival.exe present, the check reports failure instead of throwing.
        Assert.False((await pruefung.VerifyAsync(spiel, null, CancellationToken.None)).Success);

        File.WriteAllText(spiel, "12345");
        // A token that is already cancelled must end the check with OperationCanceledException or
        // a subtype, even when the game exists.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => pruefung.VerifyAsync(spiel, null, new CancellationToken(true)));
    }

    [Theory]
    [InlineData("99.0", "Neuer Launcher verfügbar")]
    [InlineData("1.0.0.0", "Launcher ist aktuell")]
    [InlineData(null, "Update-Server nicht erreichbar")]
    public async Task Update_Pruefung_vergleicht_die_Launcher_Version(string? version, string titel)
    {
        // Without a manifest the test server answers 404, which is the null case; File.Delete does
        // not throw when the file is already gone.
        File.Delete(Testumgebung.ManifestPfad);
        if (version is not null)
            File.WriteAllText(Testumgebung.ManifestPfad, $$"""{"version":"{{version}}"}""");

        Assert.Equal(titel, (await new UpdateCheckService().CheckAsync()).Title);
    }

    [Fact]
    public void Einstellungen_werden_gespeichert_und_geladen()
    {
        // MinimizeAfterGameStart is saved as false because its default is true, so a load that
        // fell back to defaults would fail the comparison.
        LauncherSettingsStore.Save(new LauncherSettings
        {
            GameInstallPath = "/spiele/silently",
            ServerAddress = "spiel.example:7777",
            MinimizeAfterGameStart = false,
        });

        var geladen = LauncherSettingsStore.Load();

        Assert.Equal(
            ("/spiele/silently", "spiel.example:7777", false),
            (geladen.GameInstallPath, geladen.ServerAddress, geladen.MinimizeAfterGameStart));
    }

    [Fact]
    public void Unlesbare_Einstellungen_geben_die_Vorgaben()
    {
        Directory.CreateDirectory(LauncherSettingsStore.SettingsDirectory);
        // Load must return the defaults for this broken JSON instead of throwing.
        File.WriteAllText(LauncherSettingsStore.SettingsPath, "{kaputt");

        var geladen = LauncherSettingsStore.Load();

        Assert.Equal(("", "", true), (geladen.GameInstallPath, geladen.ServerAddress, geladen.MinimizeAfterGameStart));
    }
}
