/*
 * The launcher's main window. It shares one settings object with every handler, and each change to
 * that object is saved through LauncherSettingsStore, followed by ZustandZeigen to refresh the
 * shown target and status. Play first applies the address field, then awaits the install check,
 * then starts the game. The file check runs separately with its own cancellation. The update check
 * runs once, after the window has loaded.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Silently.Launcher.Models;
using Silently.Launcher.Services;

namespace Silently.Launcher;

public partial class MainWindow : Window
{
    private readonly GameLaunchService _start = new();
    private readonly GameInstallService _installation = new();
    private readonly LocalFileVerificationService _pruefung = new();
    private readonly UpdateCheckService _update = new();
    private readonly LauncherSettings _settings;
    /// <summary>
    /// Token source of the running file check; each new check replaces it, and the close button
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _pruefAbbruch;
    /// <summary>
    /// True while a Play click is being handled, so repeated clicks are ignored until it finishes.
    /// </summary>
    private bool _beschaeftigt;

    /// <summary>
    /// The settings object passed in is changed in place and saved from several handlers, so it is
    /// the single current state.
    /// </summary>
    public MainWindow(LauncherSettings settings)
    {
        _settings = settings;

        // Die Standard-Server-Adresse kommt aus appsettings.json.
        // Eine vom Nutzer eingegebene Adresse hat Vorrang.
        if (string.IsNullOrWhiteSpace(_settings.ServerAddress)
            && !string.IsNullOrWhiteSpace(LauncherKonfiguration.StandardServer))
        {
            _settings.ServerAddress = LauncherKonfiguration.StandardServer;
        }

        // Findet der Launcher das Spiel neben sich, wird der Ordner vorgeschlagen,
        // statt erst Einstellungen zu verlangen. Änderbar.
        if (string.IsNullOrWhiteSpace(_settings.GameInstallPath)
            && File.Exists(Path.Combine(AppContext.BaseDirectory, LauncherKonfiguration.SpielDatei)))
        {
            // Trimmed to the same form that saving from the settings panel produces, because
            // BaseDirectory usually ends with a separator.
            _settings.GameInstallPath = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
        }

        // The defaults are filled in first, so the controls read below already show them.
        InitializeComponent();
        // A missing or unreadable image only leaves the background empty; it does not stop the
        // window.
        try
        {
            Hintergrund.Source = new BitmapImage(new Uri(
                "pack://application:,,,/Assets/hintergrund.jpg"));
        }
        catch
        {
        }
        ServerFeld.Text = _settings.ServerAddress;
        // ToString(3) shows three parts, e.g. 1.2.3.
        LauncherVersion.Text = "Launcher " + UpdateCheckService.InstallierteVersion.ToString(3);
        ZustandZeigen();

        // Awaited after loading, so a slow check does not delay the window; only the two text
        // fields receive the result.
        Loaded += async (_, _) =>
        {
            var stand = await _update.CheckAsync();
            UpdateTitel.Text = stand.Title;
            UpdateText.Text = stand.Detail;
        };
    }

    private void Kopf_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button to be down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed)
            DragMove();
    }

    private void Minimieren_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    private void Schliessen_Click(object sender, RoutedEventArgs e)
    {
        // Cancels a running file check before the window closes.
        _pruefAbbruch?.Cancel();
        Close();
    }

    // Stets sichtbar: mit welcher Adresse „Spielen" verbindet.
    private void ZustandZeigen()
    {
        // Uses the same cleaned form that Launch passes to the game, so the shown target matches
        // the real argument; an empty result means offline play.
        var adresse = GameLaunchService.SaubereAdresse(_settings.ServerAddress);
        ZielText.Text = string.IsNullOrEmpty(adresse) ? "Allein auf der Insel" : $"Verbindet mit {adresse}";

        if (string.IsNullOrWhiteSpace(_settings.GameInstallPath))
        {
            StatusTitel.Text = "Einrichtung nötig";
            StatusText.Text = "Bitte unter Einstellungen den Installationsordner wählen.";
        }
        else if (_start.CanLaunch(_settings))
        {
            StatusTitel.Text = "Spiel bereit";
            StatusText.Text = _settings.GameInstallPath;
        }
        else
        {
            // The executable is missing here; with a manifest URL configured it is expected to be
            // fetched on Play, otherwise it is reported as not found.
            StatusTitel.Text = string.IsNullOrWhiteSpace(LauncherKonfiguration.ManifestUrl)
                ? "Spiel nicht gefunden"
                : "Spiel wird beim ersten Start geladen";
            StatusText.Text = _settings.GameInstallPath;
        }
    }

    private void ServerFeld_LostFocus(object sender, RoutedEventArgs e) => ServerUebernehmen();

    /// <summary>
    /// Returns false only when text was typed but rejected, and then leaves the stored address
    /// unchanged. Empty input is accepted and clears the address, e.g. "a b" fails while ""
    /// switches to offline. Settings are saved only when the value actually changes.
    /// </summary>
    private bool ServerUebernehmen()
    {
        var eingabe = ServerFeld.Text.Trim();
        var adresse = GameLaunchService.SaubereAdresse(eingabe);
        if (eingabe.Length > 0 && adresse.Length == 0)
        {
            ServerHinweis.Text = "Diese Adresse ist nicht gültig. Erlaubt sind Name oder IP, auf Wunsch mit :Port.";
            return false;
        }
        ServerHinweis.Text = "Mit Adresse verbindet sich das Spiel beim Start gleich mit diesem Server.";
        if (_settings.ServerAddress != adresse)
        {
            _settings.ServerAddress = adresse;
            LauncherSettingsStore.Save(_settings);
        }
        ZustandZeigen();
        return true;
    }

    private async void Spielen_Click(object sender, RoutedEventArgs e)
    {
        // Applies the address field first, so an address typed without leaving the field is still
        // used; an invalid address stops the start.
        if (_beschaeftigt || !ServerUebernehmen()) return;
        if (string.IsNullOrWhiteSpace(_settings.GameInstallPath))
        {
            EinstellungenOeffnen();
            return;
        }

        // Set before the first await and reset in finally, so the guard holds for the whole
        // asynchronous run.
        _beschaeftigt = true;
        SpielenKnopf.IsEnabled = false;
        try
        {
            StatusTitel.Text = "Spiel wird geprüft …";
            // A Progress created on the UI thread posts its reports back to that thread, so the
            // callback may update controls directly.
            var fortschritt = new Progress<GameInstallProgress>(wert =>
            {
                Fortschritt.Value = wert.Percentage;
                StatusText.Text = wert.Message;
            });
            var ergebnis = await _installation.EnsureInstalledAsync(_settings, fortschritt);
            if (!ergebnis.Success)
            {
                StatusTitel.Text = "Spiel nicht bereit";
                StatusText.Text = ergebnis.Message;
                return;
            }

            // Launch throws if the executable is missing or the process cannot start; the catch
            // below shows that message.
            _start.Launch(_settings);
            Fortschritt.Value = 0;
            StatusTitel.Text = "SILENTLY wurde gestartet";
            // With version 1.4 this reads "Version 1.4 · " followed by the target line shown
            // above.
            StatusText.Text = ergebnis.Version is null
                ? ZielText.Text
                : $"Version {ergebnis.Version} · {ZielText.Text}";
            if (_settings.MinimizeAfterGameStart)
                WindowState = WindowState.Minimized;
        }
        catch (Exception ex)
        {
            StatusTitel.Text = "Start fehlgeschlagen";
            StatusText.Text = ex.Message;
        }
        finally
        {
            _beschaeftigt = false;
            SpielenKnopf.IsEnabled = true;
        }
    }

    private async void Pruefen_Click(object sender, RoutedEventArgs e)
    {
        // An empty install folder gives an empty path, which File.Exists rejects, so the settings
        // panel opens instead.
        var exe = _start.GetExecutablePath(_settings);
        if (!File.Exists(exe))
        {
            EinstellungenOeffnen();
            return;
        }

        // A check that is still running is cancelled before the new one starts.
        _pruefAbbruch?.Cancel();
        _pruefAbbruch = new CancellationTokenSource();
        StatusTitel.Text = "Dateien werden geprüft …";
        var fortschritt = new Progress<VerificationProgress>(wert =>
        {
            Fortschritt.Value = wert.Percentage;
            StatusText.Text = wert.CurrentFile;
        });

        try
        {
            var ergebnis = await _pruefung.VerifyAsync(exe, fortschritt, _pruefAbbruch.Token);
            StatusTitel.Text = ergebnis.Success ? "Prüfung abgeschlossen" : "Prüfung nicht möglich";
            // Bytes are divided by 1024 three times, e.g. 5368709120 bytes shows as 5.0 GB.
            StatusText.Text = ergebnis.Success
                ? $"{ergebnis.FileCount:N0} Dateien · {ergebnis.TotalBytes / 1024d / 1024d / 1024d:0.0} GB · {ergebnis.Message}"
                : ergebnis.Message;
        }
        catch (OperationCanceledException)
        {
            StatusTitel.Text = "Prüfung abgebrochen";
            StatusText.Text = string.Empty;
        }
        catch (Exception ex)
        {
            StatusTitel.Text = "Fehler bei der Prüfung";
            StatusText.Text = ex.Message;
        }
        finally { Fortschritt.Value = 0; }
    }

    private void Ordner_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_settings.GameInstallPath)
            || !Directory.Exists(_settings.GameInstallPath))
        {
            EinstellungenOeffnen();
            return;
        }
        // The path is quoted so that a folder with spaces stays one argument.
        Process.Start(new ProcessStartInfo
        {
            FileName = "explorer.exe",
            Arguments = $"\"{_settings.GameInstallPath}\"",
            UseShellExecute = true
        });
    }

    private void Einstellungen_Click(object sender, RoutedEventArgs e) => EinstellungenOeffnen();

    /// <summary>
    /// The panel is refilled from the stored settings, so edits left unsaved the last time it was
    /// opened are discarded.
    /// </summary>
    private void EinstellungenOeffnen()
    {
        OrdnerFeld.Text = _settings.GameInstallPath;
        MinimierenHaken.IsChecked = _settings.MinimizeAfterGameStart;
        EinstellungenFeld.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Closing without saving leaves the settings untouched.
    /// </summary>
    private void EinstellungenZu_Click(object sender, RoutedEventArgs e) => EinstellungenFeld.Visibility = Visibility.Collapsed;

    private void Durchsuchen_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Installationsordner für SILENTLY auswählen" };
        // The dialog starts in the typed folder only if that folder exists.
        if (Directory.Exists(OrdnerFeld.Text)) dialog.InitialDirectory = OrdnerFeld.Text;
        if (dialog.ShowDialog(this) == true) OrdnerFeld.Text = dialog.FolderName;
    }

    private void EinstellungenSpeichern_Click(object sender, RoutedEventArgs e)
    {
        // Only an empty field is rejected; whether the folder exists is not checked here.
        if (string.IsNullOrWhiteSpace(OrdnerFeld.Text))
        {
            MessageBox.Show("Bitte wähle einen Installationsordner aus.", "SILENTLY Launcher",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Stored without a trailing separator (a drive root keeps its own), the same form as the
        // path suggested at startup.
        _settings.GameInstallPath = Path.TrimEndingDirectorySeparator(OrdnerFeld.Text.Trim());
        // IsChecked is nullable; only true counts, and null is treated as false.
        _settings.MinimizeAfterGameStart = MinimierenHaken.IsChecked == true;
        LauncherSettingsStore.Save(_settings);
        EinstellungenFeld.Visibility = Visibility.Collapsed;
        ZustandZeigen();
    }
}
