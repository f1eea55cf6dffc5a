/*
 * Packs every .log file in the app log folder into a new zip in the temp folder and returns it as
 * a DiagnosticBundle, whose disposal deletes the zip. The caller owns the bundle and disposes it
 * once the archive has been sent or saved; until then FileName and SizeBytes read the file on
 * disk.
 */
using System.IO.Compression;

namespace CyroLin.Services;

public interface IDiagnosticLogService
{
    /// <summary>A zip of the app's logs, or null when there are none.</summary>
    Task<DiagnosticBundle?> CreateBundleAsync(CancellationToken ct = default);
}

/// <summary>A temporary log archive; disposing deletes it.</summary>
public sealed class DiagnosticBundle : IAsyncDisposable
{
    public DiagnosticBundle(string filePath) => FilePath = filePath;

    public string FilePath { get; }
    public string FileName => Path.GetFileName(FilePath);
    public long SizeBytes => new FileInfo(FilePath).Length;

    public ValueTask DisposeAsync()
    {
        try { File.Delete(FilePath); }
        catch { }
        return ValueTask.CompletedTask;
    }
}

public sealed class DiagnosticLogService : IDiagnosticLogService
{
    /// <summary>
    /// Zipping is blocking file IO, so it runs on the thread pool.
    /// </summary>
    public Task<DiagnosticBundle?> CreateBundleAsync(CancellationToken ct = default) => Task.Run(() =>
    {
        var dir = DesktopDebugLog.LogDirectory;
        var logs = Directory.Exists(dir) ? Directory.GetFiles(dir, "*.log") : Array.Empty<string>();
        if (logs.Length == 0) return null;

        // A UTC timestamp plus a random GUID keeps two bundles made within the same second apart.
        var zip = Path.Combine(Path.GetTempPath(), $"cyrolin-logs-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var log in logs)
            {
                ct.ThrowIfCancellationRequested();
                // The log may be open for appending, so it is read with sharing allowed.
                using var source = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                using var entry = archive.CreateEntry(Path.GetFileName(log)).Open();
                source.CopyTo(entry);
            }
        }
        // The cast gives the lambda the return type DiagnosticBundle?, matching the null returned
        // above.
        return (DiagnosticBundle?)new DiagnosticBundle(zip);
    }, ct);
}
