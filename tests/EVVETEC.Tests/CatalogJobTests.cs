using System.Security.Cryptography;
using System.Text.Json.Nodes;
using EVVETEC.Application;
using EVVETEC.Shared.Models;

namespace EVVETEC.Tests;

/// <summary>Browsing the catalog and opening a game's detail, as CatalogView and ShellWindow.OpenGameAsync drive them.</summary>
public sealed class CatalogJobTests : IDisposable
{
    const string ClosedGameId = "6b1f0c7e-2d4a-4c1e-9a7b-3e2f6d8c9a10";
    readonly string _data = Path.Combine(Path.GetTempPath(), "evvetec-catalogjobs-" + Guid.NewGuid().ToString("N"));

    [Fact]
    public async Task BrowseCatalogSearchFilterAndSortNarrowAndOrderTheGames()
    {
        await using var h = await JobHarness.StartAsync(dataFolder: OwnData());
        var m = h.Model;
        await m.RefreshCatalogAsync(h.Ct);
        Assert.False(m.HasError, m.Status);
        // Popularity, the default order, puts the pinned game first.
        Assert.Equal(JobHarness.GatedGameId, m.Games[0].Id);
        // CatalogView's "Ada göre".
        m.Sort = CatalogDiscoverySortMode.Alphabetical;
        Assert.Equal(["Kapalı Kale", "Örnek Macera", "Sessiz Vadi"], m.Games.Select(c => c.Title));
        m.Sort = CatalogDiscoverySortMode.NewlyAdded;
        Assert.Equal([ClosedGameId, JobHarness.OpenGameId, JobHarness.GatedGameId], m.Games.Select(c => c.Id));

        m.AvailabilityFilter = "İndirilebilir";
        Assert.Equal([JobHarness.OpenGameId, JobHarness.GatedGameId], m.Games.Select(c => c.Id));
        m.AvailabilityFilter = "Tümü";
        m.Query = "vadi";
        Assert.Equal(JobHarness.OpenGameId, Assert.Single(m.Games).Id);
        Assert.False(m.IsEmptySearchResult);
        m.Query = "eşleşmeyen oyun";
        Assert.Empty(m.Games);
        Assert.True(m.IsEmptySearchResult);

        // The card's signed cover is fetched through the image cache from the launcher's artwork path.
        var open = m.AllGames.Single(c => c.Id == JobHarness.OpenGameId).Entry;
        Assert.NotNull(await h.Services.Images.GetAsync(open.CatalogCoverUrl!, open.CatalogCoverSha256, null, h.Ct));
    }

    [Fact]
    public async Task OpenDetailHoldsTheSignedMetadataReleaseNotesAndSupporters()
    {
        await using var h = await JobHarness.StartAsync(dataFolder: OwnData());
        var card = h.Model.AllGames.Single(c => c.Id == JobHarness.OpenGameId);
        h.Model.PrepareDetail(card);
        await h.Model.OpenDetailAsync(card.Id, h.Ct);

        var detail = h.Model.Detail;
        Assert.True(detail?.GameId == card.Id, h.Model.Status);
        // Only the verified installation document carries the package hash; the catalog-only fallback has none.
        Assert.Matches("^[0-9A-Fa-f]{64}$", detail.PackageSha256);
        Assert.Equal("46389213-7fac-4378-8e3f-83ec86bdaf21", detail.SelectedReleaseId);
        Assert.Equal("## 2.1.0\n\nVadi çevirisi.", detail.ReleaseNotesMarkdown);
        Assert.Equal(["Mert Düzelti · Düzelti", "Ayşe Çevirmen · Çeviri"], h.Model.PublicSupporters.Select(s => s.DisplayName + " · " + s.RoleOrTier));
    }

