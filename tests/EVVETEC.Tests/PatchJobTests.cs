using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EVVETEC.Application;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared;
using EVVETEC.Shared.Models;
using EVVETEC.Stubs.Backend;

namespace EVVETEC.Tests;

/// <summary>
/// The patch jobs, driven as GameDetailView, LibraryView, DownloadsView and the shell drive the view model, on the
/// example data with Sessiz Vadi published as Steam app 620 (also listed on Epic, GOG and the Microsoft Store) whose
/// patch replaces data/strings_tr.txt over its approved original and adds data/fonts_tr.txt. Each test makes the Steam
/// library and game folder.
/// </summary>
public class PatchJobTests
{
    const string GameId = JobHarness.OpenGameId, AppId = "620", Target = "data/strings_tr.txt", Added = "data/fonts_tr.txt";
    const string Original = "title=Silent Valley\nsubtitle=A journey\n", Patched = "title=Sessiz Vadi\nsubtitle=Bir yolculuk\n";

    [Fact]
    public async Task FindGameFolderDetectsTheSteamInstallAndTakesAManualFolder()
    {
        await using var h = await StartAsync();
        var folder = SteamGame(h, AppId, "Sessiz Vadi");

        var m = await OpenAsync(h, GameId);

        var candidate = Assert.Single(m.Candidates);
        Assert.Equal((StoreProvider.Steam, StoreLocatorStatus.FoundValid, folder), (candidate.Provider, candidate.Status, candidate.InstallPath));
        Assert.Equal((folder, "Steam", true), (m.Folder, m.StoreSource, m.CanInstall));
        var others = (await h.Services.Locators.DetectAllAsync(m.Detail!, ct: h.Ct)).AllResults
            .Where(r => r.Provider is StoreProvider.Epic or StoreProvider.GOG or StoreProvider.Microsoft).ToList();
        Assert.Equal(3, others.Count);
        Assert.All(others, r => Assert.Equal(StoreLocatorStatus.NotFound, r.Status));

        var manual = GameFolder(Path.Combine(Root(h), "Oyunlar", "Sessiz Vadi"));
        await m.ValidateFolderAsync(manual, StoreProvider.Manual, h.Ct);
        Assert.Equal((manual, "Elle seçilen klasör", true), (m.Folder, m.StoreSource, m.CanInstall));
    }

    [Fact]
    public async Task ValidateFolderRefusesAnotherGamesFolderAndSavesTheChosenFolder()
    {
        await using var h = await StartAsync();
        var other = SteamGame(h, "999", "Baska Oyun");
        File.Move(Path.Combine(other, "SessizVadi.exe"), Path.Combine(other, "BaskaOyun.exe"));
        var folder = SteamGame(h, AppId, "Sessiz Vadi");
        await h.Model.OpenDetailAsync(GameId, h.Ct);
        var m = h.Model;

        await m.ValidateFolderAsync(other, StoreProvider.Manual, h.Ct);
        Assert.False(m.CanInstall || m.PrimaryButtonReinstalls);
        Assert.Equal("Seçilen klasördeki oyun dosyaları bu yama sürümüyle eşleşmiyor.", m.Validation);
        Assert.Equal("999", m.LastCompatibilityDecision.Observation.ConflictingSteamAppId);

        await m.ValidateFolderAsync(folder, StoreProvider.Manual, h.Ct);
        Assert.True(m.CanInstall, m.LastCompatibilityDecision.ReasonCode);
        var saved = JsonNode.Parse(File.ReadAllText(Path.Combine(h.Services.Configuration.CacheRoot, "preferences.json")))!;
        Assert.Equal(folder, (string?)saved["GameFolders"]![GameId]);
    }

    [Fact]
    public async Task SteamBuildOfAnUnsupportedGameVersionWarnsAndInstallsOnlyAfterTheUserAccepts()
    {
        await using var h = await StartAsync();
        // Steam build 900 is game version 2.0; the patch supports 2.1.
        var folder = SteamGame(h, AppId, "Sessiz Vadi", "900");
        var m = await OpenAsync(h, GameId);
        Assert.True(m.CanInstall && m.RequiresCompatibilityWarning, m.LastCompatibilityDecision.ReasonCode);
        Assert.StartsWith("Bu Türkçe yama, oyunun mevcut sürümünde doğrulanmadı.", m.CompatibilityWarningText);
        Assert.Equal(m.CompatibilityWarningText, m.Validation);

        // ShellWindow.StartSelectedInstallationAsync: "Yine de kur" in the warning dialog.
        await m.InstallAsync(h.Ct);
        Assert.Equal(Original, File.ReadAllText(Path.Combine(folder, Target)));
        await m.InstallAsync(h.Ct, installAnyway: true);
        Assert.False(m.HasError, m.Status);
        Assert.Equal(Patched, File.ReadAllText(Path.Combine(folder, Target)));
    }

