using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EVVETEC.Application;
using EVVETEC.Shared;
using EVVETEC.Shared.Models;

namespace EVVETEC.Tests;

/// <summary>
/// A newer release published on the running stand-in and a game served in two variants, on a copy of the example data
/// in which Sessiz Vadi's patch replaces data/strings_tr.txt over its approved original in a folder the user chose.
/// </summary>
public sealed class PatchReleaseJobTests : IDisposable
{
    const string GameId = JobHarness.OpenGameId, Target = "data/strings_tr.txt", Credits = "data/credits_tr.txt";
    const string Original = "title=Silent Valley\nsubtitle=A journey\n", Patched = "title=Sessiz Vadi\nsubtitle=Bir yolculuk\n";
    const string Updated = "title=Sessiz Vadi\nsubtitle=Uzun bir yolculuk\n", Thanks = "Emeği geçenler\n";
    readonly string _data = Directory.CreateTempSubdirectory("evvetec-releases-").FullName;
    readonly string _game = Directory.CreateTempSubdirectory("evvetec-sessiz-vadi-").FullName;

    [Fact]
    public async Task PublishedUpdateIsOfferedAndInstallingItReplacesThePatchOverTheKeptOriginal()
    {
        await using var h = await JobHarness.StartAsync(dataFolder: Data());
        var m = await InstallAsync(h);
        await m.RefreshCatalogAsync(h.Ct);
        Assert.Empty(m.PatchUpdateGames);

        // The publisher puts 2.2.0 in the patch folder and names its new release while the stand-in runs.
        const string release = "7c1d2e3f-4a5b-4c6d-8e7f-9a0b1c2d3e4f";
        File.WriteAllText(Path.Combine(_data, "patches", "vadi", Target), Updated);
        File.WriteAllText(Path.Combine(_data, "patches", "vadi", Credits), Thanks);
        EditGame(game => { game["patchVersion"] = "2.2.0"; game["releaseId"] = release; });
        await m.RefreshCatalogAsync(h.Ct);

        var card = Assert.Single(m.PatchUpdateGames);
        Assert.Equal((GameId, CatalogPatchState.UpdateAvailable), (card.Id, card.Entry.ClientPatchState));
        Assert.Equal("Kurulu Yamanıza Güncelleme Geldi (v2.1.0 → v2.2.0)", m.PatchUpdatesAlertTitle);
        Assert.Equal(("Yamayı Güncelle", true), (m.PrimaryActionButtonLabel, m.CanPrimaryAction));
        await m.InstallAsync(h.Ct);

        Assert.False(m.HasError, m.Status);
        Assert.Equal((Updated, Thanks), (File.ReadAllText(Path.Combine(_game, Target)), File.ReadAllText(Path.Combine(_game, Credits))));
        Assert.Equal(("2.2.0", "2.1.0"), (Record(h).InstalledPatchVersion, Record(h).PreviousPatchVersion));
        Assert.Equal(release, h.Backend.State.KeyReleases.Last());
        Assert.Contains(h.Backend.State.Syncs, s => s is { Action: "install", ReleaseId: release, PatchVersion: "2.2.0" });
        await m.RemoveAsync(h.Ct);
        Assert.False(m.HasError, m.Status);
        Assert.Equal(Original, File.ReadAllText(Path.Combine(_game, Target)));
        Assert.False(File.Exists(Path.Combine(_game, Credits)));
    }

