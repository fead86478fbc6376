using EVVETEC.Shared.Models;
using EVVETEC.Shared.Validation;

namespace EVVETEC.Tests;

public class SharedRulesTests
{
    [Fact]
    public void ForumReplyIsRequiredOnlyForAThreadLinkWithoutTestModeOrBypass()
    {
        Assert.True(ForumThreadGatePolicy.RequiresForumReply(42, "https://forum.example/konular/yama.42/"));
        Assert.True(ForumThreadGatePolicy.RequiresForumReply(42, null));
        Assert.False(ForumThreadGatePolicy.RequiresForumReply(42, "https://forum.example/forumlar/yamalar/"));
        Assert.False(ForumThreadGatePolicy.RequiresForumReply(0, "https://forum.example/konu/1/"));
        Assert.False(ForumThreadGatePolicy.RequiresForumReply(42, "https://forum.example/konu/42/", isTestMode: true));
        Assert.False(ForumThreadGatePolicy.RequiresForumReply(42, "https://forum.example/konu/42/", bypass: true));
    }

    [Fact]
    public void LanguageSourcesReportBadEntriesAndDuplicates()
    {
        var good = new LanguageFileSourceDefinition
        {
            Id = "ui", DisplayName = "Arayüz", LanguageCode = "tr-TR", FileName = "ui.json",
            SourceType = LanguageFileSourceType.AuthorizedBackend, ResourceId = "res-1", RequiresAuthorization = true
        };
        Assert.Empty(LanguageFileSourceRules.ValidateSources([good]));

        var duplicate = new LanguageFileSourceDefinition
        {
            Id = " UI ", DisplayName = "Kopya", LanguageCode = "tr-TR", FileName = "UI.JSON",
            SourceType = LanguageFileSourceType.AuthorizedBackend, ResourceId = "res-2", RequiresAuthorization = false,
            Sha256 = "abc"
        };
        var errors = LanguageFileSourceRules.ValidateSources([good, duplicate]);
        Assert.Equal(4, errors.Count);

        var entry = LanguageFileSourceRules.ToManifestEntry(new LanguageFileSourceDefinition
        {
            Id = "fallback", FileName = "ui.json", SourceType = LanguageFileSourceType.AuthorizedBackend
        });
        Assert.Equal("fallback", entry.ResourceId);
        Assert.True(entry.RequiresAuthorization);
    }

    [Fact]
    public void SkipSentinelMustBeExactlyDashOrSlashN()
    {
        Assert.True(Validator.IsValidSkipSentinel("-"));
        Assert.True(Validator.IsValidSkipSentinel("/n"));
        Assert.False(Validator.IsValidSkipSentinel(" - "));
        Assert.False(Validator.IsValidSkipSentinel("--"));
        Assert.False(Validator.IsValidSkipSentinel(null));
    }

    [Fact]
    public void NormalizerFillsDefaultsAndDropsNullsInPlace()
    {
        var game = new GameDefinition { GameId = " g-1 ", Slug = " ", DisplayName = " ", PatchVersion = "", Tags = [" A", "a", ""] };
        game.PatchReleases = [null!, new GamePatchReleaseDefinition { PatchVersion = " 2.0 " }];

        Assert.Same(game, CatalogMetadataNormalizer.Normalize(game));
        Assert.Equal("g-1", game.Slug);
        Assert.Equal("Bilgi mevcut değil", game.DisplayName);
        Assert.Equal("1.0.0", game.PatchVersion);
        Assert.Equal(["A"], game.Tags);
        Assert.Equal("2.0", Assert.Single(game.PatchReleases).PatchVersion);

        var catalog = CatalogMetadataNormalizer.Normalize(new LauncherCatalog { Games = [null!, new GameCatalogEntry { Store = " steam " }] })!;
        Assert.Equal("STEAM", Assert.Single(catalog.Games).Store);
    }

    [Fact]
    public void UpdateProgressStaysInItsStageBandAndNeverGoesBack()
    {
        var calculator = new LauncherUpdateProgressCalculator();
        Assert.Equal(5, calculator.ReportPreparing().Percentage);
        Assert.Equal(43, calculator.ReportDownload(50, 100).Percentage);
        Assert.Equal(43, calculator.ReportDownload(10, 100).Percentage);
        Assert.Equal(80, calculator.ReportDownload(500, 100).Percentage);
        Assert.Equal(85, calculator.ReportVerifying().Percentage);
        Assert.Equal(95, calculator.ReportApplying().Percentage);
        Assert.Equal(95, calculator.ReportFailed().Percentage);
        Assert.Equal(100, calculator.ReportCompleted().Percentage);
        Assert.Equal(99, calculator.ReportFailed().Percentage);
        Assert.Equal(40, new LauncherUpdateProgressCalculator().ReportDownload(1, 0).Percentage);
    }
}
