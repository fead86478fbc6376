/*
 * Checks a launcher distribution manifest before an update is used and verifies its ECDSA
 * signature against pinned public keys. Either constructor reduces its key pins to
 * SubjectPublicKeyInfo bytes keyed by an ordinal key id, and takes a host list that is compared
 * ignoring case. ValidateMetadata enforces fixed product, version, URL, size, hash and file-list
 * rules. Verify runs those rules first, then checks the signature over the payload string built by
 * ManifestSigningPayload. Both methods signal failure only by throwing.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Updates;

public sealed class DistributionManifestVerifier
{
    /// <summary>
    /// Every value is stored as SubjectPublicKeyInfo bytes, whichever constructor ran, so Verify
    /// can import it with ImportSubjectPublicKeyInfo.
    /// </summary>
    private readonly IReadOnlyDictionary<string, byte[]> _pinnedKeys;
    private readonly HashSet<string> _hosts;

    /// <summary>
    /// Pins a single Base64 SubjectPublicKeyInfo key under one id; a bad Base64 string throws
    /// FormatException here.
    /// </summary>
    public DistributionManifestVerifier(string publicKey, string keyId, IEnumerable<string> hosts)
    {
        var key = Convert.FromBase64String(publicKey);
        _hosts = new HashSet<string>(hosts, StringComparer.OrdinalIgnoreCase);
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(key, out _);
        // Rejects any key that is not 256-bit or whose curve OID differs from this exact value.
        if (ecdsa.KeySize != 256 || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
            throw new CryptographicException("Güncelleme anahtarı ECDSA P-256 olmalıdır.");
        _pinnedKeys = new Dictionary<string, byte[]>(StringComparer.Ordinal) { [keyId] = key };
    }

    /// <summary>
    /// Each PEM key is imported, checked the same way, and re-exported so the stored form matches
    /// the single-key constructor.
    /// </summary>
    public DistributionManifestVerifier(IReadOnlyDictionary<string, string> pemPins, IEnumerable<string> hosts)
    {
        ArgumentNullException.ThrowIfNull(pemPins);
        if (pemPins.Count == 0)
            throw new ArgumentException("En az bir ECDSA P-256 anahtar pini gereklidir.", nameof(pemPins));
        _hosts = new HashSet<string>(hosts, StringComparer.OrdinalIgnoreCase);
        var keys = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var (keyId, pem) in pemPins)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            if (ecdsa.KeySize != 256 || ecdsa.ExportParameters(false).Curve.Oid.Value != "1.2.840.10045.3.1.7")
                throw new CryptographicException("Güncelleme anahtarı ECDSA P-256 olmalıdır.");
            keys[keyId] = ecdsa.ExportSubjectPublicKeyInfo();
        }
        _pinnedKeys = keys;
    }

    /// <summary>
    /// Throws InvalidDataException at the first rule that fails; it never looks at the signature
    /// itself.
    /// </summary>
    public void ValidateMetadata(LauncherDistributionManifest manifest)
    {
        if (manifest.SchemaVersion != 2 || manifest.ProductId != "evvetec.launcher.new" ||
            manifest.Platform != "win-x64" || manifest.Format is not ("zip-folder" or "zip-singlefile" or "exe-singlefile"))
            throw new InvalidDataException("Manifest bu WinUI x64 ürününe ait değil.");
        if (!Version.TryParse(manifest.LauncherVersion, out var version) || version.Revision < 0 ||
            manifest.LauncherVersion != version.ToString())
            throw new InvalidDataException("Dağıtım sürümü dört bölümlü olmalıdır.");
        if (manifest.MinimumSupportedVersion is not null &&
            (!Version.TryParse(manifest.MinimumSupportedVersion, out var minimum) || minimum.Revision < 0 || minimum > version))
            throw new InvalidDataException("Asgari sürüm geçersiz.");
        if (!IsAllowedUrl(manifest.DownloadUrl) || manifest.ReleaseNotesUrl is not null && !IsAllowedUrl(manifest.ReleaseNotesUrl))
            throw new InvalidDataException("Güncelleme kaynağı izinli HTTPS adresi değil.");
        // FileSize may be 1 byte to 512 MiB and UnpackedSize 1 byte to 2 GiB.
        if (manifest.FileSize is <= 0 or > 512L * 1024 * 1024 || manifest.UnpackedSize is <= 0 or > 2L * 1024 * 1024 * 1024 ||
            !Hash(manifest.Sha256))
            throw new InvalidDataException("Paket sınırları veya özeti geçersiz.");
        // A null ReleaseNotes passes because the null-conditional comparison yields false.
        if (manifest.PublishedAt == default || manifest.PublishedAt > DateTimeOffset.UtcNow.AddHours(24) ||
            manifest.ReleaseNotes?.Length > 20000)
            throw new InvalidDataException("Yayın bilgisi geçersiz.");
        var singleFile = manifest.Format is "zip-singlefile" or "exe-singlefile";
        // Single-file formats need exactly one listed file; folder formats need at least four,
        // matching the four required names checked below.
        if (manifest.Files is null || manifest.Files.Count > 5000 ||
            (singleFile
                ? manifest.EntryPoint is not ("OFLauncher.exe" or "OF Launcher.exe" or "EVVETEC.Launcher.exe") ||
                  manifest.Files.Count != 1
                : manifest.EntryPoint is not ("OFLauncher.exe" or "OF Launcher.exe" or "EVVETEC.Launcher.exe" or "EVVETEC.Launcher.New.exe") ||
                  manifest.Files.Count < 4))
            throw new InvalidDataException("Dağıtım dosya listesi geçersiz.");
        // For a bare EXE the package is the file itself, so its size and hash must equal the
        // package's.
        if (manifest.Format == "exe-singlefile" &&
            (manifest.FileSize != manifest.UnpackedSize ||
             !string.Equals(manifest.Files[0].Sha256, manifest.Sha256, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Tek dosya EXE manifesti boyut veya özet bütünlüğünü karşılamıyor.");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            // Paths are de-duplicated ignoring case, so "A.dll" and "a.dll" collide; zero-byte
            // files are allowed.
            if (file is null || !SafePath(file.Path) || !seen.Add(file.Path) || file.Size < 0 || !Hash(file.Sha256))
                throw new InvalidDataException("İmzalı dosya listesinde geçersiz veya çakışan yol var.");
            // checked throws OverflowException rather than wrapping, and the running comparison
            // exits as soon as the sum passes UnpackedSize.
            total = checked(total + file.Size);
            if (total > manifest.UnpackedSize) throw new InvalidDataException("Dosya boyutları paket sınırını aşıyor.");
        }
        var entryStem = Path.GetFileNameWithoutExtension(manifest.EntryPoint);
        // For folder formats, an entry of "EVVETEC.Launcher.exe" also needs
        // "EVVETEC.Launcher.dll", "EVVETEC.Launcher.pri" and "Microsoft.UI.Xaml.dll". This lookup
        // ignores case.
        foreach (var required in singleFile
                     ? new[] { manifest.EntryPoint }
                     : new[] { manifest.EntryPoint, entryStem + ".dll", entryStem + ".pri", "Microsoft.UI.Xaml.dll" })
            if (!seen.Contains(required)) throw new InvalidDataException("Zorunlu WinUI çalışma dosyası eksik: " + required);
        // The single listed file must be at least 50 MiB.
        if (singleFile && manifest.Files[0].Size < 50L * 1024 * 1024)
            throw new InvalidDataException("Tek EXE dağıtımı self-contained portable sınırını karşılamıyor.");
        // The listed sizes must add up to exactly UnpackedSize.
        if (total != manifest.UnpackedSize || manifest.SignatureAlgorithm != "ECDSA_P256_SHA256" ||
            string.IsNullOrWhiteSpace(manifest.SigningKeyId) || !_pinnedKeys.ContainsKey(manifest.SigningKeyId))
            throw new InvalidDataException("Dağıtım imza bilgisi geçersiz.");
    }

    public void Verify(LauncherDistributionManifest manifest)
    {
        ValidateMetadata(manifest);
        // The key lookup is repeated here to obtain the pinned bytes for the key id.
        if (string.IsNullOrWhiteSpace(manifest.Signature) || string.IsNullOrWhiteSpace(manifest.SigningKeyId) ||
            !_pinnedKeys.TryGetValue(manifest.SigningKeyId, out var key))
            throw new InvalidDataException("Dağıtım imzası eksik.");
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(key, out _);
            // The Base64 signature is checked against the UTF-8 bytes of the payload with SHA-256,
            // in the default IEEE P1363 r||s layout of VerifyData.
            if (!ecdsa.VerifyData(
                    Encoding.UTF8.GetBytes(ManifestSigningPayload.ForLauncherDistribution(manifest)),
                    Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256))
                throw new CryptographicException("Dağıtım imzası doğrulanamadı.");
        }
        catch (FormatException) { throw new CryptographicException("Dağıtım imzası geçersiz."); }
    }

    public bool IsAllowedUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == "https" && uri.IsDefaultPort &&
        uri.UserInfo.Length == 0 && _hosts.Contains(uri.Host);

    /// <summary>
    /// Requires exactly 64 hex characters in either case; null fails.
    /// </summary>
    public static bool Hash(string? value) => value?.Length == 64 && value.All(char.IsAsciiHexDigit);

    /// <summary>
    /// Accepts only relative paths separated by forward slashes; the colon check also excludes
    /// drive letters.
    /// </summary>
    public static bool SafePath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 220 || value.Contains('\\') || value.StartsWith('/') ||
            value.Contains(':') || value.Any(c => char.IsControl(c) || "<>\"|?*".Contains(c)))
            return false;
        foreach (var part in value.Split('/'))
        {
            // The stem is the text before the first dot, so "nul.txt" and "COM1.log" are rejected
            // while "CONFIG" and "COM0" pass.
            var stem = part.Split('.')[0].ToUpperInvariant();
            // Empty segments from "a//b" or a trailing slash fail here.
            if (part is "" or "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                stem is "CON" or "PRN" or "AUX" or "NUL" ||
                stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && stem[3] is >= '1' and <= '9')
                return false;
        }
        return true;
    }
}
