/*
 * Drives a launcher self-update through checking, downloading, verifying and applying, and exposes
 * each step as observable state for a view. CheckAsync asks DistributionUpdateService for the
 * release manifest and may restore a package saved on disk. PrepareAsync downloads and verifies
 * that manifest's package while progress reports update the stage. PromoteAsync verifies the
 * prepared folder again before DistributionActivation promotes it. Stage, Manifest and Prepared
 * are shared by all three calls, and the Busy guard stops one call from starting while another is
 * running.
 */
using EVVETEC.Shared.Models;
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using EVVETEC.Infrastructure.Security;
using System.Threading;
using System.Threading.Tasks;

namespace EVVETEC.Application.Updates;

public sealed class DistributionUpdateModel(DistributionUpdateService service,
    string currentVersion,
    Action<Exception, string>? reportFailure = null,
    Action<AnalyticsEvent>? reportEvent = null) : ObservableObject
{
    readonly Action<AnalyticsEvent>? _reportEvent = reportEvent;
    readonly DistributionUpdateService _service = service;
    readonly string _currentVersion = currentVersion;
    readonly Action<Exception, string>? _reportFailure = reportFailure;
    /// <summary>
    /// Linked source of the running PrepareAsync call. Cancel reaches the download through it, and
    /// progress callbacks compare against it to drop reports from a call that has already finished.
    /// </summary>
    CancellationTokenSource? _operation;
    /// <summary>
    /// Serializes progress callbacks against the final state set by PrepareAsync, so a late report
    /// cannot overwrite Ready, Cancelled or Failed.
    /// </summary>
    readonly object _progressGate = new();
    DistributionStage _stage = DistributionStage.NotConfigured;
    string _message = "Bu dağıtım için doğrulanmış tam paket kaynağı henüz sunulmadı.";
    double? _percentage;
    LauncherDistributionManifest? _manifest;
    bool _policyVerified;
    PreparedDistribution? _prepared;

    public DistributionStage Stage
    {
        get => _stage;
        // Busy and CanApply are computed from Stage, so both are raised whenever Stage changes.
        private set { Set(ref _stage, value); Raise(nameof(Busy)); Raise(nameof(CanApply)); }
    }
    public string Message
    {
        get => _message;
        private set { Set(ref _message, LauncherUserMessages.ForDisplay(value)); }
    }
    public double? Percentage { get => _percentage; private set => Set(ref _percentage, value); }
    public LauncherDistributionManifest? Manifest
    {
        get => _manifest;
        private set { Set(ref _manifest, value); Raise(nameof(Mandatory)); Raise(nameof(CanApply)); }
    }
    public bool Busy => Stage is DistributionStage.Checking
        or DistributionStage.Downloading or DistributionStage.Verifying or DistributionStage.Applying;
    /// <summary>
    /// Mandatory only applies when the manifest is newer than the running version. For example,
    /// with current 1.2.0, manifest 1.3.0 and minimum 1.2.5, the update is mandatory even if the
    /// manifest's own Mandatory flag is false.
    /// </summary>
    public bool Mandatory => Manifest is { } m
        && Version.Parse(m.LauncherVersion) > Version.Parse(_currentVersion)
        && (m.Mandatory || m.MinimumSupportedVersion is { } minimum
            && Version.Parse(_currentVersion) < Version.Parse(minimum));
    public bool PolicyVerified
    {
        get => _policyVerified;
        private set { if (Set(ref _policyVerified, value)) Raise(nameof(BlocksWorkspace)); }
    }
    /// <summary>
    /// The workspace stays blocked until a check has verified the policy, and also while a
    /// mandatory update is pending.
    /// </summary>
    public bool BlocksWorkspace => !PolicyVerified || Mandatory;
    public PreparedDistribution? Prepared
    {
        get => _prepared;
        private set { Set(ref _prepared, value); Raise(nameof(CanApply)); }
    }
    /// <summary>
    /// A prepared package can be applied only if its manifest still matches the latest checked
    /// manifest. A package restored for an older release therefore cannot be applied.
    /// </summary>
    public bool CanApply => !Busy && Prepared is { } ready && Manifest is { } expected
        && DistributionUpdateService.SameManifest(ready.Manifest, expected);
    public DateTimeOffset? LastCheck { get; private set; }
    public string? LastOutcome { get; private set; }
    /// <summary>
    /// The value "*" blocks automatic updates for every version. Any other value blocks only the
    /// matching manifest version.
    /// </summary>
    public bool AutomaticUpdateBlocked => _lastFailedVersion == "*" || _lastFailedVersion == Manifest?.LauncherVersion;
    string? _lastFailedVersion;
    public DistributionUpdateService Service => _service;

    public async Task CheckAsync(CancellationToken ct)
    {
        // Returns without a change while another check, download or apply is running.
        if (Busy) return;
        Stage = DistributionStage.Checking;
        Message = "Uygulama sürümü denetleniyor.";
        Percentage = null;
        try
        {
            DistributionCheck result = await _service.CheckAsync(_currentVersion, ct);
            Manifest = result.Manifest;
            PolicyVerified = result.Configured;
            // Clears any earlier package before looking for one that matches the new manifest.
            Prepared = null;
            LastCheck = DateTimeOffset.Now;
            Raise(nameof(LastCheck));
            Raise(nameof(BlocksWorkspace));
            if (result.Available)
            {
                // A cached package that cannot be restored is reported but does not fail the
                // check. The result stays Available and the package can be downloaded again.
                try { Prepared = await _service.RestorePreparedAsync(_currentVersion, Manifest, ct); }
                catch (Exception restoreFailure) when (restoreFailure is not OperationCanceledException)
                {
                    _reportFailure?.Invoke(restoreFailure, "distribution-cached-package");
                }
            }
            await ReadOutcomeAsync(ct);
            Stage = !result.Configured ? DistributionStage.NotConfigured
                : result.Available ? DistributionStage.Available
                : DistributionStage.UpToDate;
            Message = Stage switch
            {
                DistributionStage.UpToDate => $"Güncel sürüm ({_currentVersion}) · Daha yeni bir sürüm bulunmuyor.",
                DistributionStage.Available => "Yeni sürüm doğrulandı. Güncellemeyi indirebilirsiniz.",
                _ => "Bu sürüm için güncelleme paketi henüz sunulmadı."
            };
            // A restored package takes priority over the Available stage, so the user can open it
            // without downloading again.
            if (Prepared is not null)
            {
                Stage = DistributionStage.Ready;
                Message = "Kaydedilmiş güncelleme paketi doğrulandı. Yeni sürüm açılmaya hazır.";
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            PolicyVerified = false;
            Stage = DistributionStage.Cancelled;
            Message = "Güncelleme kontrolü iptal edildi. Güvenli sürüm doğrulanmadan kütüphane açılamaz.";
        }
        catch (Exception exception)
        {
            _reportFailure?.Invoke(exception, "distribution-check");
            PolicyVerified = false;
            Prepared = null;
            Stage = DistributionStage.Failed;
            Message = $"Güncelleme bilgisi doğrulanamadı: {LauncherUserMessages.FromException(exception)}";
            if (ct.IsCancellationRequested == false)
                try
                {
                    // Even when the server cannot be reached, a package already on disk is
                    // verified again. Its own manifest then becomes Manifest, so CanApply compares
                    // matching manifests.
                    Prepared = await _service.RestorePreparedAsync(_currentVersion, Manifest, ct);
                    if (Prepared is not null)
                    {
                        Manifest = Prepared.Manifest;
                        Stage = DistributionStage.Ready;
                        Message = "Sunucu denetlenemedi. Önceden indirilen güncelleme paketi yeniden doğrulandı ve açılmaya hazır.";
                    }
                }
                catch (Exception restoreFailure) when (restoreFailure is not OperationCanceledException)
                {
                    // Appended so the message shows both the check failure and the restore
                    // failure.
                    Message += " Hazır paket de doğrulanamadı.";
                }
        }
    }

    public async Task PrepareAsync(CancellationToken lifetime)
    {
        // Only starts when idle and when a manifest newer than the running version is known.
        if (Busy || Manifest is not { } expected || Version.Parse(expected.LauncherVersion) <= Version.Parse(_currentVersion)) return;
        using CancellationTokenSource operation = CancellationTokenSource.CreateLinkedTokenSource(lifetime);
        _operation = operation;
        Prepared = null;
        Stage = DistributionStage.Downloading;
        Percentage = null;
        try
        {
            // Progress<T> can run this callback after PrepareAsync has moved on. The reference
            // check drops reports from a finished or replaced call. Terminal stages are ignored so
            // that only this method sets them.
            IProgress<DistributionProgress> progress = new Progress<DistributionProgress>(p =>
            {
                lock (_progressGate)
                {
                    if (!ReferenceEquals(_operation, operation)
                        || p.Stage is (DistributionStage.Ready or DistributionStage.Cancelled or DistributionStage.Failed))
                        return;
                    Stage = p.Stage;
                    Message = p.Message;
                    Percentage = p.Percentage;
                }
            });
            // The service returns the prepared package, which is assigned before the stage becomes
            // Ready.
            Prepared = await _service.PrepareAsync(expected, _currentVersion, progress, operation.Token);
            lock (_progressGate)
            {
                _operation = null;
                Stage = DistributionStage.Ready;
                Percentage = null;
                Message = "Tam dağıtım doğrulandı. Yeni sürüm güvenli biçimde açılmaya hazır.";
            }
        }
        catch (OperationCanceledException)
        {
            lock (_progressGate)
            {
                _operation = null;
                Stage = DistributionStage.Cancelled;
                Message = "Güncelleme iptal edildi; bu işlemin geçici dosyaları temizlendi.";
            }
        }
        catch (Exception exception)
        {
            _reportFailure?.Invoke(exception, "distribution-prepare");
            lock (_progressGate)
            {
                _operation = null;
                Stage = DistributionStage.Failed;
                Message = $"Dağıtım hazırlanamadı: {LauncherUserMessages.FromException(exception)}";
            }
        }
        finally
        {
            // Clears the field again before the using statement disposes the source, so Cancel
            // never reaches a disposed source.
            _operation = null;
            Percentage = null;
        }
    }

    /// <summary>
    /// Does nothing when no download is running.
    /// </summary>
    public void Cancel() => _operation?.Cancel();
    /// <summary>
    /// Lets the caller report a failure that happens after PromoteAsync has returned a package.
    /// </summary>
    public void ApplyFailed(string message) { Stage = DistributionStage.Failed; Message = message; }

    public async Task<PreparedDistribution?> PromoteAsync(CancellationToken ct)
    {
        if (!CanApply) return null;
        Stage = DistributionStage.Applying;
        Percentage = null;
        Message = "Doğrulanan dosyalar ayrı sürüm klasörüne hazırlanıyor.";
        try
        {
            // The folder is verified again on disk just before activation, because its files may
            // have changed since they were prepared.
            PreparedDistribution current = await _service.VerifyPreparedAsync(Prepared!.Directory, ct);
            if (Manifest is null || !DistributionUpdateService.SameManifest(current.Manifest, Manifest))
                throw new InvalidDataException("Hazır paket son doğrulanmış yayınla eşleşmiyor.");
            var activation = new DistributionActivation(_service);
            // Prepared is replaced by the promoted package that activation returns.
            Prepared = await activation.PromoteAsync(current.Directory, _currentVersion, ct);
            return Prepared;
        }
        catch (Exception exception)
        {
            _reportFailure?.Invoke(exception, "distribution-promote");
            Prepared = null;
            Stage = DistributionStage.Failed;
            Message = $"Güncelleme uygulanamadı: {LauncherUserMessages.FromException(exception)}";
            return null;
        }
    }

    async Task ReadOutcomeAsync(CancellationToken ct)
    {
        // Converts the service's stored outcome code into the LastOutcome message. Empty or
        // unknown codes clear it.
        string result = await _service.ReadOutcomeAsync(ct);
        switch (result)
        {
            case "last-good-retained":
                LastOutcome = "Son güncelleme sınamasından sonra güvenli önceki sürüm korundu.";
                break;
            case "rolled-back":
                LastOutcome = "Önceki uygulama süreci beklenmedik biçimde sonlandı; güvenli sürüme dönüldü.";
                _lastFailedVersion = "*"; // kullanıcı yeniden denemeyi açık seçene kadar otomatik güncelleme durdurulur
                break;
            case "":
            default:
                LastOutcome = null;
                break;
        }
    }
    /// <summary>
    /// Removes the wildcard block that a rollback set, and notifies the view that automatic updates
    /// are allowed again.
    /// </summary>
    public void AllowExplicitRetry()
    {
        _lastFailedVersion = null;
        Raise(nameof(AutomaticUpdateBlocked));
    }
}

public sealed record DistributionProgress(DistributionStage Stage, string Message, long Received = 0, long Total = 0)
{
    /// <summary>
    /// A percentage exists only while downloading with a known total. For example, 512 of 2048
    /// bytes gives 25, and the value is clamped to 100 if more bytes arrive than expected. A total
    /// of 0 gives null, meaning an indeterminate bar.
    /// </summary>
    public double? Percentage => Stage == DistributionStage.Downloading && Total > 0
        ? Math.Clamp(Received * 100d / Total, 0, 100) : null;
}

/// <summary>
/// Configured says whether a verified release source exists, and Available says whether it offers a
/// newer version. CheckAsync maps these to NotConfigured, Available or UpToDate.
/// </summary>
public sealed record DistributionCheck(LauncherDistributionManifest Manifest, bool Available, bool Configured);

/// <summary>
/// Pairs a package folder on disk with the manifest it was verified against.
/// </summary>
public sealed record PreparedDistribution(string Directory, LauncherDistributionManifest Manifest);
