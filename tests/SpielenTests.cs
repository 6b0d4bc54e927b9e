/*
 * Runs install and start end to end against packages that Testumgebung publishes on its local
 * update server. Each test publishes a manifest and zip, installs into a fresh temporary folder
 * through GameInstallService, and checks the result, the files on disk and, where the game starts,
 * its arguments.
 */
using System.IO.Compression;
using Silently.Launcher.Models;
using Silently.Launcher.Services;

namespace Silently.Launcher.Tests;

public class SpielenTests
{
    /// <summary>
    /// Every call makes a new empty temporary folder, so each test starts from a clean install
    /// path.
    /// </summary>
    private static LauncherSettings NeueInstallation() =>
        new() { GameInstallPath = Directory.CreateTempSubdirectory("silently-spiel-").FullName };

    private static void MitSpiel(ZipArchive zip)
    {
        // Survival.exe is copied from the test output folder, so the package holds a program that
        // Starten can run.
        zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, "Survival.exe"), "Survival.exe");
        using var daten = new StreamWriter(zip.CreateEntry("Daten/welt.pak").Open());
        daten.Write("Insel");
    }

    private static Task<GameInstallResult> Installieren(LauncherSettings settings, IProgress<GameInstallProgress>? progress = null) =>
        new GameInstallService().EnsureInstalledAsync(settings, progress);

    private static string Starten(LauncherSettings settings, string adresse)
    {
        settings.ServerAddress = adresse;
        using var spiel = new GameLaunchService().Launch(settings);
        spiel.WaitForExit();
        // Reads the arguments that the started game wrote to argumente.txt; WaitForExit comes
        // first so the file is complete.
        return File.ReadAllText(Path.Combine(settings.GameInstallPath, "argumente.txt")).Trim();
    }

    [Fact]
    public async Task Spielen_installiert_aus_dem_Manifest_und_startet_das_Spiel()
    {
        Testumgebung.Veroeffentlichen("2.3.1", MitSpiel);
        var settings = NeueInstallation();
        var fortschritt = new Mitschrift<GameInstallProgress>();

        var ergebnis = await Installieren(settings, fortschritt);

        Assert.True(ergebnis.Success, ergebnis.Message);
        Assert.Equal(new Version(2, 3, 1), ergebnis.Version);
        Assert.Equal("Insel", File.ReadAllText(Path.Combine(settings.GameInstallPath, "Daten", "welt.pak")));
        Assert.True(File.Exists(Path.Combine(settings.GameInstallPath, ".silently-game.json")));
        // Mitschrift records every report in order, so [^1] is the last report, and it must be 100
        // percent.
        Assert.Equal(100, fortschritt[^1].Percentage);
        // The address is trimmed and placed before -LauncherMode=Online; an empty address leaves
        // only -LauncherMode=Offline.
        Assert.Equal("spiel.example:7777 -LauncherMode=Online", Starten(settings, " spiel.example:7777 "));
        Assert.Equal("-LauncherMode=Offline", Starten(settings, ""));
    }

    [Fact]
    public async Task Mit_aktuellem_Stand_wird_nichts_geladen()
    {
        Testumgebung.Veroeffentlichen("3.0", MitSpiel);
        var settings = NeueInstallation();
        await Installieren(settings);
        // With the package gone from the server, the second install can only succeed if it treats
        // the installed 3.0 as current and downloads nothing.
        File.Delete(Testumgebung.PaketPfad);

        var ergebnis = await Installieren(settings);

        Assert.True(ergebnis.Success, ergebnis.Message);
        Assert.Equal(new Version(3, 0), ergebnis.Version);
    }

    [Fact]
    public async Task Falsche_Pruefsumme_scheitert_und_behaelt_kein_Archiv()
    {
        // This hash does not match the package, so the install fails; the downloaded
        // Silently-4.0.zip must be deleted and nothing extracted.
        Testumgebung.Veroeffentlichen("4.0", MitSpiel, sha256: new string('0', 64));
        var settings = NeueInstallation();

        Assert.False((await Installieren(settings)).Success);
        Assert.False(File.Exists(Path.Combine(LauncherSettingsStore.SettingsDirectory, "downloads", "Silently-4.0.zip")));
        Assert.Empty(Directory.EnumerateFileSystemEntries(settings.GameInstallPath));
    }

    [Fact]
    public async Task Eintrag_ausserhalb_des_Ziels_wird_abgewiesen()
    {
        Testumgebung.Veroeffentlichen("5.0", zip =>
        {
            MitSpiel(zip);
            // An entry named ../x points above the install folder; the install must throw and
            // leave the folder empty, Survival.exe included.
            zip.CreateEntry("../x");
        });
        var settings = NeueInstallation();

        await Assert.ThrowsAsync<InvalidDataException>(() => Installieren(settings));
        Assert.Empty(Directory.EnumerateFileSystemEntries(settings.GameInstallPath));
    }

    [Fact]
    public async Task Paket_ohne_Spiel_scheitert()
    {
        Testumgebung.Veroeffentlichen("6.0", zip => zip.CreateEntry("Daten/welt.pak"));
        var settings = NeueInstallation();

        Assert.False((await Installieren(settings)).Success);
        Assert.Empty(Directory.EnumerateFileSystemEntries(settings.GameInstallPath));
    }

    [Fact]
    public async Task Ohne_Manifest_startet_nur_ein_vorhandenes_Spiel()
    {
        File.Delete(Testumgebung.ManifestPfad);
        var settings = NeueInstallation();
        // Without a manifest, an empty folder fails, but once Survival.exe exists the install
        // succeeds with no version.
        Assert.False((await Installieren(settings)).Success);

        File.WriteAllText(Path.Combine(settings.GameInstallPath, "Survival.exe"), "");
        var ergebnis = await Installieren(settings);

        Assert.True(ergebnis.Success, ergebnis.Message);
        Assert.Null(ergebnis.Version);
    }

    [Fact]
    public void Start_ohne_Spiel_meldet_fehlende_Datei() =>
        Assert.Throws<FileNotFoundException>(() => new GameLaunchService().Launch(NeueInstallation()));

    [Fact]
    public void Serveradresse_laesst_nur_Name_oder_IP_mit_Port_durch()
    {
        Assert.Equal("spiel.example", GameLaunchService.SaubereAdresse("  spiel.example "));
        Assert.Equal("127.0.0.1:7777", GameLaunchService.SaubereAdresse("127.0.0.1:7777"));
        // Null, blank, 101-character, space-containing, quoted and dash-leading input all come
        // back as an empty string.
        foreach (var eingabe in new[] { null, " ", new string('a', 101), "spiel example", "\"spiel\"", "-x" })
            Assert.Equal(string.Empty, GameLaunchService.SaubereAdresse(eingabe));
    }
}
