using System.Security.Cryptography;
using System.Text.Json.Nodes;
using EVVETEC.Shared.Models;

namespace EVVETEC.Tests;

/// <summary>Forum gate, timed content, feedback, reporting, settings, background work and access loss.</summary>
public class AccountJobTests
{
    [Fact]
    public async Task ForumReplyGateHoldsTheInstallUntilTheStandInRecordsTheReply()
    {
        await using var h = await JobHarness.StartAsync();
        var folder = GameFolder();
        try
        {
            await InstallAsync(h, JobHarness.GatedGameId, folder);
            Assert.False(h.Model.ForumConfirmed);
            Assert.Empty(h.Backend.State.KeyReleases);
            // The page's recheck before the reply: the server's answer asks for the reply on this game's thread.
            await h.Model.CheckForumAsync(h.Ct);
            Assert.Equal(("Yorum gerekli", 4242), (h.Model.CommunityParticipation, h.Model.Detail!.ForumEntitlement?.ForumThreadId));
            Assert.StartsWith("Yamayı indirmek için forum konusuna", h.Model.ForumInfo);
            // A forum outage during the recheck says the check failed instead of leaving it running.
            h.Backend.State.ForumUnavailable = true;
            await h.Model.CheckForumAsync(h.Ct);
            Assert.Equal(("Alınamadı", "Sunucudan geçerli bir yorum denetimi sonucu alınamadı. Yeniden denetleyin."), (h.Model.CommunityParticipation, h.Model.ForumInfo));
            h.Backend.State.ForumUnavailable = false;

            h.Backend.State.ForumReplies[JobHarness.GatedGameId] = DateTimeOffset.UtcNow;
            await h.Model.CheckForumAsync(h.Ct);
            Assert.True(h.Model.ForumConfirmed, h.Model.ForumInfo);
            await h.Model.InstallAsync(h.Ct);
            Assert.True(File.Exists(Path.Combine(folder, "localization", "tr.txt")), h.Model.Status);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public async Task LeavingAGameWhoseForumCheckIsRunningForOneAlreadyConfirmedShowsItConfirmed()
    {
        var data = DataFolder(catalog => catalog["games"]![1]!["forumThreadId"] = 5151);
        try
        {
            await using var h = await JobHarness.StartAsync(arrange: s => s.ForumReplies[JobHarness.GatedGameId] = DateTimeOffset.UtcNow, dataFolder: data);
            var m = h.Model;
            await m.OpenDetailAsync(JobHarness.GatedGameId, h.Ct);
            await m.CheckForumAsync(h.Ct);
            Assert.True(m.ForumConfirmed, m.ForumInfo);

            // The other game's reply check starts as its detail opens; the user goes back before it answers.
            await m.OpenDetailAsync(JobHarness.OpenGameId, h.Ct);
            await m.OpenDetailAsync(JobHarness.GatedGameId, h.Ct);
            for (var wait = 0; wait < 40 && m.ForumChecking; wait++) await Task.Delay(50, h.Ct);
            Assert.Equal(("Doğrulandı", false, "Forum yorumunuz doğrulandı."), (m.CommunityParticipation, m.ForumChecking, m.ForumInfo));
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public async Task TimedContentShowsActiveSponsorsPostsTheClickAndKeepsADismissedAnnouncementAfterARestart()
    {
        var later = DateTimeOffset.UtcNow.AddDays(3).ToString("O");
        var data = DataFolder(catalog =>
        {
            catalog["announcements"] = JsonNode.Parse($$"""
                [{ "id": "ann-later", "title": "Yakında", "startsAt": "{{later}}" },
                 { "id": "ann-now", "title": "Duyuru" }, { "id": "ann-next", "title": "Sonraki duyuru" }]
                """);
            catalog["sponsorCampaigns"] = JsonNode.Parse($$"""
                [{ "id": "home-later", "title": "Ana", "placement": "HOME_HERO_SECONDARY", "priority": 9, "startAt": "{{later}}" },
                 { "id": "home", "title": "Ana", "placement": "HOME_HERO_SECONDARY" },
                 { "id": "banner", "title": "Katalog", "placement": "CATALOG_BANNER" },
                 { "id": "detail", "title": "Detay", "placement": "GAME_DETAIL_SPONSOR", "gameId": "{{JobHarness.OpenGameId}}" }]
                """);
        });
        try
        {
            await using var h = await JobHarness.StartAsync(dataFolder: data);
            Assert.Equal(("home", "banner", "ann-now"), (h.Model.HomeHeroSponsor?.Id, h.Model.CatalogSponsor?.Id, h.Model.TopAnnouncement?.Id));
            await h.Model.OpenDetailAsync(JobHarness.OpenGameId, h.Ct);
            await h.Model.ClickSponsorAsync(h.Model.DetailSponsor!, h.Ct);
            Assert.Equal(("detail", JobHarness.OpenGameId), Assert.Single(h.Backend.State.SponsorClicks));

            // A long-time user: a hundred announcements dismissed and two hundred notifications seen before these.
            h.Services.Settings.Value.DismissedAnnouncementIds.AddRange(Enumerable.Range(1, 100).Select(i => $"eski-{i}"));
            h.Services.Settings.Value.SeenNotificationIds.AddRange(Enumerable.Range(1, 200).Select(i => $"ann:eski-{i}"));
            await h.Model.DismissAnnouncementAsync(h.Model.TopAnnouncement!.Id);
            await h.Model.MarkNotificationsSeenAsync();
            await RestartAsync(h);
            Assert.Equal("ann-next", h.Model.TopAnnouncement?.Id);
            Assert.False(h.Model.HasUnreadNotifications);
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public async Task FeedbackReachesTheStandInWithThisGamesStorefrontAndScreenshotAndAnUnsafeGameIdIsRefused()
    {
        var data = SteamData();
        await using var h = await JobHarness.StartAsync(dataFolder: data, arrange: s => s.ForumReplies[JobHarness.GatedGameId] = DateTimeOffset.UtcNow);
        Directory.Delete(data, true);
        // The game shown before: found on Steam, its forum reply verified.
        await h.Model.OpenDetailAsync(JobHarness.GatedGameId, h.Ct);
        await h.Model.ResolveDetailFolderAsync(h.Ct);
        await h.Model.CheckForumAsync(h.Ct);
        Assert.Equal("Forum yorumunuz doğrulandı.", h.Model.ForumInfo);
        await h.Model.OpenDetailAsync(JobHarness.OpenGameId, h.Ct);
        Assert.Equal("Konu katılımı henüz denetlenmedi.", h.Model.ForumInfo);

        Assert.True(await h.Model.SubmitFeedbackAsync("FONT", "Font / Karakter", "Menüde ğ harfi görünmüyor.", [1, 2, 3], "image/png", h.Ct));
        var sent = Assert.Single(h.Backend.State.Feedback);
        Assert.Equal(("FONT", "Menüde ğ harfi görünmüyor.", "AQID", "manual"), (sent.Category, sent.Message, sent.ScreenshotBase64, sent.Storefront));
        Assert.True(Guid.TryParse(h.Model.LastSubmittedFeedbackId, out _));

        var refused = await h.Services.SubmitGameFeedbackWithReceiptAsync(
            new GameFeedbackSubmissionRequest { GameId = "../catalog", Message = "Menüde ğ harfi görünmüyor." }, h.Ct);
        Assert.False(refused.Accepted);
        Assert.Single(h.Backend.State.Feedback);
    }

    [Fact]
    public async Task CrashReportQueuedWhileOfflineIsSentAfterARestartAndTheLogAndSupportReportAreWritten()
    {
        await using var h = await JobHarness.StartAsync();
        Assert.Contains(h.Backend.State.AnalyticsBatches.SelectMany(b => b.Events), e => e.EventType == AnalyticsEventType.LauncherSessionStarted);

        // As the crash handlers do: log, report as fatal, keep the queue and flush the log.
        h.Backend.State.Offline = true;
        var crash = new InvalidOperationException("Beklenmeyen hata");
        h.Services.Logger.Error("Beklenmeyen arayüz hatası", crash);
        var correlation = h.Services.Reporting.Failure(crash, "ui-unhandled", fatal: true);
        await h.Services.Reporting.PersistPendingAsync();
        await h.Services.Logger.FlushAsync();
        Assert.Contains("Beklenmeyen arayüz hatası",
            string.Concat(Directory.GetFiles(h.Services.Configuration.LogRoot, "*.log").Select(File.ReadAllText)));

        await h.StartLauncherAsync();
        h.Backend.State.Offline = false;
        await h.SignInAsync();
        Assert.Contains(h.Backend.State.AnalyticsBatches.SelectMany(b => b.Events),
            e => e.EventType == AnalyticsEventType.LauncherOperationFailed && e.CorrelationId == correlation);

        await h.Model.OpenDetailAsync(JobHarness.OpenGameId, h.Ct);
        var receipt = await h.Model.SubmitSupportDiagnosticAsync(h.Ct);
        var report = Assert.Single(h.Backend.State.SupportReports);
        Assert.Equal((JobHarness.OpenGameId, receipt), (report.GetProperty("gameId").GetString(), report.GetProperty("reportId").GetString()));
    }

    [Fact]
    public async Task SettingsAreSavedReloadedAndTheDownloadFolderAndLimitReachTheTransfer()
    {
        // Sessiz Vadi's patch carries 6 MiB of data that does not compress.
        var data = DataFolder();
        File.WriteAllBytes(Path.Combine(data, "patches", "sessiz-vadi", "data", "video_tr.bin"), RandomNumberGenerator.GetBytes(6 << 20));
        await using var h = await JobHarness.StartAsync(dataFolder: data);
        var parent = Directory.CreateTempSubdirectory("evvetec-downloads-").FullName;
        var packages = Path.Combine(parent, "EVVETEC-Paketler");
        var folder = GameFolder();
        try
        {
            // As the settings view saves its choices, then applies the download preferences.
            var settings = h.Services.Settings.Value;
            (settings.StartWithWindows, settings.StartInTray, settings.CloseBehavior) = (true, true, "Tepsi");
            (settings.DownloadDirectory, settings.DownloadLimitMbps) = (packages, 5);
            await h.Services.Settings.SaveAsync();

            await RestartAsync(h);
            settings = h.Services.Settings.Value;
            Assert.Equal((true, true, "Tepsi", 5), (settings.StartWithWindows, settings.StartInTray, settings.CloseBehavior, settings.DownloadLimitMbps));
            Assert.Equal((packages, 5L * 1024 * 1024), (h.Services.Configuration.PackageCacheRoot, h.Services.DownloadTransport.MaximumBytesPerSecond));
            // The patch download, from its start to its check, keeps to 5 MiB a second.
            await InstallAsync(h, JobHarness.OpenGameId, folder);
            Assert.True(File.Exists(Path.Combine(folder, "data", "video_tr.bin")), h.Model.Status);
            var events = h.Model.Operations[0].Events;
            var download = events.First(e => e.Message == "Şifreli yama paketi doğrulanıyor ve çözülüyor...").At - events.First(e => e.Message == "Yama paketi indiriliyor...").At;
            Assert.True(download > TimeSpan.FromSeconds(1), download.ToString());
        }
        finally { Directory.Delete(parent, true); Directory.Delete(folder, true); Directory.Delete(data, true); }
    }

    [Fact]
    public async Task StartMigratesTheLegacyFolderMonitoringReportsTheSteamGameAndHeartbeatAppliesMaintenance()
    {
        var data = SteamData();
        try
        {
            await using var h = await JobHarness.StartAsync(signIn: false, dataFolder: data);
            var legacy = Path.Combine(h.Services.Configuration.CacheRoot, "LegacyLauncherNew");
            Directory.CreateDirectory(legacy);
            File.WriteAllText(Path.Combine(legacy, "preferences.json"), """{ "Theme": "Dark" }""");
            await RestartAsync(h);
            Assert.False(Directory.Exists(legacy));
            Assert.Equal("Dark", h.Services.Settings.Value.Theme);

            // The catalog load saved the Steam folder it found; one monitoring round reports it.
            Assert.Equal(1, await h.Services.VersionMonitoring.ScanOnceAsync(h.Ct));
            var observation = Assert.Single(h.Backend.State.Observations);
            Assert.Equal(("480", "777"), (observation.GetProperty("steamAppId").GetString(), observation.GetProperty("registeredBuildId").GetString()));

            await h.Model.OpenDetailAsync(JobHarness.GatedGameId, h.Ct);
            await h.Model.ResolveDetailFolderAsync(h.Ct);
            Assert.True(h.Model.CanInstall, h.Model.Status);
            h.Backend.State.Maintenance = true;
            await h.Model.HeartbeatAsync(h.Ct);
            Assert.True(h.Model.IsGlobalMaintenance);
            Assert.False(h.Model.CanInstall);
            // The folder checked again during maintenance, as opening the game does; maintenance then ends.
            await h.Model.ResolveDetailFolderAsync(h.Ct);
            h.Backend.State.Maintenance = false;
            await h.Model.HeartbeatAsync(h.Ct);
            Assert.True(h.Model.CanInstall, h.Model.Validation);
        }
        finally { Directory.Delete(data, true); }
    }

    [Fact]
    public async Task BanSignsOutAndRollsTheInstalledPatchBackFromItsBackup()
    {
        await using var h = await JobHarness.StartAsync();
        var folder = GameFolder();
        try
        {
            await InstallAsync(h, JobHarness.OpenGameId, folder);
            var patched = Path.Combine(folder, "data", "strings_tr.txt");
            Assert.True(File.Exists(patched), h.Model.Status);

            h.Backend.State.Banned = true;
            await h.Model.HeartbeatAsync(h.Ct);
            // The rollback runs in the background once the ban has signed the user out; the install
            // record of the folder the launcher tracks is marked last.
            var record = Path.Combine(h.Services.Configuration.StateRoot, JobHarness.OpenGameId + "-install.json");
            bool Marked() => File.ReadAllText(record).Contains("REMOVED_DUE_TO_ACCOUNT_RESTRICTION");
            for (var wait = 0; wait < 200 && !Marked(); wait++) await Task.Delay(50, h.Ct);
            Assert.True(Marked());
            Assert.False(h.Model.SignedIn);
            Assert.Equal(["Game.exe"], Directory.EnumerateFileSystemEntries(folder).Select(Path.GetFileName));
        }
        finally { Directory.Delete(folder, true); }
    }

    /// <summary>As the detail view does: open the game, pick its folder by hand, install.</summary>
    private static async Task InstallAsync(JobHarness h, string gameId, string folder)
    {
        await h.Model.OpenDetailAsync(gameId, h.Ct);
        await h.Model.ValidateFolderAsync(folder, StoreProvider.Manual, h.Ct);
        await h.Model.InstallAsync(h.Ct);
    }

    /// <summary>A restart as the window starts: services, saved settings and download preferences, then sign-in.</summary>
    private static async Task RestartAsync(JobHarness h)
    {
        await h.StartLauncherAsync();
        await h.Services.Settings.LoadAsync(h.Ct);
        h.Services.ApplyDownloadPreferences();
        await h.SignInAsync();
    }

    /// <summary>A copy of the example data whose Steam root holds Örnek Macera (app 480, build 777).</summary>
    private static string SteamData()
    {
        var data = DataFolder();
        var steam = Path.Combine(data, "steam", "steamapps");
        Directory.CreateDirectory(Path.Combine(steam, "common", "Ornek Macera"));
        File.WriteAllText(Path.Combine(steam, "common", "Ornek Macera", "Game.exe"), "exe");
        File.WriteAllText(Path.Combine(steam, "appmanifest_480.acf"), "\"AppState\" { \"appid\" \"480\" \"installdir\" \"Ornek Macera\" \"buildid\" \"777\" }");
        return data;
    }

    private static string GameFolder()
    {
        var folder = Directory.CreateTempSubdirectory("evvetec-game-").FullName;
        File.WriteAllText(Path.Combine(folder, "Game.exe"), "exe");
        return folder;
    }

    /// <summary>A copy of the example data with its catalog changed.</summary>
    private static string DataFolder(Action<JsonObject>? change = null)
    {
        var folder = Directory.CreateTempSubdirectory("evvetec-data-").FullName;
        foreach (var file in Directory.GetFiles(JobHarness.ExampleData, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(JobHarness.ExampleData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var path = Path.Combine(folder, "catalog.json");
        var catalog = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
        change?.Invoke(catalog);
        File.WriteAllText(path, catalog.ToJsonString());
        return folder;
    }
}
