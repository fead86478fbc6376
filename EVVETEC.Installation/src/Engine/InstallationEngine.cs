/*
 * Runs a game patch install or update as one transaction, and supplies the helpers that
 * transaction relies on. The public entry points share one path: each operation gets a correlation
 * id, and only a failed result is enriched with folder, store and version evidence before failure
 * diagnostics are filled in. Package download asks for a fresh delivery authorization on every
 * attempt, checks that it is bound to the manifest, and retries transient stream failures with a
 * growing delay. Other helpers check a validation snapshot against current files, rebuild install
 * records from backup metadata, restore modified files from a backup on failure, write and verify
 * install records, apply legacy file-hash compatibility rules and find running game processes. The
 * injected services are held in readonly fields and shared by every operation.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using EVVETEC.Installation.Security;
using EVVETEC.Installation.StoreLocators;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Logging;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Shared;
using EVVETEC.Shared.IO;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Installation.Engine;

/// <summary>
/// Ana kurulum orkestratörü.
/// Backend manifest validation → download → package integrity → backup → install → record update.
/// </summary>
public sealed partial class InstallationEngine : IInstallationService
{
    /// <summary>
    /// Delay unit for download retries: attempt n waits n times this value, so attempt 1 waits 250
    /// ms and attempt 2 waits 500 ms. The last attempt never waits, because it returns instead of
    /// retrying.
    /// </summary>
    private static readonly TimeSpan PackageDownloadRetryBaseDelay = TimeSpan.FromMilliseconds(250);
    /// <summary>
    /// Counts engine-level attempts, the first one included. Each attempt requests a new
    /// authorization before it downloads.
    /// </summary>
    private const int PackageDownloadMaxAttempts = 3;

    private readonly IAuthenticationService _auth;
    private readonly IAccountAccessService _accountAccess;
    private readonly ICatalogService _catalogService;
    private readonly IGameDeliveryService _deliveryService;
    private readonly DownloadService _downloadService;
    private readonly PackageBuilder _packageBuilder;
    /// <summary>
    /// Created here rather than injected, so every engine instance has its own compatibility
    /// engine.
    /// </summary>
    private readonly GameCompatibilityEngine _compatibilityEngine = new();
    private readonly BackupEngine _backupEngine;
    private readonly GameFolderValidator _validator;
    /// <summary>
    /// Install strategies indexed by their Kind. The dictionary is filled once in the constructor
    /// and is never changed after that.
    /// </summary>
    private readonly IReadOnlyDictionary<InstallStrategyKind, IInstallStrategy> _strategies;
    private readonly AppConfiguration _config;
    private readonly EvvetecLogger _logger;
    private readonly IPackageSignatureVerifier _signatureVerifier;
    private readonly OperationAwareCompatibilityService _operationCompatibility;
    /// <summary>
    /// Returns the free bytes for a given root path. It can be injected, so space checks can run
    /// without a real drive.
    /// </summary>
    private readonly Func<string, long> _availableSpace;
    private readonly EVVETEC.Installation.StoreLocators.GameStoreLocatorRegistry _compatibilityLocators;

    public InstallationEngine(
        IAuthenticationService auth,
        IAccountAccessService accountAccess,
        ICatalogService catalogService,
        IGameDeliveryService deliveryService,
        DownloadService downloadService,
        PackageBuilder packageBuilder,
        BackupEngine backupEngine,
        GameFolderValidator validator,
        IEnumerable<IInstallStrategy> strategies,
        AppConfiguration config,
        EvvetecLogger logger,
        IPackageSignatureVerifier signatureVerifier,
        OperationAwareCompatibilityService? operationCompatibility = null,
        Func<string, long>? availableSpace = null,
        EVVETEC.Installation.StoreLocators.GameStoreLocatorRegistry? compatibilityLocators = null)
    {
        _auth = auth;
        _accountAccess = accountAccess;
        _catalogService = catalogService;
        _deliveryService = deliveryService;
        _downloadService = downloadService;
        _packageBuilder = packageBuilder;
        _backupEngine = backupEngine;
        _validator = validator;
        _config = config;
        _logger = logger;
        _signatureVerifier = signatureVerifier;
        // By default the free space of the drive that holds the given root is read through
        // DriveInfo.
        _availableSpace = availableSpace ?? (root => new DriveInfo(root).AvailableFreeSpace);
        // When no registry is injected, five store locators are built in a fixed order, and all of
        // them share the injected folder validator.
        _compatibilityLocators = compatibilityLocators ?? new(
            new SteamGameLocator(validator, null),
            new EpicGameLocator(validator),
            new GogGameLocator(validator),
            new MicrosoftGameLocator(validator),
            new ManualGameLocator(validator));
        // When no compatibility service is injected, one is built from a profile verifier with
        // fixed constructor arguments, together with the same package signature verifier the
        // engine uses.
        _operationCompatibility = operationCompatibility ?? new OperationAwareCompatibilityService(
            new PatchCompatibilityProfileVerifier(
                "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEznyOq3mCTN5lESZb6XPF+tqHT4OYVqxQhvEEwUKr21xl1QtJEZG4ZIT2ild85NevFQBEp4zwqMOq1YLOhXD+JA==",
                "package-release-2026-01",
                null),
            signatureVerifier,
            null);
        // ToDictionary throws ArgumentException when two strategies report the same Kind, so each
        // kind may be registered only once.
        _strategies = strategies.ToDictionary(s => s.Kind, s => s);
    }

    /// <summary>
    /// Install entry point. It shares the transaction path with UpdateAsync and passes isUpdate as
    /// false.
    /// </summary>
    public Task<InstallResult> InstallAsync(
        GameDefinition game,
        string gameFolderPath,
        StoreProvider storeProvider,
        IProgress<InstallationProgress> progress,
        InstallationRequestOptions? options = null,
        CancellationToken ct = default)
        => ExecuteTransactionAsync(game, gameFolderPath, storeProvider, false, progress, options, ct);

    /// <summary>
    /// Update entry point. It is the same transaction as InstallAsync, with isUpdate set to true.
    /// </summary>
    public Task<InstallResult> UpdateAsync(
        GameDefinition game,
        string gameFolderPath,
        StoreProvider storeProvider,
        IProgress<InstallationProgress> progress,
        InstallationRequestOptions? options = null,
        CancellationToken ct = default)
        => ExecuteTransactionAsync(game, gameFolderPath, storeProvider, true, progress, options, ct);

    /// <summary>
    /// Wraps the core transaction so that one short correlation id is created per operation. The id
    /// goes into the core, and the same id is reused when failure diagnostics are filled in, so a
    /// failed result and its log entries can be matched. A successful result is returned exactly as
    /// the core produced it.
    /// </summary>
    private async Task<InstallResult> ExecuteTransactionAsync(
        GameDefinition game,
        string gameFolderPath,
        StoreProvider storeProvider,
        bool isUpdate,
        IProgress<InstallationProgress> progress,
        InstallationRequestOptions? options,
        CancellationToken ct)
    {
        var operationCorrelationId = NativeDeliveryDiagnostics.NewShortCorrelationId();
        var result = await ExecuteTransactionCoreAsync(
            game,
            gameFolderPath,
            storeProvider,
            isUpdate,
            progress,
            options,
            operationCorrelationId,
            ct);
        if (result.Success) return result;

        // Enrichment runs first and sets only fields that are still null, so values set at the
        // failure site are kept when the failure is populated below.
        EnrichFailureDiagnostics(result, game, gameFolderPath, storeProvider);
        // The failure stage falls back to "Install" when the core set none. The requested patch
        // version falls back to the game definition's PatchVersion.
        return NativeDeliveryDiagnostics.PopulateInstallFailure(
            result,
            null,
            result.FailureStage ?? "Install",
            operationCorrelationId,
            result.RequestedPatchVersion ?? game.PatchVersion);
    }

    /// <summary>
    /// Each loop pass authorizes, checks the binding, downloads, and then returns or retries. Only
    /// a successful pass returns a non-null Authorization and PackagePath. Every failure returns
    /// nulls for both, together with the DownloadResult that explains the failure. Authorization
    /// failures and the production delivery check end the loop at once. Only a result marked
    /// IsTransient is retried, and only while attempts remain.
    /// </summary>
    private async Task<PackageDownloadResult> DownloadPackageWithFreshAuthorizationAsync(
        GameDefinition gameDef,
        PatchManifest manifest,
        string packageCacheDir,
        bool isUpdate,
        IProgress<InstallationProgress> progress,
        CancellationToken ct)
    {
        // Keeps the most recent download result, so the fallback after the loop can report it.
        DownloadResult? lastResult = null;
        for (var attempt = 1; attempt <= PackageDownloadMaxAttempts; attempt++)
        {
            // Declared for each attempt so that both catch blocks know which partial file to
            // delete. While it is null, TryDeleteFile does nothing.
            string? packagePath = null;
            try
            {
                // The authorization request is timed and logged with the attempt number. A new
                // grant is requested every time, so a retry never reuses an expired or consumed
                // grant.
                var authorization = await LauncherDiagnostics.MeasureAsync(
                    "InstallationEngine",
                    isUpdate ? "Update" : "Install",
                    "DOWNLOAD.AUTHORIZE",
                    () => _deliveryService.AuthorizeDownloadAsync(gameDef, manifest, ct),
                    new (string, object?)[]
                    {
                        ("gameId", manifest.GameId),
                        ("patchVersion", manifest.PatchVersion),
                        ("packageSha256", manifest.PackageSha256),
                        ("packageSize", manifest.PackageSize),
                        ("attempt", attempt)
                    });
                // A grant that is null, expired or not tied to this manifest's package fails the
                // whole download without a retry. The result is marked non-transient.
                if (!IsDownloadAuthorizationBoundToManifest(authorization, manifest))
                {
                    // The reason code is PACKAGE_GRANT_EXPIRED only when an authorization came
                    // back and is expired. A null authorization, or a binding mismatch, gives
                    // PACKAGE_GRANT_FAILED.
                    var grantFailure = DownloadResult.Fail(
                        "İndirme yetkisi alınamadı. Lütfen tekrar deneyin.",
                        authorization?.IsExpired == true ? "PACKAGE_GRANT_EXPIRED" : "PACKAGE_GRANT_FAILED",
                        false,
                        authorization?.ResponseHttpStatus,
                        authorization?.ResponseCorrelationId,
                        null,
                        null,
                        null,
                        attempt,
                        null);
                    grantFailure.FailureStage = "DownloadAuthorization";
                    // freshGrantObtained records whether any authorization object came back.
                    // attemptsExhausted is true because this path never retries.
                    EmitDownloadFailure(isUpdate, manifest, grantFailure, attempt, authorization is not null, false, true);
                    return new PackageDownloadResult(null, null, grantFailure);
                }

                // Past the binding check the authorization is known to be non-null. This local is
                // the value the download and renewal lambdas capture.
                var grantedAuthorization = authorization;
                // In production only encrypted R2 packages are accepted. The failure is
                // non-transient and ends the loop. Unlike the grant failure above, it sets no
                // FailureStage here.
                if (_config.IsProduction && !grantedAuthorization.IsEncryptedR2Package)
                {
                    var deliveryFailure = DownloadResult.Fail(
                        "Sunucu kalıcı şifreli private R2 teslimatı sağlamadı.",
                        "PACKAGE_GRANT_FAILED",
                        false,
                        null,
                        null,
                        null,
                        null,
                        null,
                        attempt,
                        null);
                    EmitDownloadFailure(isUpdate, manifest, deliveryFailure, attempt, true, false, true);
                    return new PackageDownloadResult(null, null, deliveryFailure);
                }

                LauncherDiagnostics.Emit(
                    "InstallationEngine",
                    isUpdate ? "Update" : "Install",
                    "DOWNLOAD.AUTHORIZATION_RESULT",
                    "SUCCESS",
                    new (string, object?)[]
                    {
                        ("gameId", manifest.GameId),
                        ("patchVersion", manifest.PatchVersion),
                        ("attempt", attempt),
                        ("packageSha256", grantedAuthorization.PackageSha256),
                        ("packageSize", grantedAuthorization.PackageSize),
                        ("expiresAtUtc", grantedAuthorization.ExpiresAt.ToString("O"))
                    });

                // The cache file name is tied to the content hash. Encrypted packages use the
                // lowercased TransferSha256 with an .oynpkg extension, and other packages use the
                // lowercased manifest PackageSha256 with .zip. For example, game "abc" at version
                // "1.2" with hash "AB12…" gives "abc-1.2-ab12….zip". Lowercasing makes hashes that
                // differ only in case map to one name.
                packagePath = Path.Combine(
                    packageCacheDir,
                    grantedAuthorization.IsEncryptedR2Package
                        ? $"{gameDef.GameId}-{manifest.PatchVersion}-{grantedAuthorization.TransferSha256.ToLowerInvariant()}.oynpkg"
                        : $"{gameDef.GameId}-{manifest.PatchVersion}-{manifest.PackageSha256.ToLowerInvariant()}.zip");
                // An immutable copy for the lambdas, because packagePath is set to null later in
                // this attempt.
                var targetPath = packagePath;
                // Turns download-service progress into Downloading installation progress. From the
                // second attempt on, the message carries a counter such as "(2/3)".
                var downloadProgress = new DownloadProgressForwarder(dp => progress.Report(new InstallationProgress
                {
                    State = InstallState.Downloading,
                    Message = attempt == 1
                        ? "Yama indiriliyor..."
                        : $"Yama indiriliyor... ({attempt}/{PackageDownloadMaxAttempts})",
                    DownloadProgress = dp.Percentage,
                    DownloadedBytes = dp.DownloadedBytes,
                    TotalBytes = dp.TotalBytes,
                    SpeedBytesPerSecond = dp.SpeedBytesPerSecond
                }));

                // The download service gets the granted authorization and a renewal callback. The
                // callback asks the delivery service for a new URL under the same grant and
                // manifest, which lets a long download renew its URL without a whole new
                // authorization.
                var result = await LauncherDiagnostics.MeasureAsync(
                    "InstallationEngine",
                    isUpdate ? "Update" : "Install",
                    "DOWNLOAD.PACKAGE",
                    () => _downloadService.DownloadAuthorizedPackageAsync(
                        grantedAuthorization,
                        targetPath,
                        downloadProgress,
                        renewalCt => _deliveryService.RenewDownloadUrlAsync(gameDef, manifest, grantedAuthorization, renewalCt),
                        ct),
                    new (string, object?)[]
                    {
                        ("gameId", manifest.GameId),
                        ("patchVersion", manifest.PatchVersion),
                        ("targetPath", targetPath),
                        ("attempt", attempt),
                        ("expectedBytes", manifest.PackageSize)
                    });
                lastResult = result;
                // On success the downloaded file is kept at packagePath, and it is returned
                // together with the authorization used to fetch it.
                if (result.Success)
                {
                    return new PackageDownloadResult(grantedAuthorization, packagePath, result);
                }

                // A retry happens only for a transient failure while attempts remain. For example,
                // a transient failure on attempt 3 gives retryScheduled false and
                // attemptsExhausted true.
                var retryScheduled = result.IsTransient && attempt < PackageDownloadMaxAttempts;
                EmitDownloadFailure(isUpdate, manifest, result, attempt, true, retryScheduled, !retryScheduled);
                // The partial file is removed before a retry or return, so the next attempt starts
                // clean and a failed download leaves no stale cache entry. Clearing packagePath
                // stops the catch blocks from acting on it again.
                DeleteDownloadFiles(packagePath);
                packagePath = null;
                // This is the negation of retryScheduled. A non-transient failure, or the last
                // attempt, returns the failing result with no authorization and no path.
                if (!result.IsTransient || attempt >= PackageDownloadMaxAttempts)
                {
                    return new PackageDownloadResult(null, null, result);
                }

                Report(progress, InstallState.Downloading,
                    $"Yama indirme kesildi. Yeni yetkiyle tekrar deneniyor ({attempt + 1}/{PackageDownloadMaxAttempts})...");
                // The wait observes the caller's token. Cancelling during the wait throws into the
                // general catch below, where packagePath is already null and the exception is
                // rethrown.
                await Task.Delay(PackageDownloadRetryDelay(attempt), ct);
            }
            catch (PackageAuthorizationException ex)
            {
                // An authorization exception thrown while authorizing or downloading becomes a
                // non-transient failure that keeps the backend's status, correlation id and reason
                // code. It is not retried.
                DeleteDownloadFiles(packagePath);
                var failure = DownloadResult.Fail(
                    "İndirme yetkisi doğrulanamadı. Lütfen tekrar deneyin.",
                    ex.FailureCode,
                    false,
                    ex.HttpStatus,
                    ex.CorrelationId,
                    null,
                    null,
                    null,
                    attempt,
                    null);
                failure.BackendReasonCode = ex.BackendReasonCode;
                failure.FailureStage = "DownloadAuthorization";
                EmitDownloadFailure(isUpdate, manifest, failure, attempt, false, false, true);
                return new PackageDownloadResult(null, null, failure);
            }
            catch
            {
                // Any other exception, cancellation included, removes the partial file for this
                // attempt and then propagates unchanged.
                DeleteDownloadFiles(packagePath);
                throw;
            }
        }

        var finalResult = lastResult ?? DownloadResult.Fail(
            "Yama indirilemedi. Lütfen tekrar deneyin.",
            "PACKAGE_STREAM_INTERRUPTED",
            true,
            null,
            null,
            null,
            null,
            null,
            PackageDownloadMaxAttempts,
            null);
        return new PackageDownloadResult(null, null, finalResult);
    }

    /// <summary>
    /// The grant must be present, unexpired and a permanent R2 package. An encrypted grant must
    /// match the manifest for its delivery variant. Any other grant's ObjectKey must equal the key
    /// derived from the manifest game id, patch version, variant and package hash. In either case
    /// the package hash must match ignoring case and the sizes must be equal, and anything else
    /// returns false.
    /// </summary>
    private static bool IsDownloadAuthorizationBoundToManifest(DownloadAuthorization? authorization, PatchManifest manifest)
    {
        if (authorization is not null && !authorization.IsExpired && authorization.IsPermanentR2Package)
        {
            var boundToPackage = authorization.IsEncryptedR2Package
                ? authorization.EncryptedPackage.Matches(manifest, authorization.DeliveryVariant)
                : authorization.ObjectKey == R2PackageUrlPolicy.ObjectKey(
                    manifest.GameId,
                    manifest.PatchVersion,
                    authorization.DeliveryVariant,
                    manifest.PackageSha256);
            if (boundToPackage
                && string.Equals(authorization.PackageSha256, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                return authorization.PackageSize == manifest.PackageSize;
            }
        }

        return false;
    }

    /// <summary>
    /// Linear backoff, base times attempt. Math.Max keeps a zero or negative attempt at the base
    /// delay.
    /// </summary>
    private static TimeSpan PackageDownloadRetryDelay(int attempt)
        => TimeSpan.FromMilliseconds(PackageDownloadRetryBaseDelay.TotalMilliseconds * Math.Max(1, attempt));

    /// <summary>
    /// Emits one FAIL record per failed attempt. attempt is the engine's loop counter, while
    /// downloadAttempt is the download service's own attempt count, so both levels of retrying stay
    /// visible. correlationId repeats the trace id.
    /// </summary>
    private static void EmitDownloadFailure(
        bool isUpdate,
        PatchManifest manifest,
        DownloadResult result,
        int engineAttempt,
        bool freshGrantObtained,
        bool retryScheduled,
        bool attemptsExhausted)
    {
        LauncherDiagnostics.Emit(
            "InstallationEngine",
            isUpdate ? "Update" : "Install",
            "DOWNLOAD.RESULT",
            "FAIL",
            new (string, object?)[]
            {
                ("gameId", manifest.GameId),
                ("patchVersion", manifest.PatchVersion),
                ("attempt", engineAttempt),
                ("downloadAttempt", result.Attempt),
                ("maxAttempts", PackageDownloadMaxAttempts),
                ("freshGrantObtained", freshGrantObtained),
                ("retryScheduled", retryScheduled),
                ("attemptsExhausted", attemptsExhausted),
                ("reasonCode", result.FailureReasonCode),
                ("isTransient", result.IsTransient),
                ("httpStatus", result.HttpStatusCode),
                ("traceId", result.TraceId),
                ("backendReasonCode", result.BackendReasonCode),
                ("correlationId", result.TraceId),
                ("exceptionType", result.ExceptionType),
                ("bytesReceived", result.BytesReceived),
                ("expectedBytes", result.ExpectedBytes),
                ("elapsedMs", result.ElapsedMilliseconds)
            });
    }

    /// <summary>
    /// Download cleanup currently covers only the single package file, and it is delegated to the
    /// tolerant file delete.
    /// </summary>
    private static void DeleteDownloadFiles(string? path)
    {
        TryDeleteFile(path);
    }

    /// <summary>
    /// Returns a hash provider backed by validation-snapshot hashes only when the snapshot belongs
    /// to this game, folder and patch version, and each usable file entry still matches its
    /// recorded size and write time on disk. Ok(null) means there are no snapshot hashes to use. A
    /// missing or empty snapshot fails only when the options require a snapshot.
    /// </summary>
    private ValidationSnapshotHashProviderResult CreateValidationSnapshotHashProvider(
        GameDefinition game,
        string gameFolderPath,
        InstallationRequestOptions? options)
    {
        var snapshot = options?.ValidationSnapshot;
        if (snapshot is null)
        {
            // Null options, or RequireValidationSnapshot not set to true, let the operation go on
            // without snapshot hashes.
            if (options?.RequireValidationSnapshot != true)
                return ValidationSnapshotHashProviderResult.Ok(null);
            return ValidationSnapshotHashProviderResult.Fail(
                "Oyun klasörü doğrulaması güncel değil. Lütfen klasörü tekrar doğrulayın.",
                "RELEASE_VALIDATION_SNAPSHOT_MISSING",
                null);
        }

        // The game id is compared ordinally, the folder through SameDirectory, and the patch
        // version ignoring case. Any mismatch marks the snapshot as stale.
        if (!string.Equals(snapshot.GameId, game.GameId, StringComparison.Ordinal)
            || !SameDirectory(snapshot.GameFolderPath, gameFolderPath)
            || !string.Equals(snapshot.PatchVersion, game.PatchVersion, StringComparison.OrdinalIgnoreCase))
        {
            return ValidationSnapshotHashProviderResult.Fail(
                "Oyun klasörü doğrulaması güncel değil. Lütfen klasörü tekrar doğrulayın.",
                "RELEASE_VALIDATION_SNAPSHOT_STALE",
                DescribeSnapshotBindingMismatch(snapshot, game, gameFolderPath));
        }

        // Malformed evidence entries are left out rather than failing the snapshot. Only
        // well-formed entries are checked against disk and served.
        var usableHashes = snapshot.TargetFileHashes.Where(IsUsableTargetHashEvidence).ToArray();
        if (usableHashes.Length == 0)
        {
            // options cannot be null here, because the snapshot was read from it.
            if (!options!.RequireValidationSnapshot)
                return ValidationSnapshotHashProviderResult.Ok(null);
            return ValidationSnapshotHashProviderResult.Fail(
                "Oyun klasörü doğrulaması tamamlanmadı. Lütfen klasörü tekrar doğrulayın.",
                "RELEASE_VALIDATION_HASHES_MISSING",
                null);
        }

        // The first entry that no longer matches the disk fails the whole snapshot and reports
        // which file and which field made it stale.
        foreach (var evidence in usableHashes)
        {
            if (!TryValidateCurrentTargetHashEvidence(snapshot, evidence, gameFolderPath, out var staleReason))
            {
                return ValidationSnapshotHashProviderResult.Fail(
                    "Oyun dosyaları doğrulamadan sonra değişti. Lütfen klasörü tekrar doğrulayın.",
                    "RELEASE_VALIDATION_SNAPSHOT_STALE",
                    staleReason);
            }
        }

        return ValidationSnapshotHashProviderResult.Ok(new SnapshotTargetFileHashProvider(usableHashes));
    }

    /// <summary>
    /// Reports the first field that failed, in the same order as the binding check.
    /// "snapshot.binding" is returned only if all three fields match.
    /// </summary>
    private static string DescribeSnapshotBindingMismatch(
        InstallationValidationSnapshot snapshot,
        GameDefinition game,
        string gameFolderPath)
    {
        if (!string.Equals(snapshot.GameId, game.GameId, StringComparison.Ordinal))
            return "snapshot.gameId";
        if (!SameDirectory(snapshot.GameFolderPath, gameFolderPath))
            return "snapshot.gameFolderPath";
        if (!string.Equals(snapshot.PatchVersion, game.PatchVersion, StringComparison.OrdinalIgnoreCase))
            return "snapshot.patchVersion";
        return "snapshot.binding";
    }

    /// <summary>
    /// Usable evidence has a non-blank game id and folder, a safe relative path, a non-negative
    /// size and a 64-character hex SHA-256. Uri.IsHexDigit accepts both upper and lower case.
    /// </summary>
    private static bool IsUsableTargetHashEvidence(TargetFileHashEvidence evidence)
    {
        return !string.IsNullOrWhiteSpace(evidence.GameId)
            && !string.IsNullOrWhiteSpace(evidence.NormalizedGamePath)
            && IsSafeRelativePath(evidence.RelativePath)
            && evidence.Size >= 0
            && evidence.Sha256.Length == 64
            && evidence.Sha256.All(Uri.IsHexDigit);
    }

    /// <summary>
    /// Decides freshness from the file's length and last-write time only; the file is not hashed
    /// again. The evidence must also be bound to the snapshot's game and to the requested folder,
    /// and the path must resolve inside that folder.
    /// </summary>
    private static bool TryValidateCurrentTargetHashEvidence(
        InstallationValidationSnapshot snapshot,
        TargetFileHashEvidence evidence,
        string gameFolderPath,
        out string staleReason)
    {
        if (!string.Equals(evidence.GameId, snapshot.GameId, StringComparison.Ordinal)
            || !SameDirectory(evidence.NormalizedGamePath, gameFolderPath))
        {
            // The game id is checked first, so when both bindings differ the reason names gameId.
            staleReason = !string.Equals(evidence.GameId, snapshot.GameId, StringComparison.Ordinal)
                ? "targetEvidence.gameId:" + evidence.RelativePath
                : "targetEvidence.normalizedGamePath:" + evidence.RelativePath;
            return false;
        }

        var fullPath = Path.GetFullPath(Path.Combine(gameFolderPath, evidence.RelativePath));
        // The root prefix ends with a separator, so a root of "C:\Game" does not accept the
        // sibling path "C:\Game2\x".
        var rootPrefix = Path.GetFullPath(gameFolderPath)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
        {
            staleReason = "targetEvidence.fileMissing:" + evidence.RelativePath;
            return false;
        }

        try
        {
            var info = new FileInfo(fullPath);
            if (info.Length != evidence.Size)
            {
                staleReason = "targetEvidence.size:" + evidence.RelativePath;
                return false;
            }

            // The timestamps must be exactly equal, so any write to the file after validation,
            // even with the same size, marks the snapshot stale.
            if (info.LastWriteTimeUtc != evidence.LastWriteTimeUtc)
            {
                staleReason = "targetEvidence.lastWriteUtc:" + evidence.RelativePath;
                return false;
            }

            staleReason = string.Empty;
            return true;
        }
        catch (IOException)
        {
            staleReason = "targetEvidence.io:" + evidence.RelativePath;
            return false;
        }
        catch (UnauthorizedAccessException)
        {
            staleReason = "targetEvidence.access:" + evidence.RelativePath;
            return false;
        }
    }

    /// <summary>
    /// Rebuilds the current install record from backup metadata. With a folder, a backup found in
    /// that folder is tried first, then the first non-rollback backup for the game whose path is
    /// the same directory. Without a folder, the first non-rollback backup whose recorded path
    /// still exists is used, and its path becomes the record's folder. Returns null when nothing
    /// matches.
    /// </summary>
    private async Task<InstalledPatchRecord?> LoadInstallRecordAsync(
        string gameId,
        string gameFolderPath,
        CancellationToken ct,
        string? alternateGameId = null)
    {
        ct.ThrowIfCancellationRequested();
        if (!string.IsNullOrWhiteSpace(gameFolderPath))
        {
            var discovered = await _backupEngine.DiscoverGameFolderBackupAsync(gameId, gameFolderPath, alternateGameId);
            if (discovered is null)
            {
                // Entries whose PatchVersion ends in "-rollback" are skipped, so a rollback backup
                // is never reported as the installed patch.
                discovered = (await _backupEngine.GetBackupsForGameAsync(gameId, alternateGameId))
                    .FirstOrDefault(b => !b.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase)
                        && SameDirectory(b.GamePath, gameFolderPath));
            }

            if (discovered is not null)
            {
                return BuildInstallRecordFromBackupMetadata(gameId, gameFolderPath, discovered);
            }
        }
        else
        {
            var backup = (await _backupEngine.GetBackupsForGameAsync(gameId, alternateGameId))
                .FirstOrDefault(b => !b.PatchVersion.EndsWith("-rollback", StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(b.GamePath)
                    && Directory.Exists(b.GamePath));
            if (backup is not null)
            {
                return BuildInstallRecordFromBackupMetadata(gameId, backup.GamePath, backup);
            }
        }

        return null;
    }

    /// <summary>
    /// The record always has Status "INSTALLED". A blank patch version becomes "1.0.0", and a null
    /// manifest hash becomes an empty string.
    /// </summary>
    private static InstalledPatchRecord BuildInstallRecordFromBackupMetadata(
        string gameId,
        string gameFolderPath,
        BackupMetadata metadata)
    {
        var files = metadata.InstalledStrategyFilesOrTrackedFiles();
        return new InstalledPatchRecord
        {
            GameId = gameId,
            GamePath = gameFolderPath,
            StoreProvider = metadata.StoreProvider,
            InstalledPatchVersion = string.IsNullOrWhiteSpace(metadata.PatchVersion) ? "1.0.0" : metadata.PatchVersion,
            InstalledAt = metadata.Timestamp,
            ManifestHash = metadata.ManifestHash ?? string.Empty,
            BackupId = metadata.BackupId,
            Files = files,
            InstalledFileHashes = metadata.InstalledFileHashes,
            InstallStrategy = metadata.InstallStrategy,
            InstalledSteamBuildId = metadata.InstalledSteamBuildId,
            PreviousPatchVersion = metadata.PreviousPatchVersion,
            PreviousPatchBackupId = metadata.PreviousPatchBackupId,
            Status = "INSTALLED"
        };
    }

    /// <summary>
    /// Returns the install record's backup id only when the folder is provably back in its
    /// pre-patch state. Record and metadata must agree on game, folder and version. The record's
    /// files must equal the backed-up files plus the patch-added files as a set. Each backed-up
    /// file must hash to its OriginalHash, and no added file may exist. For example, with Files
    /// [a.dat] and NewFiles [b.dat], a.dat must match its original hash and b.dat must be absent.
    /// Any other state returns null.
    /// </summary>
    private async Task<string?> ResolveRestoredOriginalBackupAsync(
        InstalledPatchRecord installRecord,
        string gameId,
        string patchVersion,
        string folder,
        CancellationToken ct)
    {
        // The game id, status and patch version are compared exactly here, including case.
        if (installRecord.GameId != gameId
            || installRecord.Status != "INSTALLED"
            || installRecord.InstalledPatchVersion != patchVersion
            || !SameDirectory(installRecord.GamePath, folder)
            || string.IsNullOrWhiteSpace(installRecord.BackupId)
            || !_backupEngine.BackupExists(installRecord.BackupId))
        {
            return null;
        }

        var metadata = await _backupEngine.GetBackupMetadataAsync(installRecord.BackupId);
        // A backup with no backed-up files, or with a file set different from the record's
        // (ignoring case), cannot prove that the original state was restored.
        if (metadata is null
            || metadata.GameId != gameId
            || !SameDirectory(metadata.GamePath, folder)
            || metadata.Files.Count == 0
            || !installRecord.Files.ToHashSet(StringComparer.OrdinalIgnoreCase)
                .SetEquals(metadata.Files.Select(f => f.RelativePath).Concat(metadata.NewFiles)))
        {
            return null;
        }

        foreach (var entry in metadata.Files)
        {
            ct.ThrowIfCancellationRequested();
            // Each path must resolve through ReadOnlyGamePathPolicy and exist, because a missing
            // original file means the folder is not in its original state.
            if (!ReadOnlyGamePathPolicy.TryResolve(folder, entry.RelativePath, out var fullPath) || !File.Exists(fullPath))
            {
                return null;
            }

            await using var file = File.OpenRead(fullPath);
            // Convert.ToHexString gives uppercase hex, and the comparison below ignores case, so
            // stored hashes may use either case.
            var hash = Convert.ToHexString(await SHA256.HashDataAsync(file, ct));
            if (!string.Equals(hash, entry.OriginalHash, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        // Files the patch added must be absent, because the original state did not contain them.
        foreach (var newFile in metadata.NewFiles)
        {
            if (!ReadOnlyGamePathPolicy.TryResolve(folder, newFile, out var fullPath) || File.Exists(fullPath))
            {
                return null;
            }
        }

        return installRecord.BackupId;
    }

    /// <summary>
    /// A lighter, synchronous check: it requires only that the record is INSTALLED at the
    /// selection's installed release version in the same folder, and that its backup still exists.
    /// No file is hashed.
    /// </summary>
    private bool TryResolveOriginalBackupId(
        InstalledPatchRecord? installRecord,
        GamePatchReleaseSelection selection,
        string gameFolderPath,
        out string? backupId)
    {
        backupId = null;
        if (installRecord is null
            || selection.InstalledRelease is null
            || !string.Equals(installRecord.Status, "INSTALLED", StringComparison.Ordinal)
            || !string.Equals(installRecord.InstalledPatchVersion, selection.InstalledRelease.PatchVersion, StringComparison.OrdinalIgnoreCase)
            || !SameDirectory(installRecord.GamePath, gameFolderPath)
            || string.IsNullOrWhiteSpace(installRecord.BackupId)
            || !_backupEngine.BackupExists(installRecord.BackupId))
        {
            return false;
        }

        backupId = installRecord.BackupId;
        return true;
    }

    /// <summary>
    /// Compares full paths with trailing separators trimmed, ignoring case. For example,
    /// "C:\Games\X\" equals "c:\games\x". A blank side always gives false, even when both sides are
    /// blank.
    /// </summary>
    private static bool SameDirectory(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            return false;

        var normalizedLeft = Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var normalizedRight = Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return string.Equals(normalizedLeft, normalizedRight, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Rejects blank, rooted and wildcard paths, and any "." or ".." segment after splitting on
    /// either slash. Empty segments are dropped, so "a//b" passes, while "../x" and "a/./b" fail.
    /// </summary>
    private static bool IsSafeRelativePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)
            || Path.IsPathRooted(path)
            || path.IndexOf('*') >= 0
            || path.IndexOf('?') >= 0)
        {
            return false;
        }

        return path.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)
            .All(part => part.Length > 0 && part != "." && part != "..");
    }

    /// <summary>
    /// A shorthand that starts from a new failure result with null ModifiedFiles. When a backup id
    /// is given, that leads to a full restore.
    /// </summary>
    private async Task<InstallResult> RollbackAsync(string reason, string? backupId, bool isUpdate, IProgress<string> log)
    {
        return await RollbackAsync(InstallResult.Fail(reason, null, null), reason, backupId, isUpdate, log);
    }

    /// <summary>
    /// Completes a failure result in place and decides what to restore. An explicitly empty
    /// ModifiedFiles means nothing was changed, so the backup is kept and no restore runs. With a
    /// backup id, only the listed modified files are restored, or the whole backup when the list is
    /// null. Without a backup no rollback is attempted. The same result instance is returned in
    /// every case.
    /// </summary>
    private async Task<InstallResult> RollbackAsync(
        InstallResult failureResult,
        string reason,
        string? backupId,
        bool isUpdate,
        IProgress<string> log)
    {
        log.Report("HATA: " + reason);
        // A message already set at the failure site is kept, trimmed. Only when it is blank does
        // the rollback reason become the message.
        failureResult.ErrorMessage = string.IsNullOrWhiteSpace(failureResult.ErrorMessage)
            ? reason
            : failureResult.ErrorMessage.Trim();
        // ??= keeps backup details the failure site already set. Otherwise the status is
        // NOT_REQUIRED without a backup and CREATED with one.
        failureResult.BackupPathIdentifier ??= backupId;
        failureResult.BackupStatus ??= backupId == null ? "NOT_REQUIRED" : "CREATED";
        failureResult.FilesAppliedBeforeFailure ??= failureResult.ModifiedFiles?.Count;

        // Only a non-null list with zero items counts as "nothing written". A null list means the
        // changed files are unknown, so the restore still runs.
        if (failureResult.ModifiedFiles is { Count: 0 })
        {
            failureResult.RollbackAttempted = false;
            failureResult.RollbackSucceeded = null;
            failureResult.ErrorMessage = AppendFailureContext(
                failureResult.ErrorMessage,
                "Hedef dosya içeriği değiştirilmedi. Oluşturulan yedek korunuyor.");
            return failureResult;
        }

        if (backupId != null)
        {
            failureResult.RollbackAttempted = true;
            log.Report("Geri dönüş yedeğinden geri yükleniyor...");
            // The restore uses a default token, so cancelling the operation cannot stop a rollback
            // halfway through.
            var restore = failureResult.ModifiedFiles is { } modifiedFiles
                ? await _backupEngine.RestoreFilesAsync(backupId, modifiedFiles, log, default)
                : await _backupEngine.RestoreAsync(backupId, log, default);
            if (restore.Success)
            {
                log.Report("✓ Geri yükleme tamamlandı.");
                failureResult.RollbackSucceeded = true;
                failureResult.BackupStatus = "RESTORED";
                var restoredMessage = isUpdate
                    ? "Güncelleme tamamlanamadı. Önceki yama geri yüklendi."
                    : "Yama kurulumu tamamlanamadı. Önceki durum geri yüklendi.";
                failureResult.ErrorMessage = AppendFailureContext(failureResult.ErrorMessage, restoredMessage);
                return failureResult;
            }

            failureResult.RollbackSucceeded = false;
            failureResult.RollbackFailureType = "RESTORE_FAILED";
            // The restore error is redacted before it is stored and appended to the user message,
            // while the progress log gets the raw text.
            failureResult.RollbackFailureMessage = LauncherDiagnostics.RedactText(restore.ErrorMessage, true);
            log.Report("UYARI: Geri yükleme başarısız: " + restore.ErrorMessage);
            failureResult.ErrorMessage = AppendFailureContext(
                failureResult.ErrorMessage,
                "Geri yükleme başarısız: " + failureResult.RollbackFailureMessage + ". Yedek korunuyor. Yedek kimliği: " + backupId);
        }
        else
        {
            failureResult.RollbackAttempted = false;
            failureResult.RollbackSucceeded = null;
        }

        return failureResult;
    }

    /// <summary>
    /// The install record is saved by updating the backup's install metadata. The install strategy
    /// is saved only when it is FileSync and is null otherwise, and an empty hash dictionary is
    /// saved as null.
    /// </summary>
    private async Task SaveInstallRecordAsync(
        GameDefinition game,
        string gameFolderPath,
        StoreProvider storeProvider,
        PatchManifest manifest,
        List<string> installedFiles,
        Dictionary<string, string>? installedFileHashes,
        string? backupId,
        string? previousPatchBackupId,
        string? previousPatchVersion,
        string? installedSteamBuildId,
        CancellationToken ct)
    {
        InstallStrategyKind? installStrategy = manifest.InstallStrategy == InstallStrategyKind.FileSync
            ? InstallStrategyKind.FileSync
            : null;
        await _backupEngine.UpdateBackupInstallMetadataAsync(
            backupId,
            game.GameId,
            gameFolderPath,
            storeProvider,
            manifest.PatchVersion,
            manifest.PackageSha256,
            installedFiles,
            installedFileHashes is { Count: > 0 } ? installedFileHashes : null,
            installStrategy,
            installedSteamBuildId,
            previousPatchVersion,
            previousPatchBackupId,
            ct);
    }

    /// <summary>
    /// Returns a build id only when exactly one distinct entry is all ASCII digits and at least
    /// five characters long. ["12345678","1.0.2"] gives "12345678", while ["12345678","87654321"]
    /// gives null.
    /// </summary>
    private static string? ResolveSingleNumericBuildId(IReadOnlyList<string>? supportedVersions)
    {
        if (supportedVersions == null || supportedVersions.Count == 0)
            return null;

        var buildIds = supportedVersions
            .Where(v => !string.IsNullOrWhiteSpace(v) && v.Length >= 5 && v.All(char.IsAsciiDigit))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        return buildIds.Length == 1 ? buildIds[0] : null;
    }

    /// <summary>
    /// Serializes to a hidden, uniquely named temp file in the target directory with write-through,
    /// then moves it over the target with overwrite. Because both files are in one directory, a
    /// reader sees either the old record or the complete new one. The finally block removes the
    /// temp file when the write or the move failed; after a successful move it no longer exists and
    /// nothing is deleted.
    /// </summary>
    private static async Task WriteInstallRecordAtomicallyAsync(
        string path,
        InstalledPatchRecord installRecord,
        CancellationToken ct)
    {
        var directory = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(directory))
            throw new IOException("Install record path is invalid.");

        Directory.CreateDirectory(directory);
        // The GUID keeps concurrent writers apart, and CreateNew fails rather than overwrite if
        // the name already exists.
        var tempPath = Path.Combine(directory, $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var stream = new FileStream(
                tempPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                8192,
                FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                await JsonSerializer.SerializeAsync(stream, installRecord, AppJsonContext.Default.InstalledPatchRecord, ct);
                await stream.FlushAsync(ct);
            }

            // Checked before the move, so a cancelled write never replaces the existing record.
            ct.ThrowIfCancellationRequested();
            await TransientFileIoRetry.ExecuteAsync(
                _ =>
                {
                    File.Move(tempPath, path, true);
                    return Task.CompletedTask;
                },
                ct,
                3,
                null);
        }
        finally
        {
            TryDeleteFile(tempPath);
        }
    }

    /// <summary>
    /// Joins a trimmed base message and an addition with ". ", dropping the base's trailing periods
    /// first. "Download failed." plus "Backup kept." gives "Download failed. Backup kept." A blank
    /// base returns just the addition. An addition already present is not added again, so repeated
    /// calls do not duplicate context.
    /// </summary>
    private static string AppendFailureContext(string? baseMessage, string addition)
    {
        var message = string.IsNullOrWhiteSpace(baseMessage) ? string.Empty : baseMessage.Trim();
        var context = addition.Trim();
        if (message.Length == 0)
            return context;
        if (message.Contains(context, StringComparison.Ordinal))
            return message;
        return message.TrimEnd('.') + ". " + context;
    }

    /// <summary>
    /// Reads the written file back and throws IOException when it fails to deserialize or differs
    /// from the record that was meant to be written.
    /// </summary>
    private static async Task VerifyInstallRecordReadBackAsync(
        string path,
        InstalledPatchRecord expected,
        CancellationToken ct)
    {
        await using var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var actual = await JsonSerializer.DeserializeAsync(stream, AppJsonContext.Default.InstalledPatchRecord, ct);
        if (actual is null || !InstallRecordsMatch(expected, actual))
        {
            throw new IOException("Install record read-back verification failed: " + Path.GetFileName(path));
        }
    }

    /// <summary>
    /// GamePath and the ids are compared exactly, and versions and the manifest hash ignoring case.
    /// Files must appear in the same order. InstalledFileHashes, InstalledAt and InstallStrategy
    /// are not compared.
    /// </summary>
    private static bool InstallRecordsMatch(InstalledPatchRecord expected, InstalledPatchRecord actual)
    {
        return string.Equals(expected.GameId, actual.GameId, StringComparison.Ordinal)
            && string.Equals(expected.GamePath, actual.GamePath, StringComparison.Ordinal)
            && expected.StoreProvider == actual.StoreProvider
            && string.Equals(expected.InstalledPatchVersion, actual.InstalledPatchVersion, StringComparison.OrdinalIgnoreCase)
            && string.Equals(expected.ManifestHash, actual.ManifestHash, StringComparison.OrdinalIgnoreCase)
            && string.Equals(expected.BackupId, actual.BackupId, StringComparison.Ordinal)
            && string.Equals(expected.PreviousPatchBackupId, actual.PreviousPatchBackupId, StringComparison.Ordinal)
            && string.Equals(expected.PreviousPatchVersion, actual.PreviousPatchVersion, StringComparison.OrdinalIgnoreCase)
            && string.Equals(expected.InstalledSteamBuildId, actual.InstalledSteamBuildId, StringComparison.Ordinal)
            && string.Equals(expected.Status, actual.Status, StringComparison.Ordinal)
            && expected.Files.SequenceEqual(actual.Files, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A manifest is usable for a game only with an exactly matching game id, a non-blank version,
    /// a positive size, a 64-character hex package hash and at least one file.
    /// </summary>
    private static bool IsValidManifestForGame(PatchManifest manifest, string gameId)
    {
        if (string.Equals(manifest.GameId, gameId, StringComparison.Ordinal)
            && !string.IsNullOrWhiteSpace(manifest.PatchVersion)
            && manifest.PackageSize > 0
            && !string.IsNullOrWhiteSpace(manifest.PackageSha256)
            && manifest.PackageSha256.Length == 64
            && manifest.PackageSha256.All(Uri.IsHexDigit))
        {
            return manifest.Files is { Count: > 0 };
        }

        return false;
    }

    /// <summary>
    /// The strategy setting is a list separated by ',', ';', '|' or '+', with entries trimmed and
    /// compared ignoring case. For example, "Marker + FileHashEvidence" returns true.
    /// </summary>
    private static bool HasFileHashEvidenceStrategy(GameDetectionDefinition detectionDefinition)
    {
        var strategies = detectionDefinition.VersionDetectionStrategy;
        if (strategies == null)
            return false;

        return strategies
            .Split(new[] { ',', ';', '|', '+' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(strategy => string.Equals(strategy, "FileHashEvidence", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any one of the four rule sources is enough for the definition to count as having legacy
    /// compatibility rules.
    /// </summary>
    private static bool HasLegacyCompatibilityRules(GameDetectionDefinition detectionDefinition)
    {
        return detectionDefinition.SupportedFileSha256.Count > 0
            || detectionDefinition.SupportedGameVersionMarkers.Count > 0
            || !string.IsNullOrWhiteSpace(detectionDefinition.VersionFilePath)
            || HasFileHashEvidenceStrategy(detectionDefinition);
    }

    /// <summary>
    /// Builds one rule per manifest destination. The destination is the file's TargetRules mapping,
    /// or else its own path, with backslashes turned into forward slashes. A destination that has
    /// approved source hashes in the detection definition gets ReplaceExisting with those hashes,
    /// and any other gets AddOnly. For example, "data\text.bin" with two valid approved hashes
    /// becomes ReplaceExisting with both in uppercase under "data/text.bin".
    /// </summary>
    internal static IReadOnlyDictionary<string, PatchCompatibilityFileRule> BuildLegacyApprovedFileRules(
        PatchManifest manifest,
        GameDetectionDefinition detectionDefinition)
    {
        var approvedHashes = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, hashes) in detectionDefinition.SupportedFileSha256)
        {
            if (string.IsNullOrWhiteSpace(path) || hashes == null)
                continue;

            // Null, wrong-length and non-hex hashes are dropped, and duplicates that differ only
            // in case collapse. A path left with no valid hash is not approved, so its destination
            // becomes AddOnly.
            var validHashes = hashes
                .Where(hash => hash != null && hash.Length == 64 && hash.All(Uri.IsHexDigit))
                .Select(hash => hash.ToUpperInvariant())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            if (validHashes.Length != 0)
            {
                // Approved paths are normalized to forward slashes, so they match the normalized
                // destinations below.
                approvedHashes[path.Replace('\\', '/')] = validHashes;
            }
        }

        var rules = new Dictionary<string, PatchCompatibilityFileRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            // When two manifest files map to the same destination, the later file's rule replaces
            // the earlier one.
            var target = manifest.TargetRules.GetValueOrDefault(file.RelativePath, file.RelativePath).Replace('\\', '/');
            rules[target] = approvedHashes.TryGetValue(target, out var sourceHashes)
                ? new PatchCompatibilityFileRule(PatchFileOperationKind.ReplaceExisting, sourceHashes)
                : new PatchCompatibilityFileRule(PatchFileOperationKind.AddOnly, Array.Empty<string>());
        }

        return rules;
    }

    /// <summary>
    /// Inspects each destination in the folder and returns the first failure, or null when all
    /// pass. A destination with no rule fails as incomplete. One already matching the payload
    /// passes. AddOnly passes only when the file is missing and otherwise fails as a collision.
    /// ReplaceExisting passes only for an existing, different file whose hash is approved, and
    /// every other state fails as an unverified source.
    /// </summary>
    internal static async Task<InstallResult?> ValidateLegacyFileRulesAsync(
        string gameFolderPath,
        PatchManifest manifest,
        IReadOnlyDictionary<string, PatchCompatibilityFileRule> approvedRules,
        CancellationToken ct)
    {
        var inspection = await PatchOperationInspector.ForValidatedInstallation(manifest)
            .InspectAsync(gameFolderPath, manifest, ct);
        // An incomplete inspection stops validation before any rule is applied, using the
        // inspector's own reason code.
        if (!inspection.Complete)
        {
            return InstallResult.Fail(
                "Oyun klasörü doğrulanamadı. Lütfen doğru klasörü seçin.",
                inspection.ReasonCode,
                "GameFolderValidation");
        }

        foreach (var destination in inspection.Destinations)
        {
            if (!approvedRules.TryGetValue(destination.RelativePath, out var rule))
            {
                return InstallResult.Fail(
                    "Hedef dosya onaylı uyumluluk politikasıyla eşleşmiyor.",
                    "COMPATIBILITY_POLICY_INCOMPLETE",
                    "GameFolderValidation");
            }

            if (destination.State == PatchDestinationState.MatchesPayload)
                continue;

            if (rule.Operation == PatchFileOperationKind.AddOnly)
            {
                if (destination.State == PatchDestinationState.Missing)
                    continue;

                var collision = InstallResult.Fail(
                    "Hedef konumda doğrulanmamış mevcut bir dosya bulundu.",
                    "COMPATIBILITY_ADD_ONLY_COLLISION",
                    "GameFolderValidation");
                collision.FailedRelativePath = destination.RelativePath;
                // An empty ModifiedFiles list tells RollbackAsync that nothing was written, so the
                // backup is kept and no restore runs.
                collision.ModifiedFiles = new List<string>();
                collision.FilesAppliedBeforeFailure = 0;
                return collision;
            }

            // A destination that is missing, or present with an unapproved or unknown hash, under
            // a ReplaceExisting rule falls through to the unverified failure.
            if (destination.State == PatchDestinationState.ExistingDifferent
                && destination.ExistingSha256 is { } existingSha256
                && rule.ApprovedSourceSha256.Contains(existingSha256, StringComparer.OrdinalIgnoreCase))
            {
                continue;
            }

            var unverified = InstallResult.Fail(
                "Hedef dosya onaylı uyumluluk politikasıyla eşleşmiyor.",
                "COMPATIBILITY_SOURCE_UNVERIFIED",
                "GameFolderValidation");
            unverified.FailedRelativePath = destination.RelativePath;
            unverified.TargetRelativePath = destination.RelativePath;
            // Only the first approved hash is reported as the expected source, even when the rule
            // approves several.
            unverified.ExpectedSourceSha256 = rule.ApprovedSourceSha256.FirstOrDefault();
            unverified.DetectedSourceSha256 = destination.ExistingSha256;
            unverified.TargetMismatchCount = 1;
            unverified.ModifiedFiles = new List<string>();
            unverified.FilesAppliedBeforeFailure = 0;
            return unverified;
        }

        return null;
    }

    /// <summary>
    /// Adds evidence to a failure only on a best-effort basis. It fills fields that are still
    /// unset, validates the folder again to copy mismatch details, and for the Steam provider reads
    /// the registered build id from the store's installation metadata. Any exception is swallowed,
    /// so enrichment can never replace the original failure.
    /// </summary>
    private void EnrichFailureDiagnostics(
        InstallResult result,
        GameDefinition game,
        string gameFolderPath,
        StoreProvider storeProvider)
    {
        try
        {
            result.Storefront ??= storeProvider.ToString();
            if (game.SupportedGameVersions.Count > 0)
            {
                result.SupportedGameVersion ??= string.Join(", ", game.SupportedGameVersions);
                result.ExpectedGameVersion ??= result.SupportedGameVersion;
            }

            result.ExpectedSteamBuildId ??= ResolveExpectedSteamBuildId(game);

            if (!string.IsNullOrWhiteSpace(gameFolderPath) && Directory.Exists(gameFolderPath))
            {
                // When the game has no definition for this store, a minimal one holding only the
                // provider is used for validation.
                var storeDef = game.GetStore(storeProvider) ?? new StoreDefinition { Provider = storeProvider };
                var validation = _validator.Validate(gameFolderPath, storeDef, game.DetectionDefinition, null, null, default);
                PopulateValidationMismatchEvidence(result, game, validation, storeProvider);

                if (string.IsNullOrWhiteSpace(result.DetectedSteamBuildId) && storeProvider == StoreProvider.Steam)
                {
                    // The store's own app id is preferred; otherwise the first store definition
                    // that has one is used.
                    var steamAppId = storeDef.SteamAppId
                        ?? game.StoreDefinitions.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.SteamAppId))?.SteamAppId;
                    var steamRoot = SteamGameLocator.FindSteamRoot();
                    if (!string.IsNullOrWhiteSpace(steamRoot) && SteamInstallationMetadataReader.IsAppId(steamAppId))
                    {
                        // This call blocks on the asynchronous lookup, because the enrichment
                        // method is synchronous.
                        var metadata = SteamInstallationMetadataReader
                            .FindForFolderAsync(steamRoot, gameFolderPath, steamAppId, CancellationToken.None)
                            .GetAwaiter()
                            .GetResult();
                        result.DetectedSteamBuildId ??= metadata?.RegisteredBuildId;
                    }
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies detected versions and the first target-hash mismatch into the result without
    /// overwriting values already set. TargetMismatchCount counts all mismatches, but the path and
    /// hashes come from the first one only.
    /// </summary>
    private static void PopulateValidationMismatchEvidence(
        InstallResult result,
        GameDefinition game,
        FolderValidationResult validation,
        StoreProvider storeProvider)
    {
        result.Storefront ??= storeProvider.ToString();
        result.DetectedGameVersion ??= validation.DetectedGameVersion;
        result.DetectedSteamBuildId ??= validation.DetectedSteamBuildId;
        result.ExpectedSteamBuildId ??= ResolveExpectedSteamBuildId(game);
        if (game.SupportedGameVersions.Count > 0)
        {
            result.SupportedGameVersion ??= string.Join(", ", game.SupportedGameVersions);
            result.ExpectedGameVersion ??= result.SupportedGameVersion;
        }

        if (validation.TargetFileHashMismatches.Count > 0)
        {
            result.TargetMismatchCount ??= validation.TargetFileHashMismatches.Count;
            var mismatch = validation.TargetFileHashMismatches[0];
            result.TargetRelativePath ??= mismatch.RelativePath;
            result.FailedRelativePath ??= mismatch.RelativePath;
            result.DetectedSourceSha256 ??= mismatch.DetectedSha256;
            // The expected hash comes from the mismatch's own list, or else from the detection
            // definition's first approved hash for that path.
            if (string.IsNullOrWhiteSpace(result.ExpectedSourceSha256))
            {
                result.ExpectedSourceSha256 = mismatch.ExpectedSha256?.FirstOrDefault()
                    ?? (game.DetectionDefinition.SupportedFileSha256.TryGetValue(mismatch.RelativePath, out var hashes)
                        ? hashes.FirstOrDefault()
                        : null);
            }
        }
    }

    /// <summary>
    /// Returns up to four build ids joined by ", ", taken from the build-id map keys when the map
    /// has entries. Otherwise it uses supported versions that are all digits and at least five
    /// long, so ["1.2","1234567"] gives "1234567". Returns null when neither source yields any.
    /// </summary>
    private static string? ResolveExpectedSteamBuildId(GameDefinition game)
    {
        if (game.DetectionDefinition.SteamBuildIdGameVersions.Count > 0)
        {
            return string.Join(", ", game.DetectionDefinition.SteamBuildIdGameVersions.Keys.Take(4));
        }

        var buildIds = game.SupportedGameVersions
            .Where(v => !string.IsNullOrWhiteSpace(v) && v.All(char.IsAsciiDigit) && v.Length >= 5)
            .Take(4)
            .ToArray();
        return buildIds.Length == 0 ? null : string.Join(", ", buildIds);
    }

    /// <summary>
    /// Combines two checks into a case-insensitive set: configured process names that are currently
    /// running, and the executable file names of any other process whose main module lies inside
    /// the game folder. The current process is excluded. A process that cannot be inspected is
    /// skipped, and every Process object is disposed.
    /// </summary>
    public static List<string> FindRunningGameProcesses(GameDefinition game, string gameFolderPath)
    {
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processNames = game?.InstallDefinition.ProcessNames;
        if (processNames != null && processNames.Count > 0)
        {
            foreach (var name in CheckGameRunning(processNames))
            {
                running.Add(name);
            }
        }

        if (!string.IsNullOrWhiteSpace(gameFolderPath) && Directory.Exists(gameFolderPath))
        {
            string rootPrefix;
            try
            {
                // A trailing separator on the prefix stops a sibling folder that shares the same
                // name prefix from matching.
                rootPrefix = Path.GetFullPath(gameFolderPath)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            }
            catch
            {
                // An unusable folder path, or a failed process list, returns only the name-based
                // matches found so far.
                return running.ToList();
            }

            var currentProcessId = Environment.ProcessId;
            Process[] processes;
            try
            {
                processes = Process.GetProcesses();
            }
            catch
            {
                return running.ToList();
            }

            foreach (var process in processes)
            {
                try
                {
                    // Reading HasExited or MainModule can throw for processes this one cannot
                    // access. The empty catch skips those processes rather than failing the scan.
                    if (process.Id == currentProcessId || process.HasExited)
                        continue;

                    var fileName = process.MainModule?.FileName;
                    if (!string.IsNullOrWhiteSpace(fileName)
                        && Path.GetFullPath(fileName).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        running.Add(Path.GetFileName(fileName));
                    }
                }
                catch
                {
                }
                finally
                {
                    process.Dispose();
                }
            }
        }

        return running.ToList();
    }

    /// <summary>
    /// Process.GetProcessesByName expects names without an extension, so "Game.exe" is looked up as
    /// "Game" and reported as "Game.exe", the configured name. Enumeration errors are traced and
    /// that name is skipped.
    /// </summary>
    private static List<string> CheckGameRunning(IReadOnlyList<string> processNames)
    {
        var running = new List<string>();
        foreach (var processName in processNames)
        {
            var name = Path.GetFileNameWithoutExtension(processName);
            try
            {
                var processes = Process.GetProcessesByName(name);
                if (processes.Length != 0)
                {
                    running.Add(processName);
                }

                foreach (var process in processes)
                {
                    process.Dispose();
                }
            }
            catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or ArgumentException)
            {
                Trace.TraceWarning("Game process enumeration failed: " + ex.GetType().FullName);
            }
        }

        return running;
    }

    private static void Report(IProgress<InstallationProgress> progress, InstallState state, string message)
    {
        progress.Report(new InstallationProgress { State = state, Message = message });
    }

    /// <summary>
    /// Cleanup is best effort: IO and access errors are traced by type name only and never thrown.
    /// </summary>
    private static void TryDeleteDirectory(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
            return;

        try
        {
            Directory.Delete(path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Installation directory cleanup failed: " + ex.GetType().FullName);
        }
    }

    /// <summary>
    /// Takes the stream by ref so the caller's reference is cleared even when Dispose throws one of
    /// the expected exceptions.
    /// </summary>
    private static void DisposeTempActiveMarker(ref FileStream? marker)
    {
        try
        {
            marker?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            Trace.TraceWarning("Installation active marker dispose failed: " + ex.GetType().FullName);
        }

        marker = null;
    }

    /// <summary>
    /// A missing or blank path is ignored, and delete failures are traced by type name only, so
    /// cleanup never hides the error that came before it.
    /// </summary>
    private static void TryDeleteFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return;

        try
        {
            File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Trace.TraceWarning("Installation file cleanup failed: " + ex.GetType().FullName);
        }
    }

    /// <summary>
    /// Picks the largest unit under which the value stays below 1024, with one decimal place in the
    /// current culture. For example, 512 gives "512 B", 1536 gives "1.5 KB", and 5242880 gives "5.0
    /// MB".
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";
        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:F1} KB";
        return $"{bytes / (1024.0 * 1024.0):F1} MB";
    }

    /// <summary>
    /// Maps an access denial to a failed InstallResult. The message, reason and stage come from the
    /// helpers below, and the HTTP, retry and correlation fields stay null when Diagnostics is
    /// null.
    /// </summary>
    private static InstallResult AccessDeniedResult(AccountAccessResult access)
    {
        return new InstallResult
        {
            Success = false,
            ErrorMessage = GetAccessDeniedMessage(access),
            FailureReasonCode = NormalizeAccessFailureReason(access),
            FailureStage = AccessFailureStage(access.Diagnostics?.EndpointLogicalName),
            HttpStatus = access.Diagnostics?.HttpStatus,
            RetryAfterSeconds = access.Diagnostics?.RetryAfterSeconds,
            RetryAttempt = access.Diagnostics?.RetryAttempt,
            RetryMax = access.Diagnostics?.RetryMax,
            RetryExhausted = access.Diagnostics?.RetryExhausted,
            DiagnosticCorrelationId = access.Diagnostics?.CorrelationId
        };
    }

    /// <summary>
    /// The endpoint name is trimmed and lowercased before matching. A null or unknown endpoint maps
    /// to the "Authorize" stage.
    /// </summary>
    private static string AccessFailureStage(string? endpointLogicalName)
    {
        return endpointLogicalName?.Trim().ToLowerInvariant() switch
        {
            "games/download-authorization" => "PackageDownload",
            "games/manifest" => "Manifest",
            _ => "Authorize"
        };
    }

    /// <summary>
    /// The forum-reply status and both forum reason codes collapse to one FORUM_REPLY_REQUIRED
    /// code. Every other reason code passes through unchanged.
    /// </summary>
    private static string? NormalizeAccessFailureReason(AccountAccessResult access)
    {
        if (access.Status != AccountAccessStatus.ForumReplyRequired
            && !string.Equals(access.ReasonCode, "FORUM_REPLY_REQUIRED", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(access.ReasonCode, "FORUM_REPLY_NOT_FOUND", StringComparison.OrdinalIgnoreCase))
        {
            return access.ReasonCode;
        }

        return "FORUM_REPLY_REQUIRED";
    }

    private static string GetAccessDeniedMessage(AccountAccessResult access)
    {
        // A required launcher update is checked before the status switch, so it takes precedence
        // over whatever status accompanies it.
        if (string.Equals(access.ReasonCode, "LAUNCHER_UPDATE_REQUIRED", StringComparison.OrdinalIgnoreCase))
        {
            return "Yama işlemlerine devam etmek için EVVETEC Launcher'ı güncellemeniz gerekiyor.";
        }

        return access.Status switch
        {
            AccountAccessStatus.AccountRestricted => "EVVETEC hesabınızın Launcher erişimi kısıtlandı.",
            AccountAccessStatus.Forbidden => "Bu Türkçe yamayı kurmak için hesabınızın erişim yetkisi bulunmuyor.",
            AccountAccessStatus.ForumReplyRequired => "Forum konusunda mesajınız bulunmuyor. Kuruluma devam etmek için ilgili yama konusuna yanıt yazıp tekrar deneyin.",
            AccountAccessStatus.SessionExpired => "Oturumunuz geçersiz. Lütfen yeniden giriş yapın.",
            AccountAccessStatus.RateLimited => "Çok fazla istek gönderildi. Lütfen kısa süre sonra tekrar deneyin.",
            AccountAccessStatus.BackendUnavailable => "Hesap durumu doğrulanamadı. Lütfen tekrar deneyin.",
            _ => "Korunan işlem için hesap erişimi doğrulanamadı."
        };
    }

    /// <summary>
    /// The result of the download loop. Authorization and PackagePath are non-null only when Result
    /// succeeded.
    /// </summary>
    private sealed record PackageDownloadResult(
        DownloadAuthorization? Authorization,
        string? PackagePath,
        DownloadResult Result);

    /// <summary>
    /// Serves SHA-256 evidence taken from a validation snapshot, keyed by game id, normalized full
    /// folder path and normalized relative path, ignoring case. ToDictionary throws when two
    /// entries normalize to the same key, so the snapshot's entries must be unique after
    /// normalization.
    /// </summary>
    private sealed class SnapshotTargetFileHashProvider : ITargetFileHashProvider
    {
        private readonly Dictionary<string, TargetFileHashEvidence> _hashes;

        public SnapshotTargetFileHashProvider(IEnumerable<TargetFileHashEvidence> hashes)
        {
            _hashes = hashes.ToDictionary(
                evidence => SnapshotKey(evidence.GameId, evidence.NormalizedGamePath, evidence.RelativePath),
                evidence => evidence,
                StringComparer.OrdinalIgnoreCase);
        }

        public bool TryGetSha256(
            string gameId,
            string gameFolderPath,
            string relativePath,
            CancellationToken cancellationToken,
            out TargetFileHashEvidence evidence)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var key = SnapshotKey(gameId, gameFolderPath, relativePath);
            // A miss returns false with an empty evidence object, so callers never get a null out
            // value.
            if (!_hashes.TryGetValue(key, out evidence!))
            {
                evidence = new TargetFileHashEvidence();
                return false;
            }

            return true;
        }

        /// <summary>
        /// The evidence is fixed when the provider is built, so invalidating a folder has nothing
        /// to discard.
        /// </summary>
        public void InvalidateFolder(string gameId, string gameFolderPath, string reason)
        {
        }

        /// <summary>
        /// For example, on Windows ("game ", "C:\Games\X\", "/data/a.bin") becomes
        /// "game|C:\Games\X|data\a.bin". The id is trimmed, the folder is made full and its
        /// trailing separators are removed, and the relative path uses the platform separator
        /// without a leading one.
        /// </summary>
        private static string SnapshotKey(string gameId, string gameFolderPath, string relativePath)
        {
            return string.Join(
                '|',
                gameId.Trim(),
                Path.GetFullPath(gameFolderPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                relativePath.Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar));
        }
    }

    /// <summary>
    /// The outcome of the snapshot check. On success HashProvider may still be null when there are
    /// no snapshot hashes to use. On failure the message and reason code describe the stale or
    /// missing snapshot.
    /// </summary>
    private sealed record ValidationSnapshotHashProviderResult(
        bool Success,
        ITargetFileHashProvider? HashProvider,
        string? ErrorMessage,
        string? ReasonCode,
        string? StaleReason)
    {
        public static ValidationSnapshotHashProviderResult Ok(ITargetFileHashProvider? provider)
            => new(true, provider, null, null, null);

        public static ValidationSnapshotHashProviderResult Fail(string message, string reasonCode, string? staleReason = null)
            => new(false, null, message, reasonCode, staleReason);
    }

    /// <summary>
    /// Invokes the callback directly on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// to the captured synchronization context, so download progress reaches the installation
    /// progress sink without that extra dispatch.
    /// </summary>
    private sealed class DownloadProgressForwarder : IProgress<DownloadProgress>
    {
        private readonly Action<DownloadProgress> _callback;

        public DownloadProgressForwarder(Action<DownloadProgress> callback)
        {
            _callback = callback;
        }

        public void Report(DownloadProgress value)
        {
            _callback(value);
        }
    }
}
