// Stand-in for the EVVETEC launcher's backend: the signing keys it makes on every start, one per role, and the
// signed native document envelope ("evvetec.native-document.v1") it wraps its catalog, releases and leases in.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace EVVETEC.Stubs.Backend;

sealed class RoleKeys : IDisposable
{
    public const string Catalog = "native-catalog-standin", Delivery = "native-delivery-standin", Update = "native-update-standin",
        Artifact = "native-artifact-standin", Package = "staging-standin", UnpinnedCatalog = "native-catalog-unpinned";
    public const string Issuer = "https://launcher.evvetec.example", Audience = "of-launcher-native-v1";
    readonly Dictionary<string, ECDsa> _keys = new[] { Catalog, Delivery, Update, Artifact, Package, UnpinnedCatalog }
        .ToDictionary(id => id, _ => ECDsa.Create(ECCurve.NamedCurves.nistP256));

    public ECDsa this[string keyId] => _keys[keyId];
    public string Pem(string keyId) => _keys[keyId].ExportSubjectPublicKeyInfoPem();

    /// <summary>Signs <paramref name="data"/> as a native document of <paramref name="kind"/>; returns the envelope bytes.</summary>
    public byte[] Envelope(string kind, string keyId, JsonObject data, string documentId, DateTimeOffset issued, DateTimeOffset expires)
    {
        var payload = Encoding.UTF8.GetBytes(new JsonObject
        {
            ["schemaVersion"] = 1, ["issuer"] = Issuer, ["audience"] = Audience, ["channel"] = "private", ["documentId"] = documentId,
            ["issuedAt"] = issued.ToUnixTimeSeconds(), ["expiresAt"] = expires.ToUnixTimeSeconds(), ["data"] = data
        }.ToJsonString());
        var payloadSha = Convert.ToHexStringLower(SHA256.HashData(payload));
        var signature = _keys[keyId].SignData(Encoding.UTF8.GetBytes($"evvetec.native-document.v1\n1\n{kind}\n{keyId}\n{payloadSha}"),
            HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        return Encoding.UTF8.GetBytes(new JsonObject
        {
            ["schemaVersion"] = 1, ["kind"] = kind, ["algorithm"] = "ECDSA_P256_SHA256_DER", ["signingKeyId"] = keyId,
            ["payload"] = Convert.ToBase64String(payload), ["payloadSha256"] = payloadSha, ["signature"] = Convert.ToBase64String(signature)
        }.ToJsonString());
    }

    public void Dispose()
    {
        foreach (var key in _keys.Values) key.Dispose();
    }
}
