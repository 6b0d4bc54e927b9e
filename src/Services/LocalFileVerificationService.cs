/*
 * Reads every file in the game file's folder tree through SHA-256, skipping paths that pass
 * through a Saved, Logs or Crashes segment, and reports byte-weighted progress. The hash is
 * discarded, so success means only that each file read completely; a missing game file yields a
 * failed result rather than an exception.
 */
using System.IO;
using System.Security.Cryptography;

namespace Silently.Launcher.Services;

public sealed class LocalFileVerificationService
{
    /// <summary>
    /// Matched case-insensitively against every path segment, the file name included.
    /// </summary>
    private static readonly HashSet<string> Ausgelassen = new(StringComparer.OrdinalIgnoreCase)
    { "Saved", "Logs", "Crashes" };

    public async Task<VerificationResult> VerifyAsync(
        string spielDatei, IProgress<VerificationProgress>? progress, CancellationToken abbruch)
    {
        if (!File.Exists(spielDatei))
            return new VerificationResult(0, 0, false, "Das Spiel ist noch nicht installiert.");

        var wurzel = Path.GetDirectoryName(Path.GetFullPath(spielDatei))!;
        var dateien = Directory.EnumerateFiles(wurzel, "*", SearchOption.AllDirectories)
            .Where(pfad => !Path.GetRelativePath(wurzel, pfad)
                .Split(Path.DirectorySeparatorChar)
                .Any(Ausgelassen.Contains))
            .ToArray();
        // This byte total drives progress; if it is zero, each report shows 100 percent.
        var gesamt = dateien.Sum(pfad => new FileInfo(pfad).Length);
        var fertig = 0L;

        foreach (var datei in dateien)
        {
            abbruch.ThrowIfCancellationRequested();

            await using var strom = new FileStream(
                datei, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            await SHA256.HashDataAsync(strom, abbruch);

            // For example, 50 MB read of 200 MB reports 25 percent.
            fertig += strom.Length;
            progress?.Report(new VerificationProgress(
                Path.GetFileName(datei),
                gesamt == 0 ? 100 : fertig * 100.0 / gesamt));
        }

        return new VerificationResult(
            dateien.Length, gesamt, true, "Alle Dateien ließen sich vollständig lesen.");
    }
}

public sealed record VerificationProgress(string CurrentFile, double Percentage);
public sealed record VerificationResult(
    int FileCount, long TotalBytes, bool Success, string Message);
