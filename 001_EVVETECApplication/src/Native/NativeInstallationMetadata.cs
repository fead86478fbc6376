using System.Text.Json;
using System.Text.Json.Serialization;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application.Native;

/// <summary>
/// Holds the verified patch details of one installed game. Game and manifest are kept private and
/// handed out only as copies.
/// </summary>
public sealed class NativeInstallationMetadata
{
    private static readonly JsonSerializerOptions EnumJson = new()
    {
        Converters = { new JsonStringEnumConverter() }
    };

    private readonly GameDefinition game;
    private readonly PatchManifest manifest;

    /// <summary>
    /// Set only through object initializers inside this class.
    /// </summary>
    internal EncryptedPackageDescriptor Descriptor { get; private init; } = default!;
    internal byte[] SignedRelease { get; private init; } = [];

    private NativeInstallationMetadata(
        GameDefinition game,
        PatchManifest manifest,
        string releaseId,
        string bindingSha,
        DateTimeOffset expires)
    {
        this.game = game;
        this.manifest = manifest;
        ReleaseId = releaseId;
        ReleaseBindingSha256 = bindingSha;
        ExpiresAt = expires;
    }

    public string ReleaseId { get; }
    public string ReleaseBindingSha256 { get; }
    public DateTimeOffset ExpiresAt { get; }

    public GameDefinition Game
    {
        get
        {
            // A JSON round trip gives each caller its own copy, so setting SelectedReleaseId or
            // editing the result never changes the stored game. The copy always carries this
            // instance's ReleaseId.
            var copy = JsonSerializer.Deserialize<GameDefinition>(JsonSerializer.Serialize(game))!;
            copy.SelectedReleaseId = ReleaseId;
            return copy;
        }
    }

    /// <summary>
    /// A fresh copy on every read, so callers cannot change the stored manifest.
    /// </summary>
    public PatchManifest Manifest => JsonSerializer.Deserialize<PatchManifest>(JsonSerializer.Serialize(manifest))!;

    private static void Require(bool value)
    {
        if (!value) throw new InvalidDataException("Native kurulum metadata bağı doğrulanamadı.");
    }
}
