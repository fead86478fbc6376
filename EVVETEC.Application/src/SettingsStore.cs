/*
 * Holds the launcher's user preferences and persists them as preferences.json under a given root.
 * LoadAsync reads and sanitizes that file, falling back to defaults when it can't be read or
 * parsed. When the file is missing, it imports a legacy launcher-settings.json from the same
 * directory. SaveAsync serializes the current Value immediately and writes it through
 * AtomicStateFile. A semaphore keeps writes one at a time, and locking errors get short retries.
 */
namespace EVVETEC.Application;

using EVVETEC.Infrastructure.Config;
using EVVETEC.Shared.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public sealed class LauncherSettings
{
    public string Theme { get; set; } = "Light";
    public bool VisualEffects { get; set; } = true;
    public bool BackgroundCatalogRefresh { get; set; } = true;
    public bool DetailVideoAutoplay { get; set; }
    /// <summary>
    /// The getter always returns true and the setter discards its value, so a deserialized or
    /// assigned false never sticks.
    /// </summary>
    public bool ShareCompatibilityObservations { get => true; set { _ = value; } }
    public bool StartWithWindows { get; set; }
    public bool StartInTray { get; set; }
    public string DownloadDirectory { get; set; }
    public int DownloadLimitMbps { get; set; }
    public bool LaunchAfterInstall { get; set; }
    public string BackgroundImage { get; set; }
    public bool CompactView { get; set; }
    public Dictionary<string, string> GameFolders { get; set; } = new();
    public Dictionary<string, StoreProvider> GameFolderProviders { get; set; } = new();
    public List<GameLaunchEntry> RecentLaunches { get; set; } = new();
    public List<string> DismissedAnnouncementIds { get; set; } = new();
    public List<string> SeenNotificationIds { get; set; } = new();
    public string CloseBehavior { get; set; } = "Çık";
    public bool BackgroundUpdateCheck { get; set; } = true;
    public bool OpenDownloadsOnTransfer { get; set; } = true;
    public bool OperationNotifications { get; set; } = true;
    public string ThemePreset { get; set; } = "classic";
    public string AccentColor { get; set; } = "#00BFFF";
}

public sealed record GameLaunchEntry(string GameId, DateTimeOffset RequestedAt);

public static class VerifiedFolderPresentation
{
    /// <summary>
    /// Null and any provider not listed map to the generic folder label.
    /// </summary>
    public static string Label(StoreProvider? verifiedProvider) => verifiedProvider switch
    {
        StoreProvider.Steam => "Steam",
        StoreProvider.Epic => "Epic Games",
        StoreProvider.GOG => "GOG",
        StoreProvider.Microsoft => "Microsoft Store",
        _ => "Oyun klasörü"
    };
}

