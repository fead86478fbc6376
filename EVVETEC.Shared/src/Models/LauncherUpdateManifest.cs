namespace EVVETEC.Shared.Models;

/// <summary>
/// The signed single-file launcher update, as ManifestSigningPayload.ForLauncherUpdate signs it.
/// </summary>
public class LauncherUpdateManifest
{
    public string LauncherVersion { get; set; } = string.Empty;
    public string MinimumSupportedVersion { get; set; } = string.Empty;
    public string DownloadUrl { get; set; } = string.Empty;
    public long FileSize { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string? ReleaseNotesUrl { get; set; }
    public bool Mandatory { get; set; }
    public DateTimeOffset PublishedAt { get; set; }
    public string? SignatureAlgorithm { get; set; }
    public string SigningKeyId { get; set; } = string.Empty;
    public string? Signature { get; set; }
}

/// <summary>
/// The v2 distribution manifest: the update fields plus the product, platform, format and the
/// files of the unpacked build.
/// </summary>
public sealed class LauncherDistributionManifest : LauncherUpdateManifest
{
    public int SchemaVersion { get; set; }
    public string ProductId { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string Format { get; set; } = string.Empty;
    public long UnpackedSize { get; set; }
    public string EntryPoint { get; set; } = string.Empty;
    public string? ReleaseNotes { get; set; }
    public List<LauncherDistributionFile> Files { get; set; } = [];
}

public sealed class LauncherDistributionFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    public string Sha256 { get; set; } = string.Empty;
}
