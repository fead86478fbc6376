/*
 * Finds Microsoft Store or Xbox installs of a configured game and reports each as a store locator
 * result. LocateAsync reads install roots from the Gaming Services package repository in the
 * registry and skips roots that no longer exist. Roots under Program Files\WindowsApps are
 * reported as not modifiable without validation. Every other root goes to the injected folder
 * validator, whose status is mapped to a locator status. When nothing is collected, a single
 * NotFound result is returned, so callers always get at least one entry.
 */
using System.Diagnostics;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.StoreLocators;

public sealed class MicrosoftGameLocator(IGameFolderValidator validator) : IGameStoreLocator
{
    public StoreProvider Provider => StoreProvider.Microsoft;

    public async Task<IReadOnlyList<StoreLocatorResult>> LocateAsync(
        StoreDefinition definition,
        GameDetectionDefinition detectionDefinition,
        CancellationToken ct = default)
    {
        // A disabled store and a store with neither identifier both end here as NotConfigured,
        // before any registry or disk access.
        if (!definition.IsEnabled)
        {
            return [StoreLocatorResult.NotConfigured(Provider)];
        }

        // Only the package family name drives the lookups below. With just a product ID set, both
        // path searches yield nothing and the method returns a lone NotFound result.
        if (string.IsNullOrWhiteSpace(definition.MicrosoftProductId)
            && string.IsNullOrWhiteSpace(definition.MicrosoftPackageFamilyName))
        {
            return [StoreLocatorResult.NotConfigured(Provider)];
        }

        var results = new List<StoreLocatorResult>();

        foreach (var installPath in FindCustomXboxInstallPaths(definition, ct))
        {
            if (!Directory.Exists(installPath))
            {
                continue;
            }

            if (IsWindowsAppsProtectedPath(installPath))
            {
                results.Add(StoreLocatorResult.NotModifiable(Provider, installPath));
                continue;
            }

            // Validation runs only on roots outside WindowsApps, so NotModifiable results carry no
            // ValidationResult.
            var validation = validator.Validate(installPath, definition, detectionDefinition);
            var status = validation.Status switch
            {
                FolderValidationStatus.Valid => StoreLocatorStatus.FoundValid,
                FolderValidationStatus.Ambiguous => StoreLocatorStatus.Ambiguous,
                FolderValidationStatus.VersionUnsupported => StoreLocatorStatus.FoundUnsupportedVersion,
                FolderValidationStatus.Invalid => StoreLocatorStatus.FoundInvalid,
                _ => StoreLocatorResult.NotFound(Provider).Status,
            };

            results.Add(new StoreLocatorResult
            {
                Provider = Provider,
                Status = status,
                InstallPath = installPath,
                ValidationResult = validation,
            });
        }

        // A protected path already reported by the registry pass is not added twice. The
        // comparison ignores case, as Windows paths do.
        foreach (var protectedPath in FindWindowsAppsProtectedPaths(definition))
        {
            if (!results.Any(r => string.Equals(r.InstallPath, protectedPath, StringComparison.OrdinalIgnoreCase)))
            {
                results.Add(StoreLocatorResult.NotModifiable(Provider, protectedPath));
            }
        }

        if (results.Count == 0)
        {
            results.Add(StoreLocatorResult.NotFound(Provider));
        }

        return results;
    }

    /// <summary>
    /// The native key and its WOW6432Node twin are read in turn, and each existing "Root" value is
    /// yielded. Because this is a lazy iterator, the registry is read and cancellation checked only
    /// as LocateAsync enumerates it.
    /// </summary>
    private static IEnumerable<string> FindCustomXboxInstallPaths(StoreDefinition definition, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(definition.MicrosoftPackageFamilyName))
        {
            var repositoryPaths = new[]
            {
                @"SOFTWARE\Microsoft\GamingServices\PackageRepository\Root\" + definition.MicrosoftPackageFamilyName,
                @"SOFTWARE\WOW6432Node\Microsoft\GamingServices\PackageRepository\Root\" + definition.MicrosoftPackageFamilyName,
            };

            foreach (var repoKeyPath in repositoryPaths)
            {
                ct.ThrowIfCancellationRequested();

                string? root = null;
                try
                {
                    // Without a registry (the hive is null off Windows) there is no key, as for a missing one.
                    using var key = Microsoft.Win32.Registry.LocalMachine?.OpenSubKey(repoKeyPath);
                    root = key?.GetValue("Root") as string;
                }
                catch (Exception exc) when (exc is IOException or UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // Only the exception type is logged, and the loop moves on to the next key
                    // with root still null.
                    Trace.TraceWarning("Microsoft Store registry lookup failed: " + exc.GetType().FullName);
                }

                if (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
                {
                    yield return root;
                }
            }
        }
    }

    private static IEnumerable<string> FindWindowsAppsProtectedPaths(StoreDefinition definition)
    {
        if (string.IsNullOrWhiteSpace(definition.MicrosoftPackageFamilyName))
        {
            yield break;
        }

        var windowsAppsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "WindowsApps");

        if (!Directory.Exists(windowsAppsRoot))
        {
            yield break;
        }

        // WindowsApps requires elevated permissions to enumerate.
        // We detect its presence but do not attempt to read it without permission.
        _ = definition.MicrosoftPackageFamilyName;
        yield break;
    }

    /// <summary>
    /// The path is made absolute first, so a relative path is resolved against the current
    /// directory. If ProgramFiles is C:\Program Files, then c:\program files\windowsapps\pkg
    /// matches because the prefix test ignores case.
    /// </summary>
    private static bool IsWindowsAppsProtectedPath(string path)
    {
        var normalized = Path.GetFullPath(path);
        var windowsAppsRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "WindowsApps");

        return normalized.StartsWith(windowsAppsRoot, StringComparison.OrdinalIgnoreCase);
    }
}
