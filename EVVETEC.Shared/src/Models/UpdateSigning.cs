/*
 * Produces a deterministic text form of launcher-update, launcher-distribution and patch
 * manifests, alongside the JSON models, an authorization exception and a compatibility rule record
 * used with them. Each payload starts with a type tag line, then one line per scalar field written
 * as name=base64(UTF-8 value), then sorted record lines for collections, all joined with '\n'.
 * Numbers use the invariant culture, hashes are upper-cased, timestamps are converted to UTC in
 * round-trip format and collections are ordered ordinally, so the same manifest yields the same
 * text on any machine locale and in any list order.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

public static class ManifestSigningPayload
{
    /// <summary>
    /// The type tag is the first payload line; changing it changes every payload built from this
    /// manifest kind, so earlier payloads would no longer match.
    /// </summary>
    public const string LauncherUpdateManifestType =
        "evvetec.launcher-update.v1";

    public const string PatchManifestType =
        "evvetec.patch-manifest.v1";

    public const string EcdsaP256Sha256 = "ECDSA_P256_SHA256";

    /// <summary>
    /// Field order is fixed by the array below; reordering or adding a field changes the payload
    /// for every manifest. Values are base64-encoded, so a value containing '=', ':' or '\n' cannot
    /// break the line structure; for example launcherVersion "1.2.0" becomes the line
    /// launcherVersion=MS4yLjA=.
    /// </summary>
    public static string ForLauncherUpdate(
        LauncherUpdateManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Mandatory is written as lowercase "true"/"false" explicitly, because bool.ToString would
        // give "True"/"False"; Sha256 is upper-cased so hex digests that differ only in case
        // produce the same payload.
        string[] fields =
        [
            LauncherUpdateManifestType,
            Encode("launcherVersion", manifest.LauncherVersion),
            Encode(
                "minimumSupportedVersion",
                manifest.MinimumSupportedVersion
            ),
            Encode("downloadUrl", manifest.DownloadUrl),
            Encode(
                "fileSize",
                manifest.FileSize.ToString(
                    CultureInfo.InvariantCulture
                )
            ),
            Encode("sha256", manifest.Sha256.ToUpperInvariant()),
            Encode("releaseNotesUrl", manifest.ReleaseNotesUrl),
            Encode(
                "mandatory",
                manifest.Mandatory ? "true" : "false"
            ),
            Encode(
                "publishedAt",
                manifest.PublishedAt
                    .ToUniversalTime()
                    .ToString("O", CultureInfo.InvariantCulture)
            ),
            Encode(
                "signatureAlgorithm",
                manifest.SignatureAlgorithm
            ),
            Encode("signingKeyId", manifest.SigningKeyId)
        ];

        // Lines are separated by a single '\n' with no trailing newline; using "\r\n" or adding a
        // final newline would change the bytes.
        return string.Join('\n', fields);
    }

    public const string LauncherDistributionType =
        "evvetec.launcher-new-distribution.v1";

    public static string ForLauncherDistribution(
        LauncherDistributionManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The comparison is ordinal and case-sensitive, so only the exact string "exe-singlefile"
        // takes this branch; "EXE-SingleFile" falls through to the distribution layout.
        if (string.Equals(
            manifest.Format,
            "exe-singlefile",
            StringComparison.Ordinal
        ))
        {
            // A single-file distribution is converted to a launcher update manifest so its payload
            // is exactly the update payload, with the update type tag; productId, platform,
            // unpackedSize, entryPoint, releaseNotes and the file list are not part of it in this
            // case.
            return ForLauncherUpdate(
                new LauncherUpdateManifest
                {
                    LauncherVersion = manifest.LauncherVersion,
                    MinimumSupportedVersion =
                        manifest.MinimumSupportedVersion ?? string.Empty,
                    DownloadUrl = manifest.DownloadUrl,
                    FileSize = manifest.FileSize,
                    Sha256 = manifest.Sha256,
                    ReleaseNotesUrl = manifest.ReleaseNotesUrl,
                    Mandatory = manifest.Mandatory,
                    PublishedAt = manifest.PublishedAt,
                    SignatureAlgorithm = manifest.SignatureAlgorithm,
                    SigningKeyId = manifest.SigningKeyId
                }
            );
        }

        // The distribution layout adds schemaVersion, productId, platform, format, unpackedSize,
        // entryPoint and releaseNotes to the update fields, each in this fixed order.
        var lines = new List<string>
        {
            LauncherDistributionType,
            Encode(
                "schemaVersion",
                manifest.SchemaVersion.ToString(
                    CultureInfo.InvariantCulture
                )
            ),
            Encode("productId", manifest.ProductId),
            Encode("platform", manifest.Platform),
            Encode("format", manifest.Format),
            Encode("launcherVersion", manifest.LauncherVersion),
            Encode(
                "minimumSupportedVersion",
                manifest.MinimumSupportedVersion
            ),
            Encode("downloadUrl", manifest.DownloadUrl),
            Encode(
                "fileSize",
                manifest.FileSize.ToString(
                    CultureInfo.InvariantCulture
                )
            ),
            Encode(
                "unpackedSize",
                manifest.UnpackedSize.ToString(
                    CultureInfo.InvariantCulture
                )
            ),
            Encode("sha256", manifest.Sha256.ToUpperInvariant()),
            Encode("entryPoint", manifest.EntryPoint),
            Encode("releaseNotes", manifest.ReleaseNotes),
            Encode("releaseNotesUrl", manifest.ReleaseNotesUrl),
            Encode(
                "mandatory",
                manifest.Mandatory ? "true" : "false"
            ),
            Encode(
                "publishedAt",
                manifest.PublishedAt
                    .ToUniversalTime()
                    .ToString("O", CultureInfo.InvariantCulture)
            ),
            Encode(
                "signatureAlgorithm",
                manifest.SignatureAlgorithm
            ),
            Encode("signingKeyId", manifest.SigningKeyId)
        };

        // Files are sorted by path with an ordinal comparer, so the order in the manifest does not
        // affect the payload; each becomes file=base64(path):base64(size):base64(HASH). Duplicate
        // paths are kept as separate lines in their input order, because OrderBy is stable.
        lines.AddRange(
            manifest.Files
                .OrderBy(file => file.Path, StringComparer.Ordinal)
                .Select(file => Record(
                    "file",
                    file.Path,
                    file.Size.ToString(
                        CultureInfo.InvariantCulture
                    ),
                    file.Sha256.ToUpperInvariant()
                ))
        );

        return string.Join('\n', lines);
    }

    /// <summary>
    /// After the header fields, record groups follow in a fixed order: supportedVersion,
    /// targetRule, file, delta, languageFile.
    /// </summary>
    public static string ForPatchManifest(
        PatchManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // InstallStrategy is written as its integer value, so renaming enum members leaves
        // payloads unchanged but renumbering them changes them.
        var lines = new List<string>
        {
            PatchManifestType,
            Encode("gameId", manifest.GameId),
            Encode("patchVersion", manifest.PatchVersion),
            Encode(
                "packageSize",
                manifest.PackageSize.ToString(
                    CultureInfo.InvariantCulture
                )
            ),
            Encode(
                "packageSha256",
                manifest.PackageSha256.ToUpperInvariant()
            ),
            Encode(
                "createdAt",
                manifest.CreatedAt
                    .ToUniversalTime()
                    .ToString("O", CultureInfo.InvariantCulture)
            ),
            Encode(
                "installStrategy",
                ((int)manifest.InstallStrategy).ToString(
                    CultureInfo.InvariantCulture
                )
            ),
            Encode(
                "signatureAlgorithm",
                manifest.SignatureAlgorithm
            ),
            Encode("signingKeyId", manifest.SigningKeyId)
        };

        lines.AddRange(
            manifest.SupportedGameVersions
                .OrderBy(value => value, StringComparer.Ordinal)
                .Select(value => Record("supportedVersion", value))
        );

        // Target rules are sorted by key, so the enumeration order of the key/value collection
        // does not matter; each pair becomes targetRule=base64(key):base64(value).
        lines.AddRange(
            manifest.TargetRules
                .OrderBy(
                    pair => pair.Key,
                    StringComparer.Ordinal
                )
                .Select(pair => Record(
                    "targetRule",
                    pair.Key,
                    pair.Value
                ))
        );

        lines.AddRange(
            manifest.Files
                .OrderBy(
                    file => file.RelativePath,
                    StringComparer.Ordinal
                )
                .Select(file => Record(
                    "file",
                    file.RelativePath,
                    file.Size.ToString(
                        CultureInfo.InvariantCulture
                    ),
                    file.Sha256.ToUpperInvariant()
                ))
        );

        // Delta records are emitted only for files whose Delta is set, in the same path order as
        // the file records; a null FullFileRelativePath is encoded like an empty string.
        lines.AddRange(
            manifest.Files
                .Where(file => file.Delta is not null)
                .OrderBy(
                    file => file.RelativePath,
                    StringComparer.Ordinal
                )
                .Select(file => Record(
                    "delta",
                    file.RelativePath,
                    file.Delta!.Format,
                    file.Delta.SourceSha256.ToUpperInvariant(),
                    file.Delta.RelativePath,
                    file.Delta.Size.ToString(
                        CultureInfo.InvariantCulture
                    ),
                    file.Delta.Sha256.ToUpperInvariant(),
                    file.Delta.FullFileRelativePath
                ))
        );

        // Entries are sorted by ResourceId then FileName; entries equal on both keep their input
        // order, so reordering them in the manifest changes the payload. A null Size or Sha256
        // becomes an empty field, indistinguishable from an empty string.
        lines.AddRange(
            manifest.LanguageFiles
                .OrderBy(
                    file => file.ResourceId,
                    StringComparer.Ordinal
                )
                .ThenBy(
                    file => file.FileName,
                    StringComparer.Ordinal
                )
                .Select(file => Record(
                    "languageFile",
                    file.LanguageCode,
                    ((int)file.SourceType).ToString(
                        CultureInfo.InvariantCulture
                    ),
                    file.ResourceId,
                    file.FileName,
                    file.Size?.ToString(
                        CultureInfo.InvariantCulture
                    ),
                    file.Sha256?.ToUpperInvariant(),
                    file.Version,
                    file.Optional ? "true" : "false",
                    file.RequiresAuthorization
                        ? "true"
                        : "false"
                ))
        );

        return string.Join('\n', lines);
    }

    /// <summary>
    /// A null value is encoded as the base64 of no bytes, an empty string, so a null field yields
    /// "name=".
    /// </summary>
    private static string Encode(
        string? name,
        string? value)
    {
        var encodedValue = Convert.ToBase64String(
            Encoding.UTF8.GetBytes(value ?? string.Empty)
        );
        return name + "=" + encodedValue;
    }

    /// <summary>
    /// Each value is base64-encoded separately and joined with ':'; the base64 alphabet contains no
    /// ':', so the parts stay separable. With values "a" and null the result is name=YQ==: (empty
    /// second part).
    /// </summary>
    private static string Record(
        string name,
        params string?[] values)
    {
        return name + "=" + string.Join(
            ':',
            values.Select(value => Convert.ToBase64String(
                Encoding.UTF8.GetBytes(value ?? string.Empty)
            ))
        );
    }
}

/// <summary>
/// Carries the details of a refused package download: failure code, HTTP status, correlation id and
/// an optional backend reason code. The exception message is the same fixed text whatever arguments
/// are passed.
/// </summary>
public sealed class PackageAuthorizationException : Exception
{
    public PackageAuthorizationException(
        string failureCode,
        int httpStatus,
        string correlationId,
        string? backendReasonCode = null
    ) : base("Paket indirme yetkisi doğrulanamadı.")
    {
        FailureCode = failureCode;
        HttpStatus = httpStatus;
        CorrelationId = correlationId;
        BackendReasonCode = backendReasonCode;
    }

    public string FailureCode { get; }
    public int HttpStatus { get; }
    public string CorrelationId { get; }
    public string? BackendReasonCode { get; }
}

/// <summary>
/// One file of a package with its size and SHA-256; the delta property is left out of serialized
/// JSON when Delta is null.
/// </summary>
public sealed class PackageFileDefinition
{
    [JsonPropertyName("relativePath")]
    public string RelativePath { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("delta")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public XdeltaFileDefinition? Delta { get; set; }
}

/// <summary>
/// Describes a delta patch for one file: the hash the existing file must have, where the delta
/// lives, its size and hash, and an optional full-file path that is omitted from JSON when null.
/// Format defaults to "xdelta3-vcdiff" when not set.
/// </summary>
public sealed class XdeltaFileDefinition
{
    [JsonPropertyName("format")]
    public string Format { get; set; } = "xdelta3-vcdiff";

    [JsonPropertyName("sourceSha256")]
    public string SourceSha256 { get; set; } = string.Empty;

    [JsonPropertyName("relativePath")]
    public string RelativePath { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; } = string.Empty;

    [JsonPropertyName("fullFileRelativePath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FullFileRelativePath { get; set; }
}

/// <summary>
/// Summary of a packaged folder with counts, total size, a tree hash and its file list; these are
/// plain settable values and nothing here checks FileCount or TotalSize against Files.
/// </summary>
public sealed class PackageDefinition
{
    [JsonPropertyName("sourceFolder")]
    public string SourceFolder { get; set; } = string.Empty;

    [JsonPropertyName("outputFolder")]
    public string OutputFolder { get; set; } = string.Empty;

    [JsonPropertyName("fileCount")]
    public int FileCount { get; set; }

    [JsonPropertyName("totalSize")]
    public long TotalSize { get; set; }

    [JsonPropertyName("treeSha256")]
    public string TreeSha256 { get; set; } = string.Empty;

    [JsonPropertyName("unsafePathCount")]
    public int UnsafePathCount { get; set; }

    [JsonPropertyName("duplicateEntryCount")]
    public int DuplicateEntryCount { get; set; }

    [JsonPropertyName("files")]
    public List<PackageFileDefinition> Files { get; set; } = [];
}

/// <summary>
/// Record equality compares ApprovedSourceSha256 by array reference, so two rules with equal hash
/// lists in different arrays are not equal.
/// </summary>
public sealed record PatchCompatibilityFileRule(
    PatchFileOperationKind Operation,
    string[] ApprovedSourceSha256);