    [Fact]
    public async Task RefreshReopeningAClosedGameWhileItsDetailIsShownOffersItsInstall()
    {
        await using var h = await JobHarness.StartAsync(dataFolder: OwnData());
        var m = h.Model;
        var folder = Directory.CreateDirectory(Path.Combine(_data, "Kapali Kale")).FullName;
        File.WriteAllText(Path.Combine(folder, "Game.exe"), "exe");
        m.PrepareDetail(m.AllGames.Single(c => c.Id == ClosedGameId));
        await m.OpenDetailAsync(ClosedGameId, h.Ct);
        await m.ValidateFolderAsync(folder, StoreProvider.Manual, h.Ct);
        Assert.False(m.CanPrimaryAction);
        Assert.Equal("Yama hazır (2)", m.ReadyFilterText);

        var path = Path.Combine(_data, "catalog.json");
        File.WriteAllText(path, File.ReadAllText(path).Replace("\"downloadAvailable\":false", "\"downloadAvailable\":true"));
        File.SetLastWriteTimeUtc(path, DateTime.UtcNow.AddSeconds(5));
        await m.RefreshCatalogAsync(h.Ct);

        Assert.Equal(("Yayında", "Yama hazır (3)"), (m.AllGames.Single(c => c.Id == ClosedGameId).Availability, m.ReadyFilterText));
        Assert.Equal(("Yayında", "Yamayı Kur", true), (m.DetailAvailability, m.PrimaryActionButtonLabel, m.CanPrimaryAction));
        Assert.Equal("Oyun klasörü doğrulandı, Türkçe yamayı tek tıkla kurabilirsiniz.", m.Validation);
    }

    [Fact]
    public async Task OpenDetailRefusesInstallationMetadataWhoseHashDoesNotMatchTheSignedRelease()
    {
        await using var h = await JobHarness.StartAsync(arrange: s => s.ReleaseHashMismatch = true);
        await h.Model.OpenDetailAsync(JobHarness.OpenGameId, h.Ct);

        // NativeInstallationMetadata.VerifyAsync refuses the document, so the detail is the catalog's alone.
        Assert.Equal(JobHarness.OpenGameId, h.Model.Detail?.GameId);
        Assert.True(string.IsNullOrEmpty(h.Model.Detail!.PackageSha256));
    }

    [Fact]
    public async Task CatalogSignedWithAnUnpinnedKeyIsRefused()
    {
        await using var h = await JobHarness.StartAsync(signIn: false, arrange: s => s.UnpinnedCatalogKey = true);
        await h.Model.LoginAsync(h.Ct);

        Assert.True(h.Model.SignedIn);
        Assert.Equal(ExperiencePhase.CatalogError, h.Model.Phase);
        Assert.Empty(h.Model.AllGames);
    }

    /// <summary>
    /// A copy of the example data: the pinned game is the oldest, the open game gains notes and
    /// supporters (one not public), and a newest third game is closed for maintenance.
    /// </summary>
    string OwnData()
    {
        foreach (var file in Directory.GetFiles(JobHarness.ExampleData, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(_data, Path.GetRelativePath(JobHarness.ExampleData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var path = Path.Combine(_data, "catalog.json");
        var root = JsonNode.Parse(File.ReadAllText(path))!;
        var games = root["games"]!.AsArray();
        JsonNode Game(string id) => games.Single(g => (string?)g!["gameId"] == id)!;
        Game(JobHarness.GatedGameId)["discovery"] = new JsonObject { ["pinned"] = true, ["catalogOrderId"] = 1 };
        var open = Game(JobHarness.OpenGameId);
        open["catalogOrderId"] = 2;
        open["releaseNotesMarkdown"] = "## 2.1.0\n\nVadi çevirisi.";
        var cover = "cover"u8.ToArray();
        var coverSha = Convert.ToHexStringLower(SHA256.HashData(cover));
        var artwork = Path.Combine(_data, "images", "launcher.evvetec.example", "api", "native", "v1", "artwork");
        Directory.CreateDirectory(artwork);
        File.WriteAllBytes(Path.Combine(artwork, coverSha), cover);
        open["presentation"] = new JsonObject
        {
            ["cover_url"] = "https://launcher.evvetec.example/api/native/v1/artwork/" + coverSha, ["cover_sha256"] = coverSha
        };
        open["supporters"] = JsonNode.Parse("""
            [{ "displayName": "Ayşe Çevirmen", "roleOrTier": "Çeviri", "displayOrder": 2 },
             { "displayName": "Mert Düzelti", "roleOrTier": "Düzelti", "displayOrder": 1 },
             { "displayName": "Gizli Destekçi", "roleOrTier": "Destekçi", "displayPublicly": false }]
            """);
        games.Add(new JsonObject
        {
            ["gameId"] = ClosedGameId, ["name"] = "Kapalı Kale", ["slug"] = "kapali-kale", ["releaseId"] = "0c9e5a41-8f3b-4d2a-b6e7-1a2b3c4d5e6f",
            ["patchVersion"] = "1.0.0", ["patchFolder"] = "patches/sessiz-vadi", ["downloadAvailable"] = false, ["catalogOrderId"] = 3
        });
        File.WriteAllText(path, root.ToJsonString());
        return _data;
    }

    public void Dispose()
    {
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }
}
