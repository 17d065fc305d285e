/*
 * Keeps the client's update state in one JSON settings file and moves a release through three
 * steps. CheckForUpdatesAsync asks the backend and caches its answer, DownloadUpdateAsync fetches
 * and hash-checks the installer, and ExecuteSafeUpgradeSequence checks it again and hands it to
 * Windows Installer. Each public method that touches settings reads a fresh snapshot of the file,
 * changes it and writes it back whole, so no settings are held in memory between calls. The info
 * returned by the check is what the download and upgrade steps take as input.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace AlvaTix.CloudClient.Services;

/// <summary>What the backend answers to an update check, and what a download needs.</summary>
public class ClientUpdateCheckInfo
{
    public bool UpdateAvailable { get; set; }
    public bool Mandatory { get; set; }
    public string? LatestVersion { get; set; }
    public string? Channel { get; set; }
    public string? ReleaseNotes { get; set; }
    /// <summary>
    /// The Sha256 value is the hex digest the downloaded file is compared with, ignoring case.
    /// </summary>
    public string? DownloadUrl { get; set; }
    public string? Sha256 { get; set; }
}

/// <summary>
/// Update checks against the backend, verified downloads and the hand-over to Windows Installer.
/// Its state lives in update-settings.json in app-data.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// One client serves every request. Its 30-second timeout also covers the whole installer
    /// download, since GetByteArrayAsync reads the full body before returning.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>
    /// These are recomputed on each access; the settings file and downloaded installers share this
    /// Updates folder.
    /// </summary>
    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlvaTix", "Updates");
    private static string SettingsPath => Path.Combine(Folder, "update-settings.json");

    /// <summary>
    /// Json.NET serializes this class whole. A missing file or a null body gives these defaults, so
    /// a fresh install checks the stable channel.
    /// </summary>
    public sealed class UpdateSettings
    {
        public string ReleaseChannel = "stable";
        public string? LastKnownVersion;
        public DateTime? LastCheckUtc;
        public string? LastStatus;
        public ClientUpdateCheckInfo? LastCheckResult;
        public string? DownloadedInstallerPath;
    }

    public static UpdateSettings GetSettingsSnapshot()
    {
        return File.Exists(SettingsPath)
            ? JsonConvert.DeserializeObject<UpdateSettings>(File.ReadAllText(SettingsPath)) ?? new UpdateSettings()
            : new UpdateSettings();
    }

    private static void Save(UpdateSettings settings)
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllText(SettingsPath, JsonConvert.SerializeObject(settings, Formatting.Indented));
    }

    public static string GetAppVersion()
    {
        return typeof(UpdateService).Assembly.GetName().Version!.ToString(3);
    }

    public static void SetReleaseChannel(string? channel)
    {
        // A null or blank channel leaves the stored one unchanged; otherwise " beta " is stored as
        // "beta".
        if (string.IsNullOrWhiteSpace(channel))
            return;
        var settings = GetSettingsSnapshot();
        settings.ReleaseChannel = channel!.Trim();
        Save(settings);
    }

    /// <summary>
    /// Asks the backend for the newest release of the channel. Within an hour of the last check an
    /// unforced call gives the stored answer; a failure is recorded and thrown.
    /// </summary>
    public static async Task<ClientUpdateCheckInfo> CheckForUpdatesAsync(string? baseUrl, string? clientId, string? agentId, bool force)
    {
        var settings = GetSettingsSnapshot();
        // With LastCheckUtc at 10:30 and now 11:10 UTC, the cutoff is 10:10, so the stored result
        // is returned. A null LastCheckUtc compares false and forces a request. Because the
        // finally block stamps LastCheckUtc even after a failure, an unforced call within the hour
        // after a failed check returns the last successful result.
        if (!force && settings.LastCheckResult != null && settings.LastCheckUtc > DateTime.UtcNow.AddHours(-1))
            return settings.LastCheckResult;

        // This fallback reports the running version and is kept if the backend's body deserializes
        // to null.
        var result = new ClientUpdateCheckInfo { LatestVersion = GetAppVersion(), Channel = settings.ReleaseChannel };
        try
        {
            // It is thrown inside the try, so a missing address is also recorded as a failed check
            // in LastStatus.
            if (string.IsNullOrWhiteSpace(baseUrl))
                throw new InvalidOperationException("the client is not registered with the cloud backend");
            // Missing client or agent IDs are sent as empty values, and every value is
            // URL-escaped.
            string url = $"{baseUrl!.TrimEnd('/')}/api/client-updates/check?channel={Uri.EscapeDataString(settings.ReleaseChannel)}" +
                         $"&currentVersion={Uri.EscapeDataString(GetAppVersion())}&clientId={Uri.EscapeDataString(clientId ?? "")}&agentId={Uri.EscapeDataString(agentId ?? "")}";
            result = JsonConvert.DeserializeObject<ClientUpdateCheckInfo>(await Http.GetStringAsync(url)) ?? result;
            settings.LastKnownVersion = result.LatestVersion;
            settings.LastCheckResult = result;
            settings.LastStatus = result.UpdateAvailable ? $"[INFO] Update {result.LatestVersion} available" : "[OK] Up to date";
        }
        catch (Exception ex)
        {
            settings.LastStatus = $"[WARN] Update check failed: {ex.Message}";
            // The exception is rethrown after the finally block saves the warning and the check
            // time.
            throw;
        }
        finally
        {
            settings.LastCheckUtc = DateTime.UtcNow;
            Save(settings);
        }
        return result;
    }

    /// <summary>Downloads the installer into app-data and verifies its SHA-256; a mismatch deletes it.</summary>
    public static async Task<string> DownloadUpdateAsync(ClientUpdateCheckInfo info)
    {
        if (string.IsNullOrWhiteSpace(info.DownloadUrl))
            throw new InvalidOperationException("The update has no download address.");
        Directory.CreateDirectory(Folder);
        // The name is the URL's last path segment: for .../files/client-2.1.0.msi?sig=x it is
        // client-2.1.0.msi. An earlier file of that name is overwritten.
        string path = Path.Combine(Folder, Path.GetFileName(new Uri(info.DownloadUrl).LocalPath));
        File.WriteAllBytes(path, await Http.GetByteArrayAsync(info.DownloadUrl));
        // Verification runs before the settings change, so a rejected file leaves
        // DownloadedInstallerPath as it was and the exception reaches the caller.
        VerifyInstaller(info, path);

        var settings = GetSettingsSnapshot();
        settings.DownloadedInstallerPath = path;
        settings.LastStatus = $"[OK] Update {info.LatestVersion} downloaded";
        Save(settings);
        return path;
    }

    private static void VerifyInstaller(ClientUpdateCheckInfo info, string path)
    {
        using var sha = SHA256.Create();
        using (var stream = File.OpenRead(path))
        {
            // This is the hash as hex without dashes, compared ignoring case, so upper- or
            // lower-case digests from the backend both match; a null Sha256 never matches.
            string actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
            if (string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                return;
        }
        // The read stream is closed by the end of the block above, before this delete, since
        // Windows will not delete a file that is still open.
        File.Delete(path);
        throw new InvalidDataException("The installer's SHA-256 does not match the release; the file was deleted.");
    }

    /// <summary>Checks the installer again, starts Windows Installer silently and closes the client.</summary>
    public static void ExecuteSafeUpgradeSequence(ClientUpdateCheckInfo info, string installerPath)
    {
        // The file is checked again because it may have changed on disk since the download; a
        // mismatch deletes it and throws before msiexec starts.
        VerifyInstaller(info, installerPath);
        // /i installs the quoted package path, /qn shows no UI and /norestart keeps the installer
        // from rebooting. Process.Start returns without waiting for it.
        Process.Start("msiexec.exe", $"/i \"{installerPath}\" /qn /norestart");
        // The client exits right after starting the installer; the installation's outcome is not
        // checked here.
        Application.Exit();
    }
}
