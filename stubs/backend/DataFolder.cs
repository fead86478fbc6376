// Stand-in for the EVVETEC launcher's backend: reads its data folder and prepares each patch the way the
// publisher does (a zip of the patch folder, a signed manifest, an OYNPKG3 package encrypted under a fresh key).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using EVVETEC.Shared.Models;

namespace EVVETEC.Stubs.Backend;

sealed record GameEntry(string GameId, string Name, string Slug, string? SteamAppId, int ForumThreadId, string ReleaseId,
    string PatchVersion, string[] SupportedGameVersions, string? Description, string PatchFolder, JsonObject Source,
    string VariantKey = "primary", string? VariantLabel = null)
{
    public string? ForumUrl => ForumThreadId > 0 ? $"https://forum.example/konular/{Slug}.{ForumThreadId}/" : null;
    /// <summary>The game's releases, one for each variant, the primary first.</summary>
    public List<GameEntry> Variants { get; init; } = [];
}

sealed record UpdateEntry(string LauncherVersion, string MinimumSupportedVersion, string FilePath, string FileName, bool Mandatory, string? ReleaseNotesUrl);

/// <summary>
/// catalog.json holds "games" (gameId, name, slug, steamAppId, forumThreadId, releaseId, patchVersion,
/// supportedGameVersions, description, patchFolder; optional "variants" (key, label, patchVersion, releaseId, patchFolder),
/// each its own release, in place of the game's one; an "installation" object is laid over the release's game
/// definition, any other field is published in the catalog row as given) and optionally "user" (xfId, username),
/// "announcements", "sponsorCampaigns" and "update" (launcherVersion, minimumSupportedVersion, file, mandatory,
/// releaseNotesUrl). Files under images/&lt;host&gt;/&lt;path&gt; are served on image hosts; steam/ is copied to the
/// bootstrap's Steam root.
/// </summary>
sealed class DataFolder
{
    public required string Folder { get; init; }
    public required List<GameEntry> Games { get; init; }
    public required JsonArray Announcements { get; init; }
    public required JsonArray SponsorCampaigns { get; init; }
    public UpdateEntry? Update { get; init; }
    public JsonObject? User { get; init; }
    /// <summary>The folder's files as they were read (see <see cref="StampOf"/>).</summary>
    public string? Stamp { get; init; }

    /// <summary>Each file's path, size and last write time: it changes when a file is written, added or removed.</summary>
    public static string? StampOf(string folder) => !Directory.Exists(folder) ? null : string.Join('\n',
        Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(path => new FileInfo(path)).Select(file => $"{file.FullName}|{file.Length}|{file.LastWriteTimeUtc.Ticks}"));

    public static DataFolder Read(string folder)
    {
        folder = Path.GetFullPath(folder);
        var stamp = StampOf(folder);
        var root = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "catalog.json")))!.AsObject();
        var games = new List<GameEntry>();
        foreach (var node in root["games"]!.AsArray())
        {
            var game = node!.AsObject();
            string Text(JsonObject row, string name) => (string?)row[name] ?? throw new InvalidDataException($"catalog.json: games[].{name} eksik.");
            // Without a variants list the game itself is its one ("primary") release.
            var variants = (game["variants"]?.AsArray().Select(v => v!.AsObject()) ?? [game]).Select(row => new GameEntry(
                Text(game, "gameId").ToLowerInvariant(), Text(game, "name"), Text(game, "slug"), (string?)game["steamAppId"],
                (int?)game["forumThreadId"] ?? 0, Text(row, "releaseId").ToLowerInvariant(), (string?)row["patchVersion"] ?? Text(game, "patchVersion"),
                game["supportedGameVersions"]?.AsArray().Select(v => (string)v!).ToArray() ?? [], (string?)game["description"],
                Path.GetFullPath(Path.Combine(folder, Text(row, "patchFolder"))), game, (string?)row["key"] ?? "primary", (string?)row["label"])).ToList();
            foreach (var entry in variants)
                if (!Guid.TryParseExact(entry.GameId, "D", out _) || !Guid.TryParseExact(entry.ReleaseId, "D", out _) || !Directory.Exists(entry.PatchFolder))
                    throw new InvalidDataException($"catalog.json: {entry.Slug} kimlikleri veya yama klasörü geçersiz.");
            games.Add(variants[0] with { Variants = variants });
        }
        UpdateEntry? update = null;
        if (root["update"] is JsonObject u)
        {
            var file = Path.GetFullPath(Path.Combine(folder, (string)u["file"]!));
            update = new UpdateEntry((string)u["launcherVersion"]!, (string?)u["minimumSupportedVersion"] ?? "1.0.0.0", file, Path.GetFileName(file), (bool?)u["mandatory"] ?? false,
                (string?)u["releaseNotesUrl"]);
        }
        return new DataFolder
        {
            Folder = folder, Stamp = stamp, Games = games, Update = update, User = root["user"] as JsonObject,
            Announcements = root["announcements"]?.DeepClone().AsArray() ?? [],
            SponsorCampaigns = root["sponsorCampaigns"]?.DeepClone().AsArray() ?? []
        };
    }
}