    [Fact]
    public async Task InstallReleasesTheKeyAppliesThePatchKeepsTheOriginalAndSyncsTheQuota()
    {
        await using var h = await StartAsync();

        var folder = await InstallAsync(h);

        Assert.Equal((Patched, "font=tr\n"), (File.ReadAllText(Path.Combine(folder, Target)), File.ReadAllText(Path.Combine(folder, Added))));
        var backup = await h.Services.Backups.DiscoverGameFolderBackupAsync(GameId, folder);
        Assert.Equal(Original, File.ReadAllText(Path.Combine(backup!.BackupRoot, Assert.Single(backup.Files).BackupRelativePath)));
        Assert.Equal([Added], backup.NewFiles);
        var record = Record(h);
        Assert.Equal(("INSTALLED", backup.BackupId, "2.1.0"), (record.Status, record.BackupId, record.InstalledPatchVersion));
        Assert.Equal([Added, Target], record.Files.Order());
        Assert.Equal(h.Model.Detail!.SelectedReleaseId, Assert.Single(h.Backend.State.KeyReleases));
        Assert.Contains(h.Backend.State.Syncs, s => s is { Action: "install", GameId: GameId });
        Assert.Equal([GameId], h.Backend.State.ActiveGameIds);
    }

    [Fact]
    public async Task VerifyFindsAChangedOrMissingPatchFileKeepsTheBackupAndRepairPutsItRight()
    {
        await using var h = await StartAsync();
        var folder = await InstallAsync(h);
        var m = h.Model;

        await m.VerifyAsync(h.Ct);
        Assert.Equal(GameTargetFileState.VerifiedTurkishPatched, m.LastPatchVerification);
        // Steam's file check puts the original back over the patched file.
        File.WriteAllText(Path.Combine(folder, Target), Original);
        await m.VerifyAsync(h.Ct);
        Assert.NotEqual(GameTargetFileState.VerifiedTurkishPatched, m.LastPatchVerification);
        Assert.StartsWith("Doğrulama tamamlanamadı", m.Operations[0].Message);

        await m.RepairPatchAsync(h.Ct);
        Assert.False(m.HasError, m.Status);
        Assert.Equal(Patched, File.ReadAllText(Path.Combine(folder, Target)));
        await m.VerifyAsync(h.Ct);
        Assert.Equal(GameTargetFileState.VerifiedTurkishPatched, m.LastPatchVerification);

        // Part of the patch gone, or a patched file changed by hand: the backup stays and repair and remove are offered.
        File.Delete(Path.Combine(folder, Added));
        await m.VerifyAsync(h.Ct);
        Assert.True(m.CanRepairPatch && m.CanRemoveAction, m.Validation);
        Assert.NotNull(await h.Services.Backups.DiscoverGameFolderBackupAsync(GameId, folder));
        await m.RepairPatchAsync(h.Ct);
        Assert.False(m.HasError, m.Status);
        Assert.Equal((Patched, true), (File.ReadAllText(Path.Combine(folder, Target)), File.Exists(Path.Combine(folder, Added))));
        File.WriteAllText(Path.Combine(folder, Target), "elle değiştirildi");
        await m.VerifyAsync(h.Ct);
        Assert.True(m.CanRepairPatch && m.CanRemoveAction, m.Validation);
        await m.RemoveAsync(h.Ct);
        Assert.Equal((Original, false), (File.ReadAllText(Path.Combine(folder, Target)), File.Exists(Path.Combine(folder, Added))));
    }

    [Fact]
    public async Task RemoveRestoresTheOriginalAndMarksTheRecordRemoved()
    {
        await using var h = await StartAsync();
        var folder = await InstallAsync(h);
        var backupId = Record(h).BackupId!;

        await h.Model.RemoveAsync(h.Ct);

        Assert.False(h.Model.HasError, h.Model.Status);
        Assert.Equal((Original, false), (File.ReadAllText(Path.Combine(folder, Target)), File.Exists(Path.Combine(folder, Added))));
        Assert.Equal("REMOVED", Record(h).Status);
        Assert.False(h.Services.Backups.BackupExists(backupId));
        Assert.Contains(h.Backend.State.Syncs, s => s is { Action: "uninstall", GameId: GameId });
        Assert.Empty(h.Backend.State.ActiveGameIds);
    }

