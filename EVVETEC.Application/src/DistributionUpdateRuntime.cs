using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using EVVETEC.Application.Updates;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Updates;

namespace EVVETEC.Application;

/// <summary>
/// The self-update steps a launcher process takes before its window opens. State lives in the
/// LauncherUpdates folder of the default state root, or of the `--isolated-ui-test` state root:
/// active.json and previous.json as DistributionActivation writes them, the outcome record (beside
/// that folder) as DistributionUpdateService.ReadOutcomeAsync reads it, and health.json, the start of the activated
/// build that active.json names ("pending" until it confirms, then "confirmed").
/// </summary>
public static class DistributionUpdateRuntime
{
    // The code names no flag for these two modes; these names are chosen here.
    public const string HelperFlag = "--apply-distribution";
    public const string HealthProbeFlag = "--health-probe";
    private const string HealthFlag = "--distribution-health";
    private const string StubFlag = "--launched-from-stub";

    private sealed record ActiveRecord(string Path, string Version, string EntryPoint);
    private sealed record HealthRecord(string Path, string State);

    /// <summary>
    /// A build started under the health check records that its start is under test. Any other start
    /// that finds such a record unconfirmed knows that build never came up, and returns to the
    /// release in previous.json. A state file that cannot be read or written never stops a start.
    /// </summary>
    public static void BeginHealthCheck(string[] commandLine)
    {
        try
        {
            string root = Root(commandLine);
            string health = Path.Combine(root, "health.json");
            if (commandLine.Contains(HealthFlag))
            {
                AtomicStateFile.WriteText(health, JsonSerializer.Serialize(new HealthRecord(
                    Read<ActiveRecord>(Path.Combine(root, "active.json"))?.Path ?? "", "pending"), DistributionUpdateService.Json));
                return;
            }
            if (Read<HealthRecord>(health) is not { State: "pending" }) return;
            RollBack(root, "rolled-back");
            File.Delete(health);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or InvalidOperationException) { }
    }

    /// <summary>
    /// Helper mode: activates the prepared build that prepared.json names (DistributionActivation)
    /// and reports the result as the exit code; no window is opened.
    /// </summary>
    public static async Task<bool> TryRunHelperAsync(string[] commandLine)
    {
        if (!commandLine.Contains(HelperFlag)) return false;
        try
        {
            var service = CreateService(Root(commandLine));
            var prepared = await service.RestorePreparedAsync(LauncherServices.Version, null)
                ?? throw new InvalidDataException("Uygulanacak hazır güncelleme yok.");
            await new DistributionActivation(service).PromoteAsync(prepared.Directory, LauncherServices.Version);
            Environment.ExitCode = 0;
        }
        catch (Exception)
        {
            Environment.ExitCode = 1;
        }
        return true;
    }

    /// <summary>
    /// Starts the activated build when it is newer than this one, after verifying it again, and
    /// returns true so this process exits. A build that has not yet confirmed a start runs under the
    /// health check; a confirmed one is told this launcher's path so it takes its place. A build
    /// that no longer verifies is dropped for the previous release and the error is thrown.
    /// </summary>
    public static async Task<bool> TryStartActiveAsync(string[] commandLine)
    {
        if (IsStandaloneHealthProbe(commandLine)) return false;
        string root = Root(commandLine);
        if (Read<ActiveRecord>(Path.Combine(root, "active.json")) is not { Path.Length: > 0 } active ||
            Version.Parse(active.Version) <= Version.Parse(LauncherServices.Version))
            return false;
        string directory = Path.GetFullPath(Path.Combine(root, active.Path));
        try
        {
            var prepared = await CreateService(root).VerifyPreparedAsync(directory);
            if (prepared.Manifest.LauncherVersion != active.Version || prepared.Manifest.EntryPoint != active.EntryPoint)
                throw new InvalidDataException("Etkin sürüm kaydı doğrulanan paketle eşleşmiyor.");
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException
            or JsonException or UnauthorizedAccessException)
        {
            RollBack(root, "last-good-retained");
            throw;
        }
        string executable = Path.Combine(directory, "payload", active.EntryPoint);
        bool confirmed = Read<HealthRecord>(Path.Combine(root, "health.json")) is { State: "confirmed" } health
            && health.Path == active.Path;
        // A stub path this launcher was itself started with (a restart after an update keeps its
        // arguments) is not passed on, so only a confirmed build takes the installed launcher's place.
        int stub = Array.IndexOf(commandLine, StubFlag);
        string[] rest = [.. commandLine.Skip(1).Where((_, i) => stub < 0 || i != stub - 1 && i != stub)];
        string[] arguments = confirmed ? [StubFlag, Environment.ProcessPath!, .. rest] : [HealthFlag, .. rest];
        Start(executable, arguments);
        return true;
    }