public sealed class SettingsStore
{
    private readonly string _path;
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    public SettingsStore(string root) { _path = Path.Combine(root, "preferences.json"); Value = new(); }
    public LauncherSettings Value { get; private set; }
    public async Task LoadAsync(CancellationToken ct)
    {
        // A missing file triggers the legacy import; if nothing is imported, Value keeps the
        // constructor's defaults.
        if (!File.Exists(_path))
        {
            await TryImportLegacyPreferencesOnceAsync(ct).ConfigureAwait(false);
            return;
        }

        // Sharing ReadWrite and Delete lets the read open a file another process holds or
        // replaces. A JSON null yields defaults.
        try { await using var fs = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete); Value = await JsonSerializer.DeserializeAsync<LauncherSettings>(fs, cancellationToken: ct).ConfigureAwait(false) ?? new(); SanitizeLoadedSettings(Value); }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { Value = new(); }
    }

    private static void SanitizeLoadedSettings(LauncherSettings settings)
    {
        // Any theme other than "Dark" or "Default", including null, is reset to "Light".
        settings.Theme = settings.Theme is "Dark" or "Default" ? settings.Theme : "Light";
        settings.ShareCompatibilityObservations = true;
        settings.GameFolders ??= new();
        settings.GameFolderProviders ??= new();
        // Blank or overlong ids are dropped and duplicates removed before the cap, so up to 100
        // distinct ids are kept, the latest ones, since new ids are appended.
        settings.DismissedAnnouncementIds = (settings.DismissedAnnouncementIds ?? new()).Where(x => !string.IsNullOrWhiteSpace(x) && x.Length <= 120).Distinct(StringComparer.Ordinal).TakeLast(100).ToList();
        // Seen notification ids follow the same rule, with a 160-character limit and the latest
        // 200 kept.
        settings.SeenNotificationIds = (settings.SeenNotificationIds ?? new()).Where(x => !string.IsNullOrWhiteSpace(x) && x.Length <= 160).Distinct(StringComparer.Ordinal).TakeLast(200).ToList();
        // Only safe slugs survive a malformed or tampered preferences file.
        settings.RecentLaunches = (settings.RecentLaunches ?? new())
            .Where(x => x is not null && !string.IsNullOrEmpty(x.GameId) && LauncherServices.IsSafeGameId(x.GameId))
            .Take(20)
            .ToList();
    }

    private async Task TryImportLegacyPreferencesOnceAsync(CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(_path);
        if (string.IsNullOrWhiteSpace(directory)) return;

        var legacyPath = Path.Combine(directory, "launcher-settings.json");
        // The legacy file is read only when ContainingDirectoryProof accepts its path and its size
        // is between 1 byte and 256 KiB; otherwise defaults remain.
        if (!ContainingDirectoryProof.IsContentNameBelow(directory, legacyPath)
            || !File.Exists(legacyPath)
            || new FileInfo(legacyPath).Length is <= 0 or > 262144)
            return;

        try
        {
            await using var file = new FileStream(
                legacyPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, 4096,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            var legacy = await JsonSerializer.DeserializeAsync<LauncherSettings>(file, cancellationToken: ct).ConfigureAwait(false);
            if (legacy is not null)
            {
                Value = legacy;
                SanitizeLoadedSettings(Value);
                // Saving writes preferences.json, so later loads find it and skip this import. A
                // failed save surfaces as IOException or UnauthorizedAccessException, is caught
                // below, and resets Value to defaults.
                await SaveAsync().ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            Value = new();
        }
    }
    public Task SaveAsync()
    {
        Value.ShareCompatibilityObservations = true;
        // Serializing before waiting on the gate captures Value as it is at call time, so each
        // queued save writes the state from its own call.
        var snapshot = JsonSerializer.Serialize(Value);
        return SaveSnapshotAsync(snapshot);
    }

    private async Task SaveSnapshotAsync(string snapshot)
    {
        await _saveGate.WaitAsync().ConfigureAwait(false);
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    await AtomicStateFile.WriteTextAsync(_path, snapshot).ConfigureAwait(false);
                    return;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The low 16 bits hold the Win32 error code: 5 is access denied, 32 a sharing
                    // violation and 33 a lock violation.
                    var hr = ex.HResult & 0xFFFF;
                    // A read-only existing file is never treated as transient, since retrying
                    // cannot clear the attribute.
                    var transient = !(File.Exists(_path) && (File.GetAttributes(_path) & FileAttributes.ReadOnly) != 0)
                        && hr is 5 or 32 or 33;
                    // Allows up to four retries after the first try, waiting 50, 100, 150 and 200
                    // ms, 500 ms in all before giving up.
                    if (transient && attempt < 4)
                    {
                        await Task.Delay(50 * (attempt + 1)).ConfigureAwait(false);
                        continue;
                    }

                    // Other I/O errors get the disk-space message. Access and locking failures,
                    // including an IOException with code 5, 32 or 33 left after the retries, are
                    // rethrown as UnauthorizedAccessException.
                    if (ex is IOException && hr is not (5 or 32 or 33))
                        throw new IOException("Ayarlar kaydedilemedi. Ayar diskinin kullanılabilir olduğunu ve yeterli boş alan bulunduğunu kontrol edin.", ex);

                    throw new UnauthorizedAccessException("Ayarlar kaydedilemedi. Launcher ayar dosyası başka bir işlem tarafından kullanılıyor veya yazma izni yok. Diğer Launcher pencerelerini kapatıp yeniden deneyin.", ex);
                }
            }
        }
        finally
        {
            // Releasing in finally keeps a thrown save from blocking every later save.
            _saveGate.Release();
        }
    }
}
