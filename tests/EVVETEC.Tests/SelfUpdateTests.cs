using System.Text.Json.Nodes;
using EVVETEC.Application;
using EVVETEC.Application.Updates;

namespace EVVETEC.Tests;

/// <summary>
/// The launcher updating itself, on the stand-in. The stand-in offers a build generated here: a PE32+ AMD64
/// header padded to the 50 MiB a single-file build must have. A "start" of the activated build is what
/// DistributionUpdateRuntime records in the isolated start's launch log, as that start records every program it
/// would run.
/// </summary>
public sealed class SelfUpdateTests : IDisposable
{
    static readonly Version Running = Version.Parse(LauncherServices.Version);
    static readonly string Newer = new Version(Running.Major, Running.Minor, Running.Build, Running.Revision + 1).ToString();
    readonly string _data = Directory.CreateTempSubdirectory("evvetec-selfupdate-").FullName;

    [Fact]
    public async Task CheckReportsTheNewerBuildAndRefusesAnUnpinnedManifest()
    {
        await using var h = await StartAsync(Newer);
        await CheckAsync(h);
        Assert.Equal(Newer, h.Model.VerifiedLauncherUpdate?.LauncherVersion);
        Assert.Equal(DistributionStage.Available, h.Model.Distribution.Stage);
        Assert.True(h.Services.NativeMutationsAllowed);

        h.Backend.State.UnpinnedUpdateKey = true;
        await CheckAsync(h);
        Assert.Equal(DistributionStage.Failed, h.Model.Distribution.Stage);
        Assert.False(h.Services.NativeMutationsAllowed);
    }

    [Fact]
    public async Task CheckOffersNothingWhenTheRunningVersionIsPublished()
    {
        await using var h = await StartAsync(LauncherServices.Version);
        await CheckAsync(h);
        Assert.Equal(DistributionStage.UpToDate, h.Model.Distribution.Stage);
        Assert.False(h.Model.MandatoryUpdate);
        Assert.True(h.Services.NativeMutationsAllowed);
    }

    [Fact]
    public async Task DownloadPreparesTheBuildInStagingAndRefusesOneWhoseHashDoesNotMatch()
    {
        await using var h = await StartAsync(Newer);
        var prepared = await PrepareAsync(h);
        var root = h.Services.DistributionUpdates.Root;
        Assert.Equal(Path.Combine(root, "staging"), Path.GetDirectoryName(prepared.Directory));
        Assert.Equal(new FileInfo(Build).Length, new FileInfo(Path.Combine(prepared.Directory, "payload", "OFLauncher.exe")).Length);
        Assert.Equal("staging/" + Path.GetFileName(prepared.Directory), Field(root, "prepared.json", "path"));

        // The stand-in signed the build's hash when it started; the file it now serves differs in one byte.
        using (var build = File.OpenWrite(Build)) { build.Position = 4096; build.WriteByte(1); }
        await h.Model.Distribution.PrepareAsync(h.Ct);
        Assert.Equal(DistributionStage.Failed, h.Model.Distribution.Stage);
        Assert.Null(h.Model.Distribution.Prepared);
        Assert.Equal([prepared.Directory], Directory.GetDirectories(Path.Combine(root, "staging")));
    }

    [Fact]
    public async Task ApplyActivatesTheBuildAndTheNextStartRunsItUnderTheHealthCheck()
    {
        await using var h = await StartAsync(Newer);
        await PrepareAsync(h);
        // ShellWindow.ApplyDistributionAsync: promote, then start the launcher again, whose App.OnLaunched starts the
        // activated build.
        var active = await h.Model.Distribution.PromoteAsync(h.Ct);
        var root = h.Services.DistributionUpdates.Root;
        Assert.Equal("versions/" + DistributionActivation.DirectoryName(active!), Field(root, "active.json", "path"));
        Assert.Equal(LauncherServices.Version, Field(root, "previous.json", "version"));
        var executable = Path.Combine(active!.Directory, "payload", "OFLauncher.exe");
        Assert.True(File.Exists(executable));

        // Restarted with the arguments of a launcher the installed one started, it still starts the unconfirmed build
        // only under the health check, never to take the installed launcher's place.
        Assert.True(await LaunchAsync(h, "--launched-from-stub", "OFLauncher.exe"));
        Assert.Equal($"{executable} --distribution-health --isolated-ui-test {h.Backend.BootstrapPath}", Starts(h).Last());
        // The activated build's own start, confirmed once its window is ready.
        DistributionUpdateRuntime.BeginHealthCheck(Args(h, "--distribution-health"));
        await DistributionUpdateRuntime.ConfirmStartupAsync(Args(h, "--distribution-health"));

        // A confirmed build is started to take the installed launcher's place, and stays active.
        Assert.True(await LaunchAsync(h));
        Assert.StartsWith(executable + " --launched-from-stub", Starts(h).Last());
        Assert.Equal(Newer, Field(root, "active.json", "version"));
    }

    [Fact]
    public async Task AStartThatNeverConfirmsIsRolledBack()
    {
        await using var h = await StartAsync(Newer);
        await PrepareAsync(h);
        await h.Model.Distribution.PromoteAsync(h.Ct);
        Assert.True(await LaunchAsync(h));
        // The activated build starts under the health check and ends before its window is ready.
        DistributionUpdateRuntime.BeginHealthCheck(Args(h, "--distribution-health"));

        Assert.False(await LaunchAsync(h));
        // The installed launcher's start-up purge then removes LauncherUpdates whole.
        await h.StartLauncherAsync();
        var root = h.Services.DistributionUpdates.Root;
        Assert.False(File.Exists(Path.Combine(root, "active.json")));
        Assert.False(File.Exists(Path.Combine(root, "previous.json")));
        Assert.Equal("rolled-back", await h.Services.DistributionUpdates.ReadOutcomeAsync(h.Ct));
        Assert.Single(Starts(h));
    }