    /// <summary>
    /// Starts a launcher build with these arguments. Under the isolated UI test runtime the start is
    /// recorded instead of performed.
    /// </summary>
    public static void Start(string executable, string[] arguments)
    {
        if (IsolatedUiTestRuntime.Current is not null)
            IsolatedUiTestRuntime.TryRecordExternalLaunch("distribution_start", executable + " " + string.Join(' ', arguments));
        else
        {
            var start = new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable) };
            foreach (string argument in arguments) start.ArgumentList.Add(argument);
            Process.Start(start)?.Dispose();
        }
    }

    public static bool IsStandaloneHealthProbe(string[] commandLine) => commandLine.Contains(HealthProbeFlag);

    /// <summary>
    /// The probe's check once its window is up: the running executable is the Windows x64 build that
    /// the update checks accept.
    /// </summary>
    public static void VerifySelfExecutableHealth() => DistributionUpdateService.VerifyX64Executable(
        Environment.ProcessPath ?? throw new InvalidOperationException("Uygulama dosyası bulunamadı."));

    /// <summary>
    /// The fresh build's window is ready: its start is confirmed, so it is no longer rolled back, and
    /// the outcome of an earlier attempt is done with. Throws when its start was no longer under
    /// test, for example because a later start already rolled it back.
    /// </summary>
    public static async Task ConfirmStartupAsync(string[] commandLine)
    {
        string root = Root(commandLine);
        string health = Path.Combine(root, "health.json");
        if (Read<HealthRecord>(health) is not { State: "pending" } record)
            throw new InvalidOperationException("Yeni sürümün sağlık denetimi kaydı bulunamadı.");
        await AtomicStateFile.WriteTextAsync(health, JsonSerializer.Serialize(
            record with { State = "confirmed" }, DistributionUpdateService.Json));
        File.Delete(DistributionUpdateService.OutcomePath(root));
    }

    /// <summary>
    /// previous.json becomes active again; a previous record without a path names the installed
    /// launcher, which runs with no active record.
    /// </summary>
    private static void RollBack(string root, string outcome)
    {
        string active = Path.Combine(root, "active.json");
        string previous = Path.Combine(root, "previous.json");
        if (Read<ActiveRecord>(previous) is { Path.Length: > 0 })
            AtomicStateFile.WriteText(active, File.ReadAllText(previous));
        else
            File.Delete(active);
        File.Delete(previous);
        AtomicStateFile.WriteText(DistributionUpdateService.OutcomePath(root),
            JsonSerializer.Serialize(new { outcome }, DistributionUpdateService.Json));
    }

    private static string Root(string[] commandLine)
    {
        int index = Array.IndexOf(commandLine, "--isolated-ui-test");
        string stateRoot = index >= 0 && index < commandLine.Length - 1
            ? IsolatedUiTestRuntime.LoadFromTempFile(commandLine[index + 1])!.StateRoot
            : LauncherServices.DefaultCacheRoot;
        return Path.Combine(stateRoot, "LauncherUpdates");
    }

    /// <summary>
    /// The distribution service over the given root with the verifier LauncherServices uses; it
    /// only verifies and activates, so it never checks the channel.
    /// </summary>
    private static DistributionUpdateService CreateService(string root)
    {
        var configuration = AppConfiguration.CreateProduction();
        var options = IsolatedUiTestRuntime.Current is { } isolated
            ? IsolatedUiTestRuntime.ReadNativeOptions(isolated) : NativeClientOptions.Production();
        string[] hosts = configuration.AllowedDomains.Concat(options.DeliveryHosts).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var verifier = options.ArtifactPins.Count > 0
            ? new DistributionManifestVerifier(options.ArtifactPins, hosts)
            : new DistributionManifestVerifier(configuration.UpdateManifestSigningPublicKeySpkiBase64!,
                configuration.UpdateManifestSigningKeyId!, hosts);
        var http = new EvvetecHttpClientFactory(configuration.ApiBaseUrl, clientVersion: LauncherServices.Version, clientChannel: "native");
        return new DistributionUpdateService(http, new DownloadService(http, allowedHosts: hosts), root, verifier);
    }

    private static T? Read<T>(string path) where T : class
    {
        if (!File.Exists(path) || new FileInfo(path).Length > 4096) return null;
        try { return JsonSerializer.Deserialize<T>(File.ReadAllText(path), DistributionUpdateService.Json); }
        catch (JsonException) { return null; }
    }
}
