using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Updates;

/// <summary>
/// Reads the single-file launcher update manifest from the update catalog path and stages the
/// verified executable. When device publication evidence is required (the native channel) the
/// manifest must arrive inside an update envelope signed with a pinned update key; in every case
/// its own signature must pass the given verifier and its download must be HTTPS on an allowed
/// host.
/// </summary>
public sealed class HttpLauncherUpdateService : ILauncherUpdateService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private sealed class ForwardProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
    private readonly EvvetecHttpClientFactory _http;
    private readonly DownloadService _download;
    private readonly HashSet<string> _allowedHosts;
    private readonly IManifestSignatureVerifier _verifier;
    private readonly EvvetecLogger _logger;
    private readonly string _updateCatalogPath;
    private readonly bool _devicePublicationEvidenceRequired;
    private readonly NativeClientOptions _nativeOptions;

    public HttpLauncherUpdateService(
        EvvetecHttpClientFactory http,
        DownloadService download,
        IEnumerable<string> allowedDomains,
        IManifestSignatureVerifier verifier,
        EvvetecLogger logger,
        string updateCatalogPath,
        bool devicePublicationEvidenceRequired,
        NativeClientOptions nativeOptions)
    {
        _http = http;
        _download = download;
        _allowedHosts = new HashSet<string>(allowedDomains, StringComparer.OrdinalIgnoreCase);
        _verifier = verifier;
        _logger = logger;
        _updateCatalogPath = updateCatalogPath;
        _devicePublicationEvidenceRequired = devicePublicationEvidenceRequired;
        _nativeOptions = nativeOptions;
    }

    public async Task<LauncherUpdateCheckResult> CheckAsync(string currentVersion, CancellationToken ct = default)
    {
        // Without update pins a native manifest could not be trusted at all, so the check is
        // skipped rather than failed, as the distribution check does.
        if (_devicePublicationEvidenceRequired && _nativeOptions.UpdatePins.Count == 0)
            return LauncherUpdateCheckResult.NotConfigured();
        try
        {
            using var response = await _http.Client.GetAsync(_updateCatalogPath, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            // No published manifest means nothing to check, not a failure.
            if (response.StatusCode == HttpStatusCode.NotFound) return LauncherUpdateCheckResult.NotConfigured();
            response.EnsureSuccessStatusCode();
            var body = await NativeHttp.BytesAsync(response, _devicePublicationEvidenceRequired ? 2_097_152 : 1_048_576, ct).ConfigureAwait(false);
            var manifest = _devicePublicationEvidenceRequired
                ? NativeUpdateChannel.Verify(body, "executable", _nativeOptions, ServerClock.UtcNow).Deserialize<LauncherUpdateManifest>(Json)
                : JsonSerializer.Deserialize<LauncherUpdateManifest>(body, Json);
            var error = await VerifyAsync(manifest, ct).ConfigureAwait(false);
            if (error is not null)
            {
                _logger.Warning("Launcher güncelleme manifesti reddedildi: " + error);
                return LauncherUpdateCheckResult.Fail(error);
            }
            return new LauncherUpdateCheckResult
            {
                IsConfigured = true,
                IsUpdateAvailable = Version.Parse(manifest!.LauncherVersion) > Version.Parse(currentVersion),
                Manifest = manifest
            };
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidDataException or JsonException or FormatException
            or ArgumentException or OverflowException or InvalidOperationException
            || ex is OperationCanceledException && !ct.IsCancellationRequested)
        {
            _logger.Warning("Launcher güncelleme denetimi tamamlanamadı: " + ex.GetType().Name);
            return LauncherUpdateCheckResult.Fail("Launcher güncelleme bilgisi doğrulanamadı.");
        }
    }

    public async Task<LauncherUpdateStageResult> StageUpdateAsync(
        LauncherUpdateManifest manifest,
        string targetDirectory,
        IProgress<LauncherUpdateProgress>? progress = null,
        CancellationToken ct = default)
    {
        var calculator = new LauncherUpdateProgressCalculator();
        progress?.Report(calculator.ReportPreparing());
        // The manifest is checked again, so a staged file always belongs to a verified manifest.
        var error = await VerifyAsync(manifest, ct).ConfigureAwait(false);
        // A verified manifest has an absolute HTTPS download URL; the staged file takes its name.
        var fileName = error is null ? Uri.UnescapeDataString(Path.GetFileName(new Uri(manifest.DownloadUrl).LocalPath)) : "";
        if (error is null && (fileName.Length == 0 || fileName != Path.GetFileName(fileName)
            || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0))
            error = "Güncelleme dosya adı geçersiz.";
        if (error is not null)
        {
            progress?.Report(calculator.ReportFailed(error));
            return LauncherUpdateStageResult.Fail(error);
        }

        // Every staging gets its own folder, so an earlier attempt is never reused or overwritten.
        var directory = Path.Combine(Path.GetFullPath(targetDirectory), Guid.NewGuid().ToString("N"));
        var destination = Path.Combine(directory, fileName);
        try
        {
            Directory.CreateDirectory(directory);
            var result = await _download.DownloadAsync(manifest.DownloadUrl, destination,
                new ForwardProgress<DownloadProgress>(p => progress?.Report(calculator.ReportDownload(p.DownloadedBytes, manifest.FileSize))),
                manifest.FileSize, true, ct).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            if (!result.Success) error = result.ErrorMessage ?? "Launcher güncellemesi indirilemedi.";
            else
            {
                progress?.Report(calculator.ReportVerifying());
                await using var staged = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
                if (staged.Length != manifest.FileSize
                    || !string.Equals(Convert.ToHexString(await SHA256.HashDataAsync(staged, ct).ConfigureAwait(false)), manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                    error = "İndirilen güncelleme özeti veya boyutu eşleşmedi.";
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            error = "Launcher güncellemesi hazırlanamadı.";
        }
        finally
        {
            if (error is not null || ct.IsCancellationRequested) TryDeleteDirectory(directory);
        }
        if (error is not null)
        {
            _logger.Warning("Launcher güncellemesi hazırlanamadı: " + error);
            progress?.Report(calculator.ReportFailed(error));
            return LauncherUpdateStageResult.Fail(error);
        }
        progress?.Report(calculator.ReportCompleted());
        return LauncherUpdateStageResult.Ok(destination);
    }

    /// <summary>
    /// Returns null for a well-formed manifest whose signature verifies, otherwise the reason.
    /// </summary>
    private async Task<string?> VerifyAsync(LauncherUpdateManifest? manifest, CancellationToken ct)
    {
        if (manifest is null) return "Güncelleme manifesti okunamadı.";
        if (!Version.TryParse(manifest.LauncherVersion, out _)
            || !string.IsNullOrEmpty(manifest.MinimumSupportedVersion) && !Version.TryParse(manifest.MinimumSupportedVersion, out _))
            return "Güncelleme sürümü geçersiz.";
        if (!IsAllowedUrl(manifest.DownloadUrl) || manifest.ReleaseNotesUrl is not null && !IsAllowedUrl(manifest.ReleaseNotesUrl))
            return "Güncelleme kaynağı izinli HTTPS adresi değil.";
        if (manifest.FileSize <= 0 || manifest.Sha256 is not { Length: 64 } || !manifest.Sha256.All(Uri.IsHexDigit)
            || manifest.PublishedAt == default)
            return "Güncelleme paketi bilgisi geçersiz.";
        var signature = await _verifier.VerifyAsync(ManifestSigningPayload.LauncherUpdateManifestType,
            manifest.SignatureAlgorithm ?? string.Empty, manifest.SigningKeyId,
            ManifestSigningPayload.ForLauncherUpdate(manifest), manifest.Signature ?? string.Empty, ct).ConfigureAwait(false);
        return signature.IsVerified ? null : signature.ErrorMessage ?? "Güncelleme imzası doğrulanamadı.";
    }

    private bool IsAllowedUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps
        && uri.UserInfo.Length == 0 && _allowedHosts.Contains(uri.Host);

    private static void TryDeleteDirectory(string path)
    {
        try { if (Directory.Exists(path)) Directory.Delete(path, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