    [Fact]
    public async Task HelperModeActivatesThePreparedBuildAndATamperedOneIsNotStarted()
    {
        await using var h = await StartAsync(Newer);
        var prepared = await PrepareAsync(h);
        Assert.True(await DistributionUpdateRuntime.TryRunHelperAsync(Args(h, DistributionUpdateRuntime.HelperFlag)));
        var root = h.Services.DistributionUpdates.Root;
        var name = DistributionActivation.DirectoryName(prepared);
        Assert.Equal("versions/" + name, Field(root, "active.json", "path"));

        File.AppendAllText(Path.Combine(root, "versions", name, "payload", "OFLauncher.exe"), "x");
        await Assert.ThrowsAnyAsync<Exception>(() => DistributionUpdateRuntime.TryStartActiveAsync(Args(h)));
        Assert.False(File.Exists(Path.Combine(root, "active.json")));
        Assert.Equal("last-good-retained", await h.Services.DistributionUpdates.ReadOutcomeAsync(h.Ct));
        Assert.Empty(Starts(h));
    }

    [Fact]
    public async Task AMandatoryUpdateBlocksInstallAndSignIn()
    {
        await using var h = await StartAsync(Newer, mandatory: true, signIn: false);
        // The window's start-up check (ShellWindow.RefreshUpdatesAsync).
        await h.Model.RefreshVersionMetadataAsync(h.Ct);
        Assert.True(h.Model.MandatoryUpdate);
        Assert.False(h.Model.CanAct);
        Assert.False(h.Services.NativeMutationsAllowed);

        await h.Model.LoginAsync(h.Ct);
        Assert.False(h.Model.SignedIn);
        Assert.False(h.Services.Authentication.IsAuthenticated);
    }

    public void Dispose() => Directory.Delete(_data, true);

    string Build => Path.Combine(_data, "OFLauncher.exe");

    /// <summary>Starts on a copy of the example data that publishes the generated build as <paramref name="version"/>.</summary>
    async Task<JobHarness> StartAsync(string version, bool mandatory = false, bool signIn = false)
    {
        foreach (var file in Directory.GetFiles(JobHarness.ExampleData, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(_data, Path.GetRelativePath(JobHarness.ExampleData, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        using (var build = File.Create(Build))
        {
            var header = new byte[256];
            "MZ"u8.CopyTo(header);
            header[0x3C] = 64;
            "PE\0\0"u8.CopyTo(header.AsSpan(64));
            header[68] = 0x64; header[69] = 0x86; header[88] = 0x0B; header[89] = 0x02;
            build.Write(header);
            build.SetLength(50L * 1024 * 1024);
        }
        var catalog = JsonNode.Parse(File.ReadAllText(Path.Combine(_data, "catalog.json")))!;
        catalog["update"] = new JsonObject { ["launcherVersion"] = version, ["file"] = "OFLauncher.exe", ["mandatory"] = mandatory };
        File.WriteAllText(Path.Combine(_data, "catalog.json"), catalog.ToJsonString());
        return await JobHarness.StartAsync(signIn, _data);
    }

    /// <summary>UpdatesView's check button (ShellWindow.RefreshUpdatesAsync(true)).</summary>
    static async Task CheckAsync(JobHarness h)
    {
        h.Model.Distribution.AllowExplicitRetry();
        await h.Model.CheckUpdatesAsync(h.Ct);
    }

    /// <summary>The check, then UpdatesView's download button.</summary>
    static async Task<PreparedDistribution> PrepareAsync(JobHarness h)
    {
        await CheckAsync(h);
        await h.Model.Distribution.PrepareAsync(h.Ct);
        Assert.Equal(DistributionStage.Ready, h.Model.Distribution.Stage);
        return h.Model.Distribution.Prepared!;
    }

    /// <summary>The launcher's command line on the isolated start, with <paramref name="flags"/>.</summary>
    static string[] Args(JobHarness h, params string[] flags) => ["OFLauncher.exe", .. flags, "--isolated-ui-test", h.Backend.BootstrapPath];

    /// <summary>A plain start of the installed launcher up to its window, as App.OnLaunched runs the update steps.</summary>
    static async Task<bool> LaunchAsync(JobHarness h, params string[] flags)
    {
        DistributionUpdateRuntime.BeginHealthCheck(Args(h, flags));
        Assert.False(await DistributionUpdateRuntime.TryRunHelperAsync(Args(h, flags)));
        return await DistributionUpdateRuntime.TryStartActiveAsync(Args(h, flags));
    }

    static string[] Starts(JobHarness h) => File.Exists(h.Backend.ExternalLaunchLogPath)
        ? File.ReadAllLines(h.Backend.ExternalLaunchLogPath).Select(line => JsonNode.Parse(line)!)
            .Where(entry => (string?)entry["kind"] == "distribution_start").Select(entry => (string)entry["target"]!).ToArray()
        : [];

    static string? Field(string root, string file, string name) =>
        (string?)JsonNode.Parse(File.ReadAllText(Path.Combine(root, file)))![name];
}
