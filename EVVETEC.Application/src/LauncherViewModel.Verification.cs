/*
 * Checks that an installed patch still matches its expected outputs and reports the result.
 * VerifyAsync uses the installed record, or builds one from detected patch data or the game's
 * output manifest, sorts the target files on a worker thread, then validates the folder again. A
 * verified state is tracked as success. Any other state maps to a failure code that is tracked
 * with a short correlation id and recorded as a failed maintenance operation.
 */
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;


public sealed partial class LauncherViewModel : ObservableObject
{
    public async Task VerifyAsync(CancellationToken token)
    {
        // Cleared first so a failed or cancelled run does not leave the previous result showing.
        LastPatchVerification = null;
        var game = Detail; var record = _installed;
        // By precedence this throws when Detail is null, or when there is no installed record and
        // no known patch, current patch or pending repair.
        if (game is null || record is null && _detectedPatch?.IsKnownInstalledPatch != true && !PatchIsCurrent && !_patchRepairRequired) throw new InvalidOperationException("Önce yama klasörünü seçip doğrulayın.");
        // The file list comes from the detected release's hash keys, otherwise from manifest paths
        // mapped through TargetRules, otherwise it is empty.
        record ??= new() { GameId = game.GameId, GamePath = Folder, StoreProvider = _provider, InstalledPatchVersion = _detectedPatch?.InstalledRelease?.PatchVersion ?? game.PatchVersion, Files = _detectedPatch?.InstalledRelease?.InstalledFileSha256.Keys.ToList() ?? game.InstalledOutputManifest?.Files.Select(f=>game.InstalledOutputManifest.TargetRules.GetValueOrDefault(f.RelativePath, f.RelativePath)).ToList() ?? new() };
        try
        {
            ProtectedPaths.Reject(record.GamePath); Status = "Yama dosyalarının bütünlüğü doğrulanıyor…";
            var patchState = await Task.Run(() => GameTargetFileClassifier.VerifyInstalledOutputs(game, record), token);
            // The token given to Task.Run only stops a task that has not yet started, so
            // cancellation is checked again here.
            token.ThrowIfCancellationRequested();
            LastPatchVerification = patchState;
            await ValidateFolderCoreAsync(record.GamePath, record.StoreProvider, token);
            if (patchState == GameTargetFileState.VerifiedTurkishPatched) { Services.Reporting.Track(AnalyticsEventType.PatchVerifyCompleted, game, AnalyticsResultKind.Success); Validation = "Yama dosyalarının tamamı beklenen bütünlük değerleriyle eşleşiyor."; Status = Validation; return; }
            // A CleanOriginal state gets a different code when a repair is pending. Any state that
            // is not named here maps to missing or unverified.
            var code = patchState is GameTargetFileState.CleanOriginal ? (_patchRepairRequired ? "PATCH_VERIFY_REVERTED_BY_STORE" : "PATCH_VERIFY_ORIGINAL_FILES") : patchState is GameTargetFileState.UnexpectedModification ? "PATCH_VERIFY_UNEXPECTED_MODIFICATION" : "PATCH_VERIFY_MISSING_OR_UNVERIFIED";
            var diag = NativeDeliveryDiagnostics.NewShortCorrelationId();
            Services.Reporting.TrackVerifyFailure(game, record.InstalledPatchVersion, code, diag);
            RecordFailedMaintenanceOperation(game, LauncherUserMessages.FormatOperationFailure("Doğrulama", "Verify", null, code, null, diag));
            Validation = patchState is GameTargetFileState.CleanOriginal ? (_patchRepairRequired ? "Yama dosyalarında kısmi değişiklik algılandı. Onar ile Türkçe yamayı onarabilirsiniz." : "Dosyalar özgün oyun sürümüne dönmüş. Yamayı Kur ile Türkçe yamayı temiz şekilde kurabilirsiniz.") : patchState is GameTargetFileState.UnexpectedModification ? "Yama dosyalarında beklenmeyen değişiklik bulundu." : "Eksik dosya veya doğrulanabilir çıktı bilgisi nedeniyle yama bütünlüğü doğrulanamadı.";
            Status = Validation;
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not AccountAccessException)
        {
            NativeDeliveryDiagnostics.Attach(ex, "Verify");
            var code = Services.Reporting.Failure(ex, "patch-verify", game, false);
            var text = LauncherUserMessages.FormatExceptionFailure("Doğrulama", ex, "Verify", code, true);
            RecordFailedMaintenanceOperation(game, text);
            // Cancellation and AccountAccessException skip this block. Other errors are reported
            // first, then rethrown with the reporting flag set in Data.
            throw new LauncherUserException("PATCH_VERIFY_FAILED", text) { Data = { ["EVVETEC.Reporting"] = true } };
        }
    }
}
