/*
 * Turns a raw approved-source profile JSON string into a GameDefinition and rejects any input
 * outside fixed size, shape and character limits with InvalidDataException. Create parses the text
 * once and runs Unique over the whole tree to refuse repeated property names. It then reads the
 * required fields (status, adapter, storefront, game_version, source_hashes) before the optional
 * ones. The first StoreDefinition is filled from the profile and, for non-Manual storefronts,
 * copied into a second Manual entry at the end, so its fields must be set before that step.
 * Path-like values are screened with ZipSecurity.IsUnsafePath.
 */
using System.Text.Json;
using EVVETEC.Installation.Security;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Validation;

/// <summary>
/// Onaylı kaynak profili JSON'unu doğrulayıp oyun tanımına dönüştürür.
/// </summary>
public static class ApprovedSourceProfile
{
    /// <summary>
    /// gameId, slug and patchVersion are copied in unchecked, and slug also becomes DisplayName;
    /// everything else comes from raw.
    /// </summary>
    public static GameDefinition Create(string raw, string gameId, string slug, string patchVersion)
    {
        // The limit counts UTF-16 characters, not bytes, and an empty profile is refused before
        // parsing.
        if (raw.Length > 512000 || raw.Length == 0) throw new InvalidDataException("Onaylı kaynak profili gerekli.");
        // Malformed JSON, or nesting deeper than 32 levels, makes Parse throw JsonException; this
        // depth cap also bounds the recursion in Unique.
        using var document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 32 });
        var root = document.RootElement;
        // Duplicates must be caught before any GetProperty call, because otherwise only one of two
        // same-named properties would be read.
        Unique(root);
        // A missing required property makes GetProperty throw KeyNotFoundException rather than
        // InvalidDataException.
        if (root.GetProperty("status").GetString() != "approved" || root.GetProperty("adapter").GetString() != "FileOverlay") throw new InvalidDataException("Onaylı özgün dosya profili gerekli.");
        var storefrontName = root.GetProperty("storefront").GetString();
        var provider = storefrontName switch
        {
            "Steam" => StoreProvider.Steam,
            "Epic" => StoreProvider.Epic,
            "GOG" => StoreProvider.GOG,
            "Microsoft" => StoreProvider.Microsoft,
            "Manual" or "DRMFree" => StoreProvider.Manual,
            _ => throw new InvalidDataException("Desteklenmeyen oyun kaynağı.")
        };
        var version = root.GetProperty("game_version").GetString();
        if (string.IsNullOrWhiteSpace(version) || version.Length > 80) throw new InvalidDataException("Onaylı oyun sürümü eksik.");
        var hashes = System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string[]>>(root.GetProperty("source_hashes"));
        // Each key is a forward-slash relative file path, and each value holds 1 to 16 distinct
        // 64-character hex SHA-256 strings; letter case is ignored in the distinct check.
        if (hashes is null || hashes.Count < 0 || hashes.Count > 20000 || hashes.Any(pair => ZipSecurity.IsUnsafePath(pair.Key) || pair.Key.Contains('\\') || pair.Value is null || pair.Value.Length < 1 || pair.Value.Length > 16 || pair.Value.Distinct(StringComparer.OrdinalIgnoreCase).Count() != pair.Value.Length || pair.Value.Any(h => h is null || h.Length != 64 || !h.All(char.IsAsciiHexDigit)))) throw new InvalidDataException("Özgün dosya kimlikleri geçersiz.");
        // The deserialized dictionary keys compare by ordinal, so "bin/Game.exe" and
        // "BIN/game.exe" both survive; this case-insensitive map merges them. For example, 10 and
        // 8 hashes with 2 shared give 16, which is accepted, while only 1 shared gives 17, which
        // throws.
        var supportedHashes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in hashes)
        {
            if (supportedHashes.TryGetValue(pair.Key, out var existing))
            {
                var combined = existing.Concat(pair.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                if (combined.Length > 16) throw new InvalidDataException("Özgün dosya kimlikleri geçersiz.");
                supportedHashes[pair.Key] = combined;
            }
            else
            {
                supportedHashes[pair.Key] = pair.Value;
            }
        }
        // Without a supported_game_versions array, the only supported version is game_version.
        var supportedGameVersions = new List<string> { version };
        if (root.TryGetProperty("supported_game_versions", out var supplementarySupportedGameVersions) && supplementarySupportedGameVersions.ValueKind == JsonValueKind.Array)
        {
            var values = JsonSerializer.Deserialize<string[]>(supplementarySupportedGameVersions);
            if (values is null || values.Length > 64 || values.Any(v => string.IsNullOrWhiteSpace(v) || v.Length > 80)) throw new InvalidDataException("Desteklenen oyun sürümleri geçersiz.");
            // A supplied array replaces the default list outright, so game_version is kept only if
            // the array repeats it.
            supportedGameVersions = values.ToList();
        }
        // An empty source_hashes object falls back to "FileVersion", unless detection_strategy
        // overrides it; that string itself is length-checked only.
        var versionDetectionStrategy = supportedHashes.Count > 0 ? "FileHashEvidence" : "FileVersion";
        if (root.TryGetProperty("detection_strategy", out var detectionStrategy) && detectionStrategy.ValueKind == JsonValueKind.String)
        {
            var value = detectionStrategy.GetString();
            if (string.IsNullOrWhiteSpace(value) || value.Length > 64) throw new InvalidDataException("Sürüm algılama stratejisi geçersiz.");
            versionDetectionStrategy = value;
        }
        var definition = new GameDefinition
        {
            GameId = gameId,
            Slug = slug,
            DisplayName = slug,
            PatchVersion = patchVersion,
            StoreDefinitions = [new StoreDefinition { Provider = provider, IsEnabled = true }],
            SupportedGameVersions = supportedGameVersions
        };
        definition.DetectionDefinition = new GameDetectionDefinition
        {
            VersionDetectionStrategy = versionDetectionStrategy,
            SupportedFileSha256 = supportedHashes,
            FileSha256GameVersions = supportedHashes.ToDictionary(pair => pair.Key, pair => pair.Value.ToDictionary(h => h, _ => version))
        };
        if (root.TryGetProperty("version_file_path", out var versionFilePath) && versionFilePath.ValueKind == JsonValueKind.String)
        {
            var value = versionFilePath.GetString();
            if (!string.IsNullOrEmpty(value))
            {
                // Backslashes are turned into forward slashes before the safety check, and the
                // normalized form is what gets stored.
                var normalized = value.Replace('\\', '/');
                if (normalized.Length > 240 || ZipSecurity.IsUnsafePath(normalized)) throw new InvalidDataException("Sürüm dosya yolu geçersiz.");
                definition.DetectionDefinition.VersionFilePath = normalized;
            }
        }
        if (root.TryGetProperty("supported_version_markers", out var versionMarkers) && versionMarkers.ValueKind == JsonValueKind.Array)
        {
            var values = JsonSerializer.Deserialize<string[]>(versionMarkers);
            if (values is null || values.Length > 64 || values.Any(m => string.IsNullOrWhiteSpace(m) || m.Length > 120)) throw new InvalidDataException("Sürüm işaretçileri geçersiz.");
            definition.DetectionDefinition.SupportedGameVersionMarkers = values.ToList();
        }
        // As with the other optional fields, a property of the wrong JSON kind is skipped silently
        // rather than rejected.
        if (root.TryGetProperty("expected_executable", out var executable) && executable.ValueKind == JsonValueKind.String)
        {
            var value = executable.GetString();
            if (!string.IsNullOrEmpty(value))
            {
                var normalized = value.Replace('\\', '/');
                if (normalized.Length > 240 || ZipSecurity.IsUnsafePath(normalized)) throw new InvalidDataException("Beklenen çalıştırılabilir dosya yolu geçersiz.");
                definition.StoreDefinitions[0].ExpectedExecutable = value;
            }
        }
        if (root.TryGetProperty("required_markers", out var markers) && markers.ValueKind == JsonValueKind.Array)
        {
            var values = JsonSerializer.Deserialize<string[]>(markers);
            // Markers are checked in their forward-slash form but stored unchanged.
            if (values is null || values.Length > 64 || values.Any(m => string.IsNullOrWhiteSpace(m) || m.Length > 240 || ZipSecurity.IsUnsafePath(m.Replace('\\', '/')))) throw new InvalidDataException("Zorunlu dosya işaretçileri geçersiz.");
            definition.StoreDefinitions[0].RequiredMarkers = values.ToList();
        }
        if (root.TryGetProperty("required_directories", out var directories) && directories.ValueKind == JsonValueKind.Array)
        {
            var values = JsonSerializer.Deserialize<string[]>(directories);
            if (values is null || values.Length > 64 || values.Any(d => string.IsNullOrWhiteSpace(d) || d.Length > 240 || ZipSecurity.IsUnsafePath(d.Replace('\\', '/')))) throw new InvalidDataException("Zorunlu klasör işaretçileri geçersiz.");
            definition.StoreDefinitions[0].RequiredDirectories = values.ToList();
        }
        if (root.TryGetProperty("process_names", out var processNames) && processNames.ValueKind == JsonValueKind.Array)
        {
            var names = JsonSerializer.Deserialize<string[]>(processNames);
            if (names is null || names.Length > 32 || names.Any(n => string.IsNullOrWhiteSpace(n) || n.Length > 120)) throw new InvalidDataException("İşlem adları geçersiz.");
            definition.InstallDefinition.ProcessNames = names.ToList();
        }
        // Values that are not whole numbers from 0 to 2 leave the strategy at its default without
        // error.
        if (root.TryGetProperty("install_strategy", out var strategy) && strategy.ValueKind == JsonValueKind.Number && strategy.TryGetInt32(out var strategyValue) && strategyValue is >= 0 and <= 2) definition.InstallDefinition.Strategy = (InstallStrategyKind)strategyValue;
        if (provider == StoreProvider.Steam)
        {
            // The AppID must be 1 to 10 ASCII digits with no leading zero, so "0" and "0123" are
            // refused. An explicit null counts as absent.
            if (root.TryGetProperty("steam_app_id", out var appId) && appId.ValueKind != JsonValueKind.Null)
            {
                if (appId.ValueKind != JsonValueKind.String) throw new InvalidDataException("Steam için onaylı AppID ve BuildID kanıtı gerekli.");
                var value = appId.GetString();
                if (string.IsNullOrEmpty(value) || value.Length > 10 || !value.All(char.IsAsciiDigit) || value[0] == '0') throw new InvalidDataException("Steam için onaylı AppID ve BuildID kanıtı gerekli.");
                definition.StoreDefinitions[0].SteamAppId = value;
            }
            if (root.TryGetProperty("steam_build_ids", out var buildIds) && buildIds.ValueKind != JsonValueKind.Null)
            {
                if (buildIds.ValueKind != JsonValueKind.Array) throw new InvalidDataException("Steam için onaylı AppID ve BuildID kanıtı gerekli.");
                var values = JsonSerializer.Deserialize<string[]>(buildIds);
                // Build IDs must be unique under exact comparison, and each one maps to
                // game_version so that any listed build resolves to that version.
                if (values is null || values.Length > 128 || values.Distinct(StringComparer.Ordinal).Count() != values.Length || values.Any(b => string.IsNullOrEmpty(b) || b.Length > 20 || b[0] == '0' || !b.All(char.IsAsciiDigit))) throw new InvalidDataException("Steam için onaylı AppID ve BuildID kanıtı gerekli.");
                definition.DetectionDefinition.SteamBuildIdGameVersions = values.ToDictionary(b => b, _ => version);
            }
        }
        // ToList gives the Manual entry its own lists, so a later change to one provider's markers
        // does not alter the other's. Only the executable, markers and directories are copied;
        // SteamAppId stays on the first entry.
        if (provider != StoreProvider.Manual)
        {
            // İkinci sağlayıcı, aynı özgün örüntüleri kullanan taşınabilir kurulumlar için eşleştirme sunar.
            definition.StoreDefinitions.Add(new StoreDefinition
            {
                Provider = StoreProvider.Manual,
                IsEnabled = true,
                ExpectedExecutable = definition.StoreDefinitions[0].ExpectedExecutable,
                RequiredMarkers = definition.StoreDefinitions[0].RequiredMarkers.ToList(),
                RequiredDirectories = definition.StoreDefinitions[0].RequiredDirectories.ToList()
            });
        }
        return definition;
    }

    /// <summary>
    /// Walks every object and array recursively and throws on the first property name repeated
    /// within one object. Names compare by ordinal, so "status" and "Status" are both allowed, and
    /// the same name in different objects is fine.
    /// </summary>
    public static void Unique(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name)) throw new InvalidDataException("Yinelenen metadata alanı.");
                Unique(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in element.EnumerateArray()) Unique(item);
        }
    }
}
