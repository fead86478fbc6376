using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using EVVETEC.Application;
using EVVETEC.Application.Updates;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Updates;
using EVVETEC.Shared.Models;

namespace EVVETEC.Tests;

public class ApplicationTests
{
    [Fact]
    public async Task StartChecksTheVersionAndAsksForSignInWithNoStoredSession()
    {
        // As App.OnLaunched and ShellWindow.InitializeAsync start: settings (the harness loads them), the version
        // check, the silent resume.
        await using var h = await JobHarness.StartAsync(signIn: false);
        await h.Model.RefreshVersionMetadataAsync(h.Ct);
        await h.Model.InitializeAsync(h.Ct);
        Assert.Equal(ExperiencePhase.SignedOut, h.Model.Phase);
        Assert.Equal("EVVETEC hesabınızla kütüphanenizi açın.", h.Model.Status);
        // The example data publishes no launcher build, so no update pins are written and the patch policy opens.
        Assert.Equal($"Sürüm {LauncherServices.Version} · Güncel sürüm ve yama doğrulaması etkin.", h.Model.UpdateInfo);
        Assert.True(h.Services.NativeMutationsAllowed);
    }

    [Fact]
    public async Task PromotingADistributionKeepsTheReleaseToRollBackTo()
    {
        var root = Path.Combine(Path.GetTempPath(), "evvetec-activation-" + Guid.NewGuid().ToString("N"));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var http = new EvvetecHttpClientFactory();
        var service = new DistributionUpdateService(http, new DownloadService(http), root, new DistributionManifestVerifier(
            new Dictionary<string, string> { ["native-artifact-test"] = key.ExportSubjectPublicKeyInfoPem() }, ["launcher.vendor.example"]));
        var activation = new DistributionActivation(service);
        string Read(string name) => File.ReadAllText(Path.Combine(root, name));
        try
        {
            var first = await activation.PromoteAsync(Stage(service, key, "1.0.0.46"), "1.0.0.45");
            Assert.Equal("versions/" + DistributionActivation.DirectoryName(first), (string?)JsonNode.Parse(Read("active.json"))!["path"]);
            Assert.Equal("1.0.0.45", (string?)JsonNode.Parse(Read("previous.json"))!["version"]);
            var firstActive = Read("active.json");

            var second = await activation.PromoteAsync(Stage(service, key, "1.0.0.47"), "1.0.0.46");
            Assert.Equal(firstActive, Read("previous.json"));
            // Activating the active release again, as a restart restores it from versions/, keeps the release to return to.
            await activation.PromoteAsync(second.Directory, "1.0.0.46");
            Assert.Equal(firstActive, Read("previous.json"));
            Assert.Equal("1.0.0.47", (string?)JsonNode.Parse(Read("active.json"))!["version"]);
        }
        finally
        {
            Directory.Delete(root, true);
            http.Dispose();
        }
    }

    /// <summary>A signed zip-folder release of four files, already unpacked under staging/ as PrepareAsync leaves it.</summary>
    static string Stage(DistributionUpdateService service, ECDsa key, string version)
    {
        var directory = Path.Combine(service.Root, "staging", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(directory, "payload"));
        // The smallest PE32+ AMD64 header VerifyX64Executable accepts.
        var exe = new byte[256];
        "MZ"u8.CopyTo(exe);
        exe[0x3C] = 64;
        "PE\0\0"u8.CopyTo(exe.AsSpan(64));
        exe[68] = 0x64; exe[69] = 0x86; exe[88] = 0x0B; exe[89] = 0x02;
        var files = new List<LauncherDistributionFile>();
        foreach (var (name, bytes) in new[] { ("EVVETEC.Launcher.exe", exe), ("EVVETEC.Launcher.dll", Encoding.UTF8.GetBytes(version)),
                     ("EVVETEC.Launcher.pri", "pri"u8.ToArray()), ("Microsoft.UI.Xaml.dll", "xaml"u8.ToArray()) })
        {
            File.WriteAllBytes(Path.Combine(directory, "payload", name), bytes);
            files.Add(new LauncherDistributionFile { Path = name, Size = bytes.Length, Sha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
        }
        var manifest = new LauncherDistributionManifest
        {
            SchemaVersion = 2, ProductId = "evvetec.launcher.new", Platform = "win-x64", Format = "zip-folder", LauncherVersion = version,
            MinimumSupportedVersion = "1.0.0.0", DownloadUrl = $"https://launcher.vendor.example/{version}.zip", FileSize = 1,
            UnpackedSize = files.Sum(f => f.Size), Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(version))),
            EntryPoint = "EVVETEC.Launcher.exe", PublishedAt = DateTimeOffset.UtcNow, SignatureAlgorithm = "ECDSA_P256_SHA256",
            SigningKeyId = "native-artifact-test", Files = files
        };
        manifest.Signature = Convert.ToBase64String(key.SignData(
            Encoding.UTF8.GetBytes(ManifestSigningPayload.ForLauncherDistribution(manifest)), HashAlgorithmName.SHA256));
        File.WriteAllText(Path.Combine(directory, "manifest.json"), JsonSerializer.Serialize(manifest, DistributionUpdateService.Json));
        return directory;
    }
}