    [Fact]
    public async Task ChoosingTheSecondVariantLoadsItsReleaseAndInstallsItsFiles()
    {
        const string release = "2e8f4b6a-1c3d-4e5f-9a7b-8c6d5e4f3a2b", Interface = "title=Sessiz Vadi\nsubtitle=A journey\n";
        Directory.CreateDirectory(Path.Combine(_data, "patches", "vadi-arayuz", "data"));
        File.WriteAllText(Path.Combine(_data, "patches", "vadi-arayuz", Target), Interface);
        await using var h = await JobHarness.StartAsync(dataFolder: Data(game => game["variants"] = JsonNode.Parse($$"""
            [{ "key": "tam", "label": "Tam çeviri", "releaseId": "{{game["releaseId"]}}", "patchFolder": "patches/vadi" },
             { "key": "arayuz", "label": "Yalnız arayüz", "releaseId": "{{release}}", "patchFolder": "patches/vadi-arayuz" }]
            """)));
        var m = await FolderAsync(h);
        Assert.True(m.HasMultipleVariants);
        Assert.Equal(["Tam çeviri (2.1.0)", "Yalnız arayüz (2.1.0)"], m.Variants.Select(v => v.DisplayLabel));
        Assert.Equal("tam", m.SelectedVariant?.VariantKey);
        var primary = m.Detail!.PackageSha256;

        await m.SelectVariantAsync(m.Variants[1], h.Ct);
        Assert.Equal(("arayuz", release), (m.SelectedVariant?.VariantKey, m.Detail!.SelectedReleaseId));
        Assert.NotEqual(primary, m.Detail.PackageSha256);
        // The window's five-minute catalog refresh keeps the chosen variant's release.
        await m.HeartbeatAsync(h.Ct);
        Assert.Equal(m.Detail.PackageSha256, m.LastCompatibilityDecision.Game.PackageSha256);
        Assert.True(m.CanInstall, m.LastCompatibilityDecision.ReasonCode);
        await m.InstallAsync(h.Ct);

        Assert.False(m.HasError, m.Status);
        Assert.Equal(Interface, File.ReadAllText(Path.Combine(_game, Target)));
        Assert.Equal(m.Detail.PackageSha256, Record(h).ManifestHash);
        Assert.Equal(release, Assert.Single(h.Backend.State.KeyReleases));
        Assert.Contains(h.Backend.State.Syncs, s => s is { Action: "install", VariantKey: "arayuz", ReleaseId: release });
    }

    /// <summary>Opens the detail and chooses the game folder, as the detail's folder choice does.</summary>
    async Task<LauncherViewModel> FolderAsync(JobHarness h)
    {
        Directory.CreateDirectory(Path.Combine(_game, "data"));
        File.WriteAllText(Path.Combine(_game, "SessizVadi.exe"), "exe");
        File.WriteAllText(Path.Combine(_game, Target), Original);
        await h.Model.OpenDetailAsync(GameId, h.Ct);
        await h.Model.ValidateFolderAsync(_game, StoreProvider.Manual, h.Ct);
        return h.Model;
    }

    /// <summary>Installs the published patch on the game folder, as the detail's folder choice and install button do.</summary>
    async Task<LauncherViewModel> InstallAsync(JobHarness h)
    {
        await FolderAsync(h);
        Assert.True(h.Model.CanInstall, h.Model.LastCompatibilityDecision.ReasonCode);
        await h.Model.InstallAsync(h.Ct);
        Assert.False(h.Model.HasError, h.Model.Status);
        return h.Model;
    }

    /// <summary>The example data with Sessiz Vadi's patch folder holding the patched strings and its original approved.</summary>
    string Data(Action<JsonNode>? edit = null)
    {
        foreach (var file in Directory.GetFiles(JobHarness.ExampleData, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(_data, Path.GetRelativePath(JobHarness.ExampleData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        // Sessiz Vadi's patch in a folder of its own, holding the patched strings.
        Directory.CreateDirectory(Path.Combine(_data, "patches", "vadi", "data"));
        File.WriteAllText(Path.Combine(_data, "patches", "vadi", Target), Patched);
        EditGame(game =>
        {
            game["patchFolder"] = "patches/vadi";
            game["installation"] = JsonNode.Parse($$"""{ "detectionDefinition": { "supportedFileSha256": { "{{Target}}": ["{{Sha(Original)}}"] } } }""");
            edit?.Invoke(game);
        });
        return _data;
    }

    void EditGame(Action<JsonNode> edit)
    {
        var path = Path.Combine(_data, "catalog.json");
        var catalog = JsonNode.Parse(File.ReadAllText(path))!;
        edit(catalog["games"]!.AsArray().Single(g => (string?)g!["gameId"] == GameId)!);
        File.WriteAllText(path, catalog.ToJsonString());
    }

    static string Sha(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    static InstalledPatchRecord Record(JobHarness h) => JsonSerializer.Deserialize(
        File.ReadAllText(Path.Combine(h.Services.Configuration.StateRoot, GameId + "-install.json")), AppJsonContext.Default.InstalledPatchRecord)!;

    public void Dispose()
    {
        Directory.Delete(_data, true);
        Directory.Delete(_game, true);
    }
}
