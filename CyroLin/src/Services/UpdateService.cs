/*
 * Checks the master's update manifest and, when it offers a newer version, downloads, verifies and
 * launches the installer. CheckForUpdateDetailedAsync reads the manifest and compares its version
 * with the assembly version, and CheckForUpdateAsync only unwraps that result.
 * DownloadAndInstallAsync takes the UpdateInfo from a check and streams the file into the updates
 * folder, reporting progress as it goes. It then checks size and SHA-256 against the manifest. On
 * Windows it starts the file through the shell; elsewhere it only logs where the file was saved.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using CyroLin.Models;

namespace CyroLin.Services;

public interface IUpdateService
{
    Version CurrentVersion { get; }
    /// <summary>The newer version the master offers, or null when there is none or the check failed.</summary>
    Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default);
    Task<UpdateCheckResult> CheckForUpdateDetailedAsync(CancellationToken ct = default);
    bool IsMandatoryUpdate(UpdateInfo update);
    /// <summary>Downloads with progress 0..99, verifies size and hash, reports 100 and hands the file to the installer.</summary>
    Task DownloadAndInstallAsync(UpdateInfo update, Action<int> progress, CancellationToken ct = default);
}

/// <summary>
/// Updates from the master's manifest <c>/updates/latest.json</c>
/// (<c>{ "version", "force_update", "url", "sha256", "size" }</c>).
/// </summary>
public sealed class UpdateService : IUpdateService
{
    private readonly MasterApiClient _master;

    public UpdateService(MasterApiClient master) => _master = master;

    /// <summary>
    /// Falls back to 1.0.0 when the assembly carries no version, so a check still has something to
    /// compare against.
    /// </summary>
    public Version CurrentVersion { get; } = typeof(UpdateService).Assembly.GetName().Version ?? new Version(1, 0, 0);

    public static string DownloadDirectory => Path.Combine(DebugHooks.AppFolder, "updates");

    public async Task<UpdateInfo?> CheckForUpdateAsync(CancellationToken ct = default) =>
        (await CheckForUpdateDetailedAsync(ct)).Update;

    public async Task<UpdateCheckResult> CheckForUpdateDetailedAsync(CancellationToken ct = default)
    {
        try
        {
            // A reply without a "version" property makes GetProperty throw, and the catch below
            // turns that into Unavailable.
            var m = await _master.SendAsync(HttpMethod.Get, "/updates/latest.json", null, null, ct);
            var update = new UpdateInfo
            {
                LatestVersion = m.GetProperty("version").GetString() ?? "",
                ForceUpdate = m.TryGetProperty("force_update", out var f) && f.ValueKind == JsonValueKind.True,
                DownloadUrl = m.TryGetProperty("url", out var u) ? u.GetString() ?? "" : "",
                Sha256 = m.TryGetProperty("sha256", out var h) ? h.GetString() ?? "" : "",
                Size = m.TryGetProperty("size", out var s) ? s.GetInt64() : 0,
            };
            return Version.TryParse(update.LatestVersion, out var latest) && latest > CurrentVersion
                ? new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, update)
                : new UpdateCheckResult(UpdateCheckStatus.NoUpdate);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Every failure becomes Unavailable with its message, including an HTTP error or a
            // malformed manifest. Only cancellation propagates, so callers can tell it apart.
            return new UpdateCheckResult(UpdateCheckStatus.Unavailable, Error: ex.Message);
        }
    }

    public bool IsMandatoryUpdate(UpdateInfo update) => update.ForceUpdate;

    public async Task DownloadAndInstallAsync(UpdateInfo update, Action<int> progress, CancellationToken ct = default)
    {
        // "/updates/x" parses as an absolute file URI on Unix, so only http(s) counts as absolute.
        var url = Uri.TryCreate(update.DownloadUrl, UriKind.Absolute, out var absolute) && absolute.Scheme.StartsWith("http")
            ? absolute.ToString()
            : await _master.GetMasterUrlAsync(ct) + "/" + update.DownloadUrl.TrimStart('/');
        Directory.CreateDirectory(DownloadDirectory);
        var file = Path.Combine(DownloadDirectory, Path.GetFileName(new Uri(url).LocalPath));

        using (var response = await _master.CreateClient().GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            response.EnsureSuccessStatusCode();
            // The manifest size wins over Content-Length. If neither is known, total is 0 and
            // progress stays at 0 until the final 100.
            long total = update.Size > 0 ? update.Size : response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync(ct);
            await using var output = File.Create(file);
            var buffer = new byte[81920];
            long done = 0;
            int n, reported = -1;
            while ((n = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, n), ct);
                done += n;
                // Capped at 99 so that 100 is reported only after verification. Example: total
                // 2,000,000 and done 1,000,000 gives 50; a body longer than total still reports
                // 99.
                int percent = total > 0 ? (int)Math.Min(99, done * 100 / total) : 0;
                // Progress fires only when the whole percent changes, not once per 80 KB buffer.
                if (percent != reported) progress(reported = percent);
            }
        }

        // Runs after the using block has closed, so the output stream is flushed and released
        // before the file is measured and read back.
        var length = new FileInfo(file).Length;
        string hash;
        await using (var check = File.OpenRead(file))
            hash = Convert.ToHexString(await SHA256.HashDataAsync(check, ct));
        // Each check applies only when the manifest supplied a value, so a size of 0 or an empty
        // hash skips that check. The comparison ignores case because ToHexString returns
        // upper-case hex.
        if ((update.Size > 0 && length != update.Size) ||
            (update.Sha256.Length > 0 && !hash.Equals(update.Sha256, StringComparison.OrdinalIgnoreCase)))
        {
            File.Delete(file);
            throw new InvalidDataException("The downloaded update does not match its manifest.");
        }

        progress(100);
        if (OperatingSystem.IsWindows())
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
        else
            DesktopDebugLog.Write("Update", $"Обновление {update.LatestVersion} загружено: {file}");
    }
}
