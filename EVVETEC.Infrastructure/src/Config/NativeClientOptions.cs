/*
 * Holds the launcher's public client identity, loopback callback addresses and per-role ECDSA
 * public key pins, and loads them from an embedded JSON resource. Production hands the resource
 * stream to NativeProductionConfiguration.Read. Read caps the size, rejects repeated property
 * names and requires an exact set of top-level keys. It then checks delivery host names against
 * fixed patterns and builds each pin dictionary through Keys, which shares one fingerprint set
 * across all roles. The Require methods let callers confirm, before a feature runs, that the
 * loaded options are complete, and each throws its own exception type.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Security.Cryptography;

namespace EVVETEC.Infrastructure.Config;

/// <summary>Public native identity and API base. No secret fields are allowed here.</summary>
public sealed record NativeClientOptions
{
    public const string ApiBase = "https://launcher.vendor.example/api/native/v1/";
    public const string Portal = "https://portal.vendor.example";
    public const string Callback = "http://127.0.0.1:53682/talsavo/callback";
    public const string Scope = "launcher.catalog.read launcher.release.read launcher.entitlement.read launcher.delivery.request";
    /// <summary>
    /// LoopbackPort feeds CallbackUri and LoginStartUri, but the Callback constant keeps its fixed
    /// port whatever LoopbackPort is set to.
    /// </summary>
    public int LoopbackPort { get; init; } = 53682;
    public string CallbackUri => $"http://127.0.0.1:{LoopbackPort}/talsavo/callback";
    public string LoginStartUri => $"http://127.0.0.1:{LoopbackPort}/giris-baslat";
    public string PublicClientId { get; init; } = "";
    public IReadOnlyDictionary<string, string> CatalogPins { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> QaPins { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> DeliveryPins { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> UpdatePins { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> ArtifactPins { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> PackagePins { get; init; } = new Dictionary<string, string>();
    public IReadOnlySet<string> DeliveryHosts { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Requires a hyphenated "D"-format GUID and at least one catalog pin. The empty default
    /// PublicClientId therefore makes this false.
    /// </summary>
    public bool IsConfigured =>
        Guid.TryParseExact(PublicClientId, "D", out _) &&
        CatalogPins.Count > 0;
    public bool IsDeliveryConfigured => IsConfigured && PackagePins.Count > 0 && DeliveryPins.Count > 0 && DeliveryHosts.Count > 0;

    public static NativeClientOptions Production()
    {
        using var stream = typeof(NativeClientOptions).Assembly.GetManifestResourceStream(
            "EVVETEC.NativeProductionConfiguration.json");
        // A missing resource yields default options whose IsConfigured is false. The failure then
        // surfaces later, when RequireCatalogConfiguration is called.
        return stream is not null ? NativeProductionConfiguration.Read(stream) : new NativeClientOptions();
    }

    public void RequireCatalogConfiguration()
    {
        if (!IsConfigured)
        {
            throw new NativeConfigurationException();
        }
    }

    public void RequireUpdateConfiguration()
    {
        if (UpdatePins.Count == 0)
        {
            throw new NativeUpdateConfigurationException();
        }
    }

    public void RequireProductionReleaseConfiguration()
    {
        // The catalog check runs first, so a missing identity raises NativeConfigurationException
        // instead of the generic InvalidDataException below.
        RequireCatalogConfiguration();
        if (!IsDeliveryConfigured)
        {
            throw new InvalidDataException("Native üretim dağıtımı için paket, teslimat anahtarları ve izinli sunucular eksiksiz tanımlanmalıdır.");
        }

        // Update pins are checked before artifact pins, so a build lacking both reports
        // NativeUpdateConfigurationException.
        RequireUpdateConfiguration();
        if (ArtifactPins.Count == 0)
        {
            throw new InvalidDataException("Native üretim dağıtımı için artifactPins güven anahtarı zorunludur.");
        }
    }
}

public sealed class NativeConfigurationException : InvalidOperationException
{
    public NativeConfigurationException()
        : base("Launcher kimliği ve katalog güven anahtarı bu derlemeye eklenmemiş. Doğrulanmış Launcher yapılandırması gerekiyor.")
    {
    }
}

public sealed class NativeUpdateConfigurationException : InvalidOperationException
{
    public NativeUpdateConfigurationException()
        : base("Güncelleme kanalı henüz yayımlanmadı. İmzalı katalog için giriş yapabilirsiniz; paket işlemleri kapalı kalır.")
    { }
}

public static class NativeProductionConfiguration
{
    public static NativeClientOptions Read(Stream input)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[1024];
        int n;
        while ((n = input.Read(chunk)) > 0)
        {
            // Input is read in 1 KiB chunks and rejected once the total would pass 16384 bytes.
            // Exactly 16384 bytes is accepted, and one byte more throws.
            if (buffer.Length + n > 16 * 1024) throw new InvalidDataException("Native public yapılandırma boyutu geçersiz.");
            buffer.Write(chunk, 0, n);
        }
        try
        {
            using var document = JsonDocument.Parse(buffer.ToArray(), new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // JsonDocument does not reject repeated property names by default, so this walk
            // rejects any repeated name at any depth before properties are looked up.
            Unique(root);
            // After removing the optional qaPins and artifactPins, the top-level names sorted
            // ordinally must equal exactly these seven, so a missing or extra key fails.
            Require(root.EnumerateObject().Select(p => p.Name).ToArray()
                .Where(n => n is not ("qaPins" or "artifactPins")).Order(StringComparer.Ordinal)
                .SequenceEqual(["catalogPins", "deliveryHosts", "deliveryPins", "packagePins", "publicClientId", "schemaVersion", "updatePins"]));
            var identifier = root.GetProperty("publicClientId").GetString();
            // schemaVersion must be the number 1, and the id must be a lowercase "D"-format GUID,
            // so uppercase hex fails. A non-numeric schemaVersion throws from GetInt32 and is
            // wrapped by the catch below.
            Require(root.GetProperty("schemaVersion").GetInt32() == 1 && Guid.TryParseExact(identifier, "D", out _) && identifier == identifier!.ToLowerInvariant());
            // This one set is passed to every Keys call, so it spans all roles.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var hosts = root.GetProperty("deliveryHosts");
            // Up to 10 hosts are allowed. An empty array passes here but leaves
            // IsDeliveryConfigured false.
            Require(hosts.ValueKind == JsonValueKind.Array && hosts.GetArrayLength() <= 10);
            var validatedHosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var host in hosts.EnumerateArray())
            {
                var value = host.GetString();
                // Each host must fully match one of three lowercase patterns. Add rejects a
                // repeat, including one that differs only in case.
                Require(value is not null && System.Text.RegularExpressions.Regex.IsMatch(value, "^(?:launcher\\.vendor\\.example|[a-f0-9]{32}\\.r2\\.cloudflarestorage\\.com|[a-z0-9][a-z0-9-]{0,62}\\.[a-z0-9][a-z0-9-]{0,62}\\.workers\\.dev)$") && validatedHosts.Add(value));
            }
            return new NativeClientOptions
            {
                PublicClientId = identifier!,
                CatalogPins = Keys("catalog", root, seen),
                UpdatePins = Keys("update", root, seen),
                ArtifactPins = Keys("artifact", root, seen),
                PackagePins = Keys("package", root, seen),
                DeliveryPins = Keys("delivery", root, seen),
                QaPins = Keys("qa", root, seen),
                DeliveryHosts = validatedHosts
            };
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or ArgumentException or KeyNotFoundException or CryptographicException)
        {
            throw new InvalidDataException("Native public yapılandırma doğrulanamadı.", ex);
        }
    }

    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                Require(names.Add(property.Name));
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in value.EnumerateArray()) Unique(item);
        }
    }

    private static void Require(bool condition)
    {
        if (!condition)
        {
            throw new InvalidDataException("Native public yapılandırma doğrulanamadı.");
        }
    }

    private static IReadOnlyDictionary<string, string> Keys(string role, JsonElement root, HashSet<string> seen)
    {
        // Only qa and artifact pins may be absent, and they yield an empty dictionary. The other
        // roles are guaranteed present by the top-level key check.
        if (role is "qa" or "artifact" && !root.TryGetProperty(role + "Pins", out _))
        {
            return new Dictionary<string, string>();
        }
        var pins = root.GetProperty(role + "Pins");
        Require(pins.ValueKind == JsonValueKind.Object);
        var properties = pins.EnumerateObject().ToArray();
        // Each role holds at most three keys, catalog needs at least one, and package and qa allow
        // at most one.
        Require(properties.Length <= 3 && (role != "catalog" || properties.Length != 0) && (role is not ("package" or "qa") || properties.Length <= 1));
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var pin in properties)
        {
            var officialPackage = role == "package" && pin.Name == "package-release-2026-01";
            // Names must be the role prefix followed by 1 to 60 lowercase letters, digits or
            // hyphens. For example, "native-catalog-a1" is valid for catalog and "staging-x" for
            // package. The one fixed package name skips this pattern but must match the embedded
            // key below.
            var prefix = role == "package" ? "staging" : role == "qa" ? "staging-qa" : "native-" + role;
            Require(officialPackage || System.Text.RegularExpressions.Regex.IsMatch(pin.Name, "^" + prefix + "-[a-z0-9-]{1,60}$"));
            var value = pin.Value.GetString();
            // The value must be a single PEM public key block of at most 1024 characters.
            Require(value is not null && value.Length <= 1024 && System.Text.RegularExpressions.Regex.IsMatch(value, "^-----BEGIN PUBLIC KEY-----[A-Za-z0-9+/=\\r\\n]+-----END PUBLIC KEY-----\\s*$"));
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(value);
            var parameters = ecdsa.ExportParameters(false);
            var key = ecdsa.ExportSubjectPublicKeyInfo();
            // The key must use the required named-curve OID. Its SHA-256 fingerprint over
            // SubjectPublicKeyInfo must also be new to the shared set, so the same key under two
            // names or two roles fails.
            Require(parameters.Curve.Oid.Value == "1.2.840.10045.3.1.7" && seen.Add(Convert.ToHexString(SHA256.HashData(key))));
            if (officialPackage) {
                // For the fixed package name, the imported key must equal these embedded bytes
                // exactly.
                Require(key.SequenceEqual(Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==")));
            }
            // The original PEM text is stored under its name. Unique has already ruled out
            // repeated names, so Add cannot collide.
            result.Add(pin.Name, value!);
        }
        return result;
    }
}