    [Fact]
    public async Task InstalledGameIsInTheLibraryAndLaunchesThroughSteam()
    {
        await using var h = await StartAsync();
        await InstallAsync(h);
        var m = h.Model;

        // LibraryView's rows: installed games, games found on this computer and games with a saved folder.
        var row = Assert.Single(m.AllGames, c => c.IsInstalled || c.IsLocallyInstalled || h.Services.Settings.Value.GameFolders.ContainsKey(c.Id));
        Assert.Equal((GameId, true), (row.Id, row.IsInstalled));
        Assert.True(m.CanLaunch);
        Assert.Equal((true, $"steam://rungameid/{AppId}", null), m.GetLaunchTarget());
    }

    [Fact]
    public async Task DownloadShowsInOperationsWithItsProgressAndCancelStopsIt()
    {
        await using var h = await StartAsync(s => s.HoldDeliveries = true);
        var folder = SteamGame(h, AppId, "Sessiz Vadi");
        var m = await OpenAsync(h, GameId);
        // Settings: "Aktarım başlayınca indirmeleri aç" and "İşlem bildirimleri" turned off, so the window stays on the
        // detail and the notifications leave the transfer out.
        (h.Services.Settings.Value.OpenDownloadsOnTransfer, h.Services.Settings.Value.OperationNotifications) = (false, false);
        var focused = 0;
        m.InstallationFocusRequested += _ => focused++;

        var install = m.InstallAsync(h.Ct);
        var operation = await Until(() => m.Operations.FirstOrDefault(o => o.DownloadedBytes > 0));
        Assert.Equal((GameId, "İndiriliyor", true), (operation.GameId, operation.StageText, operation.Active));
        Assert.InRange(operation.Percentage, 1, 99);
        Assert.Equal(0, focused);
        m.Cancel();
        await install;

        Assert.True(operation.Cancelled, operation.StageText);
        Assert.DoesNotContain(m.Notifications, n => n.Kind == LauncherNotificationKind.Operation);
        Assert.Equal(Original, File.ReadAllText(Path.Combine(folder, Target)));
        Assert.False(File.Exists(Path.Combine(h.Services.Configuration.StateRoot, GameId + "-install.json")));
        Assert.Empty(h.Backend.State.ActiveGameIds);
    }

    [Fact]
    public async Task FullQuotaOffersTheSwapWhichRemovesTheOtherPatchAndInstallsThisOne()
    {
        await using var h = await StartAsync(s => { s.MaxActive = 1; s.ForumReplies[JobHarness.GatedGameId] = DateTimeOffset.UtcNow; });
        var first = await InstallAsync(h);
        var second = Directory.CreateDirectory(Path.Combine(Root(h), "Oyunlar", "Ornek Macera")).FullName;
        File.WriteAllText(Path.Combine(second, "OrnekMacera.exe"), "exe");
        var m = h.Model;
        await m.OpenDetailAsync(JobHarness.GatedGameId, h.Ct);
        await m.ValidateFolderAsync(second, StoreProvider.Manual, h.Ct);

        // ShellWindow.StartSelectedInstallationAsync: install, then the swap the dialog accepts.
        await m.InstallAsync(h.Ct);
        var swap = m.PendingQuotaSwap;
        Assert.False(m.HasError, m.Status);
        Assert.Equal((GameId, JobHarness.GatedGameId), (swap?.ActiveGameId, swap?.TargetGameId));
        Assert.False(File.Exists(Path.Combine(second, "benioku.txt")));
        await m.SwapQuotaAndInstallAsync(swap!, h.Ct);

        Assert.False(m.HasError, m.Status);
        Assert.Equal(Original, File.ReadAllText(Path.Combine(first, Target)));
        Assert.True(File.Exists(Path.Combine(second, "benioku.txt")));
        Assert.Contains(h.Backend.State.Syncs, s => s is { Action: "uninstall", GameId: GameId });
        Assert.Equal([JobHarness.GatedGameId], h.Backend.State.ActiveGameIds);
    }

