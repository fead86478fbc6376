using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Installation.Engine;
using EVVETEC.Installation.InstallStrategies;
using EVVETEC.Installation.Security;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Tests;

public sealed class InstallationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evvetec-install-").FullName;
    private readonly AppConfiguration _config;

    public InstallationTests() => _config = new AppConfiguration { CacheRoot = Dir("Cache") };

    public void Dispose()
    {
        Directory.Delete(_root, true);
        if (Directory.Exists(_config.EphemeralRuntimeRoot)) Directory.Delete(_config.EphemeralRuntimeRoot, true);
    }

    [Fact]
    public async Task InstallFailingAfterTheFilesAreWrittenPutsTheFolderBack()
    {
        var (engine, game, folder) = await PrepareInstallAsync();
        var before = Contents(folder);
        // A file where the State folder belongs makes the install record fail after the patch is written.
        File.WriteAllText(_config.StateRoot, "");

        var result = await engine.InstallAsync(game, folder, StoreProvider.Manual, new Progress<InstallationProgress>());

        Assert.False(result.Success);
        Assert.True(result.RollbackSucceeded, result.ErrorMessage);
        Assert.Equal(before, Contents(folder));
    }

    [Fact]
    public async Task SteamLocatorReadsTheAppManifestInALibraryListedInLibraryFolders()
    {
        var steam = Dir("Steam", "steamapps");
        var library = Dir("Library");
        var folder = Dir("Library", "steamapps", "common", "Test Game");
        File.WriteAllText(Path.Combine(folder, "Game.exe"), "exe");
        File.WriteAllText(Path.Combine(steam, "libraryfolders.vdf"),
            $"\"libraryfolders\" {{ \"1\" {{ \"path\" \"{library.Replace("\\", "\\\\")}\" }} }}");
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_4000.acf"),
            "\"AppState\" { \"appid\" \"4000\" \"installdir\" \"Test Game\" \"buildid\" \"123456\" }");
        var store = new StoreDefinition { Provider = StoreProvider.Steam, IsEnabled = true, SteamAppId = "4000", ExpectedExecutable = "Game.exe" };
        var detection = new GameDetectionDefinition { SteamBuildIdGameVersions = { ["123456"] = "1.2" } };

        var found = Assert.Single(await new SteamGameLocator(new GameFolderValidator(), Path.GetDirectoryName(steam)).LocateAsync(store, detection));

        Assert.Equal(StoreLocatorStatus.FoundValid, found.Status);
        Assert.Equal((folder, "123456", "1.2"), (found.InstallPath, found.DetectedSteamBuildId, found.DetectedGameVersion));
    }

    [Fact]
    public async Task DeletingABackupFoundAtTheGameFolderRootRemovesOnlyItsMetadata()
    {
        var folder = Dir("Game");
        File.WriteAllText(Path.Combine(folder, "Game.exe"), "exe");
        File.WriteAllText(Path.Combine(folder, "backup-metadata.json"), """{ "backupId": "old-backup", "gameId": "game", "patchVersion": "1.0" }""");
        var backups = new BackupEngine(Dir("Backups"));
        Assert.NotNull(await backups.DiscoverGameFolderBackupAsync("game", folder));

        Assert.True(backups.TryDeleteBackup("old-backup"));
        Assert.Equal(["Game.exe"], Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName));
    }

    [Fact]
    public async Task CleaningAPriorPatchAfterTheGameFolderMovedRestoresIntoTheNewFolder()
    {
        var folder = Dir("Game");
        File.WriteAllText(Path.Combine(folder, "data.txt"), "english");
        var backups = new BackupEngine(Dir("Backups"));
        var backup = await backups.BackupFilesAsync("game", folder, StoreProvider.Manual, "1.0", ["data.txt"], new Progress<string>());
        File.WriteAllText(Path.Combine(folder, "data.txt"), "türkçe");
        var moved = Path.Combine(_root, "Moved");
        Directory.Move(folder, moved);
        Assert.NotNull(await backups.DiscoverGameFolderBackupAsync("game", moved));

        var result = await backups.CleanupObsoletePriorPatchFilesAsync(backup.BackupId!, ["data.txt"], new HashSet<string>(), moved, new Progress<string>());

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal("english", File.ReadAllText(Path.Combine(moved, "data.txt")));
    }

    [Fact]
    public async Task ZipEntryClimbingOutOfItsFolderIsRefusedBeforeAnythingIsWritten()
    {
        var zipPath = Path.Combine(_root, "evil.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            zip.CreateEntry("ok.txt");
            zip.CreateEntry("../x");
        }
        using (var archive = ZipFile.OpenRead(zipPath))
            Assert.Equal("../x", Assert.Single(ZipSecurity.FindUnsafeEntries(archive)).FullName);

        var destination = Path.Combine(_root, "out", "extract");
        await Assert.ThrowsAsync<InvalidDataException>(() => ZipSecurity.SafeExtractAsync(zipPath, destination, null, default));
        Assert.False(Directory.Exists(Path.Combine(_root, "out")));
    }

    /// <summary>
    /// A game folder with Game.exe and data.txt, a signed package that replaces data.txt and adds
    /// tr/font.txt, and the engine joined as LauncherServices joins it, served by a delivery that
    /// hands over the package zip.
    /// </summary>
    private async Task<(InstallationEngine, GameDefinition, string)> PrepareInstallAsync()
    {
        var folder = Dir("Game");
        File.WriteAllText(Path.Combine(folder, "Game.exe"), "exe");
        File.WriteAllText(Path.Combine(folder, "data.txt"), "english");
        var source = Dir("Patch", "tr");
        File.WriteAllText(Path.Combine(source, "font.txt"), "font");
        File.WriteAllText(Path.Combine(source, "..", "data.txt"), "türkçe");
        var package = await new PackageBuilder().BuildPackageAsync(Path.GetDirectoryName(source)!, Dir("Out"), "test-game", "1.0.0",
            InstallStrategyKind.FileOverlay);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = package.Manifest!;
        (manifest.SignatureAlgorithm, manifest.SigningKeyId) = ("ECDSA_P256_SHA256", "test-key");
        manifest.Signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(ManifestSigningPayload.ForPatchManifest(manifest)), HashAlgorithmName.SHA256));
        var game = new GameDefinition
        {
            GameId = "test-game", PatchVersion = "1.0.0",
            StoreDefinitions = [new StoreDefinition { Provider = StoreProvider.Manual, IsEnabled = true, ExpectedExecutable = "Game.exe" }]
        };
        // The sign-in, catalog and download transport serve other jobs; this delivery hands over the zip itself.
        var engine = new InstallationEngine(null!, new ActiveAccount(), null!, new ZipDelivery(manifest, package.PackageZipPath!), null!,
            new PackageBuilder(), new BackupEngine(_config.BackupRoot), new GameFolderValidator(), [new FileOverlayInstallStrategy()],
            _config, new EvvetecLogger(_config.LogRoot, "tests", false),
            new EcdsaPackageSignatureVerifier(Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()), "test-key"));
        return (engine, game, folder);
    }

    private string Dir(params string[] parts) => Directory.CreateDirectory(Path.Combine([_root, .. parts])).FullName;

    /// <summary>Every file of a game folder and its text, the launcher's backup folder left out.</summary>
    private static Dictionary<string, string> Contents(string folder) => Directory
        .EnumerateFiles(folder, "*", SearchOption.AllDirectories)
        .Select(path => Path.GetRelativePath(folder, path))
        .Where(path => !path.StartsWith(".evvetec-backup", StringComparison.Ordinal))
        .ToDictionary(path => path, path => File.ReadAllText(Path.Combine(folder, path)));

    private sealed class ActiveAccount : IAccountAccessService
    {
        public Task<AccountAccessResult> CheckAccessAsync(AccountAccessOperation operation, bool forceRefresh = false,
            CancellationToken ct = default, string? gameId = null)
            => Task.FromResult(AccountAccessResult.Active(new UserInfo { UserId = "1" }));
    }

    private sealed class ZipDelivery(PatchManifest manifest, string zipPath) : IGameDeliveryService, INativeContentDelivery
    {
        public bool IsConfigured => true;

        public Task<PatchManifest?> GetManifestAsync(GameDefinition game, CancellationToken ct = default) => Task.FromResult<PatchManifest?>(manifest);

        public Task<DownloadAuthorization?> AuthorizeDownloadAsync(GameDefinition game, PatchManifest manifest, CancellationToken ct = default)
            => throw new NotSupportedException();

        public Task<string> DownloadContentAsync(GameDefinition game, PatchManifest manifest, string cacheDirectory,
            IProgress<InstallationProgress>? progress, CancellationToken ct = default)
        {
            var path = Path.Combine(cacheDirectory, Guid.NewGuid().ToString("N") + ".zip");
            File.Copy(zipPath, path);
            return Task.FromResult(path);
        }
    }
}
