/*
 * Finds GOG installs of a game through the local machine registry and checks each folder with the
 * folder validator. LocateAsync returns NotConfigured when the store is disabled or has no product
 * id. Otherwise it validates each existing registry path, maps the validation status to a locator
 * status, and returns NotFound when no folder survives. FindGogInstallPathsAsync reads the native
 * and the 32-bit registry views, turns an executable path into its folder, and removes duplicates
 * ignoring case.
 */
using Microsoft.Win32;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.StoreLocators;

public sealed class GogGameLocator : IGameStoreLocator
{
    private readonly IGameFolderValidator _validator;

    public StoreProvider Provider => StoreProvider.GOG;

    public GogGameLocator(IGameFolderValidator validator)
    {
        _validator = validator;
    }

    public async Task<IReadOnlyList<StoreLocatorResult>> LocateAsync(
        StoreDefinition definition,
        GameDetectionDefinition detectionDefinition,
        CancellationToken ct = default)
    {
        if (!definition.IsEnabled)
            return [StoreLocatorResult.NotConfigured(Provider)];

        if (string.IsNullOrWhiteSpace(definition.GogProductId))
            return [StoreLocatorResult.NotConfigured(Provider)];

        var results = new List<StoreLocatorResult>();
        var paths = await FindGogInstallPathsAsync(definition.GogProductId, ct);

        foreach (var path in paths)
        {
            // Paths are checked again here because time may pass between lookup and validation.
            if (!Directory.Exists(path))
                continue;

            var validation = _validator.Validate(path, definition, detectionDefinition);
            results.Add(new StoreLocatorResult
            {
                Provider = Provider,
                Status = validation.Status switch
                {
                    FolderValidationStatus.Valid => StoreLocatorStatus.FoundValid,
                    FolderValidationStatus.Invalid => StoreLocatorStatus.FoundInvalid,
                    FolderValidationStatus.Mismatched => StoreLocatorStatus.FoundInvalid,
                    _ => StoreLocatorStatus.FoundInvalid
                },
                InstallPath = path,
                ValidationResult = validation,
                DetectedGameVersion = validation.DetectedGameVersion,
                DetectedGameVersionSource = validation.DetectedGameVersionSource,
                DetectionConfidence = validation.DetectionConfidence
            });
        }

        if (results.Count == 0)
            results.Add(StoreLocatorResult.NotFound(Provider));

        return results;
    }

    /// <summary>
    /// All work is synchronous; the list is returned as an already completed Task.
    /// </summary>
    private static Task<IReadOnlyList<string>> FindGogInstallPathsAsync(string productId, CancellationToken ct)
    {
        var paths = new List<string>();
        var keyPaths = new[]
        {
            $@"SOFTWARE\GOG.com\Games\{productId}",
            $@"SOFTWARE\WOW6432Node\GOG.com\Games\{productId}",
        };

        foreach (var keyPath in keyPaths)
        {
            try
            {
                // Without a registry (the hive is null off Windows) there is no key, as for a missing one.
                using var key = Registry.LocalMachine?.OpenSubKey(keyPath);
                if (key == null)
                    continue;

                // Values are tried in the order path, PATH, exe, and the first string value wins.
                var rawPath = key.GetValue("path") as string
                    ?? key.GetValue("PATH") as string
                    ?? key.GetValue("exe") as string;

                if (string.IsNullOrWhiteSpace(rawPath))
                    continue;

                // For example "D:\GOG\Game\game.exe" becomes "D:\GOG\Game".
                if (rawPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    rawPath = Path.GetDirectoryName(rawPath);

                // Both registry views can point to the same folder, so a case-insensitive check
                // keeps it once.
                if (Directory.Exists(rawPath) && !paths.Contains(rawPath, StringComparer.OrdinalIgnoreCase))
                    paths.Add(rawPath);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                System.Diagnostics.Trace.TraceWarning($"GOG registry lookup failed: {ex.GetType().FullName}");
            }
        }

        return Task.FromResult<IReadOnlyList<string>>(paths);
    }
}