    /// <summary>Starts on a copy of the example data that makes Sessiz Vadi the Steam game described above.</summary>
    static async Task<JobHarness> StartAsync(Action<StandInState>? arrange = null)
    {
        var data = Directory.CreateTempSubdirectory("evvetec-patchjobs-").FullName;
        try
        {
            foreach (var file in Directory.GetFiles(JobHarness.ExampleData, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(data, Path.GetRelativePath(JobHarness.ExampleData, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
            // Sessiz Vadi's patch: the patched strings and one added file.
            var patch = Path.Combine(data, "patches", "sessiz-vadi");
            Directory.Delete(patch, true);
            Directory.CreateDirectory(Path.Combine(patch, "data"));
            File.WriteAllText(Path.Combine(patch, Target), Patched);
            File.WriteAllText(Path.Combine(patch, Added), "font=tr\n");
            var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(data, "catalog.json")))!;
            var game = catalog["games"]!.AsArray().Single(g => (string?)g!["gameId"] == GameId)!;
            game["steamAppId"] = AppId;
            var original = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Original)));
            game["installation"] = JsonNode.Parse($$"""
                { "storeDefinitions": [
                    { "provider": "Steam", "isEnabled": true, "steamAppId": "{{AppId}}", "expectedExecutable": "SessizVadi.exe" },
                    { "provider": "Epic", "isEnabled": true, "epicAppName": "SessizVadi" },
                    { "provider": "GOG", "isEnabled": true, "gogProductId": "1620620620" },
                    { "provider": "Microsoft", "isEnabled": true, "microsoftPackageFamilyName": "Evvetec.SessizVadi_8wekyb3d8bbwe" },
                    { "provider": "Manual", "isEnabled": true } ],
                  "detectionDefinition": { "supportedFileSha256": { "{{Target}}": ["{{original}}"] },
                    "steamBuildIdGameVersions": { "1000": "2.1", "900": "2.0" }, "supportedGameVersionMarkers": ["2.1"] } }
                """);
            File.WriteAllText(Path.Combine(data, "catalog.json"), catalog.ToJsonString());
            // The stand-in keeps serving what it last read once its data folder is gone.
            return await JobHarness.StartAsync(dataFolder: data, arrange: arrange);
        }
        finally { Directory.Delete(data, true); }
    }

    /// <summary>The stand-in's temp folder, which holds the bootstrap's Steam root and is deleted with it.</summary>
    static string Root(JobHarness h) => Path.GetDirectoryName(h.Backend.BootstrapPath)!;

    /// <summary>
    /// A game installed by Steam: the bootstrap's Steam root lists a library in libraryfolders.vdf, and the library's
    /// appmanifest_&lt;appid&gt;.acf names the game folder under steamapps/common.
    /// </summary>
    static string SteamGame(JobHarness h, string appId, string installDir, string buildId = "1000")
    {
        var steam = (string)JsonNode.Parse(File.ReadAllText(h.Backend.BootstrapPath))!["steamRoot"]!;
        var library = Path.Combine(Root(h), "SteamLibrary");
        Directory.CreateDirectory(Path.Combine(steam, "steamapps"));
        File.WriteAllText(Path.Combine(steam, "steamapps", "libraryfolders.vdf"),
            $"\"libraryfolders\" {{ \"1\" {{ \"path\" \"{library.Replace("\\", "\\\\")}\" }} }}");
        var folder = GameFolder(Path.Combine(library, "steamapps", "common", installDir));
        File.WriteAllText(Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf"),
            $"\"AppState\" {{ \"appid\" \"{appId}\" \"installdir\" \"{installDir}\" \"buildid\" \"{buildId}\" }}");
        return folder;
    }

    /// <summary>The game's executable and its original English strings.</summary>
    static string GameFolder(string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "data"));
        File.WriteAllText(Path.Combine(folder, "SessizVadi.exe"), "exe");
        File.WriteAllText(Path.Combine(folder, Target), Original);
        return folder;
    }

    /// <summary>Opens the game's detail and resolves its folder, as ShellWindow.OpenGameAsync does.</summary>
    static async Task<LauncherViewModel> OpenAsync(JobHarness h, string gameId)
    {
        await h.Model.OpenDetailAsync(gameId, h.Ct);
        await h.Model.ResolveDetailFolderAsync(h.Ct);
        return h.Model;
    }

    /// <summary>Installs the patch on the detected Steam folder, as the detail's install button does.</summary>
    static async Task<string> InstallAsync(JobHarness h)
    {
        var folder = SteamGame(h, AppId, "Sessiz Vadi");
        var m = await OpenAsync(h, GameId);
        Assert.True(m.CanInstall, m.LastCompatibilityDecision.ReasonCode);
        await m.InstallAsync(h.Ct);
        Assert.False(m.HasError, m.Status);
        Assert.True(m.PatchIsCurrent, m.LastCompatibilityDecision.ReasonCode);
        return folder;
    }

    static InstalledPatchRecord Record(JobHarness h) => JsonSerializer.Deserialize(
        File.ReadAllText(Path.Combine(h.Services.Configuration.StateRoot, GameId + "-install.json")), AppJsonContext.Default.InstalledPatchRecord)!;

    static async Task<T> Until<T>(Func<T?> probe) where T : class
    {
        for (var i = 0; i < 200; i++)
        {
            if (probe() is { } value) return value;
            await Task.Delay(50);
        }
        throw new TimeoutException();
    }
}