/// <summary>One game's published package: the plain zip's signed manifest and its encrypted form.</summary>
sealed class PatchPackage
{
    const int ChunkSize = 4 * 1024 * 1024;
    public required GameEntry Game { get; init; }
    public required PatchManifest Manifest { get; init; }
    public required EncryptedPackageDescriptor Descriptor { get; init; }
    public required byte[] Key { get; init; }
    public required string CiphertextPath { get; init; }

    public static PatchPackage Build(GameEntry game, string work, ECDsa packageKey, string packageKeyId)
    {
        Directory.CreateDirectory(work);
        var zipPath = Path.Combine(work, game.ReleaseId + ".zip");
        var files = new List<PackageFileDefinition>();
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            foreach (var path in Directory.GetFiles(game.PatchFolder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var relative = Path.GetRelativePath(game.PatchFolder, path).Replace('\\', '/');
                var bytes = File.ReadAllBytes(path);
                files.Add(new PackageFileDefinition { RelativePath = relative, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
                var entry = zip.CreateEntry(relative, CompressionLevel.Optimal);
                entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var stream = entry.Open();
                stream.Write(bytes);
            }
        }
        var plain = File.ReadAllBytes(zipPath);
        var manifest = new PatchManifest
        {
            GameId = game.GameId, PatchVersion = game.PatchVersion, SupportedGameVersions = game.SupportedGameVersions.ToList(),
            PackageSha256 = Convert.ToHexString(SHA256.HashData(plain)), PackageSize = plain.Length,
            CreatedAt = DateTimeOffset.FromUnixTimeSeconds(DateTimeOffset.UtcNow.ToUnixTimeSeconds()),
            InstallStrategy = InstallStrategyKind.FileOverlay, Files = files,
            SignatureAlgorithm = ManifestSigningPayload.EcdsaP256Sha256, SigningKeyId = packageKeyId
        };
        manifest.Signature = Convert.ToBase64String(packageKey.SignData(
            Encoding.UTF8.GetBytes(ManifestSigningPayload.ForPatchManifest(manifest)), HashAlgorithmName.SHA256));

        var key = RandomNumberGenerator.GetBytes(32);
        var keyId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        var header = Header(manifest, keyId, RandomNumberGenerator.GetBytes(8));
        var cipherPath = Path.Combine(work, game.ReleaseId + ".oynpkg");
        using (var output = File.Create(cipherPath))
        using (var aes = new AesGcm(key, 16))
        {
            output.Write(header);
            byte[] nonce = new byte[12], record = new byte[24], aad = new byte[header.Length + 8];
            header.AsSpan(72, 8).CopyTo(nonce);
            header.CopyTo(aad, 0);
            for (uint index = 0; index * (long)ChunkSize < plain.Length; index++)
            {
                var chunk = plain.AsSpan((int)(index * ChunkSize), (int)Math.Min(ChunkSize, plain.Length - index * (long)ChunkSize));
                BinaryPrimitives.WriteUInt32LittleEndian(record, index);
                BinaryPrimitives.WriteUInt32LittleEndian(record.AsSpan(4), (uint)chunk.Length);
                record.AsSpan(0, 8).CopyTo(aad.AsSpan(header.Length));
                BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), index);
                var cipher = new byte[chunk.Length];
                aes.Encrypt(nonce, chunk, cipher, record.AsSpan(8, 16), aad);
                output.Write(record);
                output.Write(cipher);
            }
        }
        var ciphertext = File.ReadAllBytes(cipherPath);
        var descriptor = new EncryptedPackageDescriptor
        {
            GameId = game.GameId, PatchVersion = game.PatchVersion, KeyId = keyId, PlaintextSize = plain.Length,
            PlaintextSha256 = manifest.PackageSha256.ToLowerInvariant(), CiphertextSize = ciphertext.Length,
            CiphertextSha256 = Convert.ToHexStringLower(SHA256.HashData(ciphertext)), HeaderSha256 = Convert.ToHexStringLower(SHA256.HashData(header)),
            ChunkSize = ChunkSize, ManifestPayloadSha256 = EncryptedPackageDescriptor.ManifestIdentity(manifest), SigningKeyId = packageKeyId
        };
        descriptor.Signature = Convert.ToBase64String(packageKey.SignData(Encoding.UTF8.GetBytes(descriptor.SigningPayload()), HashAlgorithmName.SHA256));
        return new PatchPackage { Game = game, Manifest = manifest, Descriptor = descriptor, Key = key, CiphertextPath = cipherPath };
    }

    // OYNPKG3 header: magic, format 3, chunk size, plaintext size and SHA-256, key id, nonce prefix,
    // identity lengths, variant flag (0 = full), then the ASCII game id and patch version.
    static byte[] Header(PatchManifest manifest, string keyId, byte[] prefix)
    {
        var header = new byte[88 + manifest.GameId.Length + manifest.PatchVersion.Length];
        "OYNPKG03"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(8), 3);
        BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(12), ChunkSize);
        BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(16), (ulong)manifest.PackageSize);
        Convert.FromHexString(manifest.PackageSha256).CopyTo(header, 24);
        Convert.FromHexString(keyId).CopyTo(header, 56);
        prefix.CopyTo(header, 72);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(80), (ushort)manifest.GameId.Length);
        BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(82), (ushort)manifest.PatchVersion.Length);
        Encoding.ASCII.GetBytes(manifest.GameId + manifest.PatchVersion).CopyTo(header, 88);
        return header;
    }
}
