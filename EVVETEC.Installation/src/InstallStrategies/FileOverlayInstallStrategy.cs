/*
 * Installs a package's files into the game folder in two phases. A preflight loop checks each
 * manifest entry's source path and rewritten target path, and skips targets whose size and SHA-256
 * already match. It checks delta and approved-rule conditions against the existing target,
 * verifies the package file's hash, and queues open source and target streams in a plan, so no
 * target is copied into until every entry has passed. A write loop then truncates or creates each
 * target and copies the source into it. Every exit goes through the local Complete helper, and the
 * finally block disposes all planned streams.
 */
using EVVETEC.Installation.Engine;
using EVVETEC.Installation.Security;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.IO;
using EVVETEC.Shared.Models;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace EVVETEC.Installation.InstallStrategies;

public sealed class FileOverlayInstallStrategy : IInstallStrategy
{
    /// <summary>
    /// Used only when at least one manifest entry carries a delta; a new instance is created when
    /// the constructor gets null.
    /// </summary>
    private readonly DeltaPreparation _deltaPreparation;

    public FileOverlayInstallStrategy(DeltaPreparation? deltaPreparation = null)
    {
        _deltaPreparation = deltaPreparation ?? new DeltaPreparation();
    }

    public InstallStrategyKind Kind => InstallStrategyKind.FileOverlay;

    /// <summary>
    /// The delta check repeats the one in InstallCoreAsync: without deltas the core runs on the
    /// caller's thread up to its first await, otherwise the whole core, including delta
    /// preparation, moves to a pool thread.
    /// </summary>
    public Task<InstallResult> InstallAsync(InstallContext context)
    {
        var hasDeltas = context.Manifest.Files.Any(f => f.Delta is not null);
        if (!hasDeltas)
            return InstallCoreAsync(context);
        // xdelta3 CPU işi olduğu için delta payload'ları UI thread üzerinde
        // upgrade etmiyoruz. InstallCoreAsync içinde CopyToAsync olduğundan
        // Task.Run içine sarılması akışı paralelleştirmez — yalnız ağır iş
        // arka thread'e alınır.
        return Task.Run(() => InstallCoreAsync(context));
    }

    private async Task<InstallResult> InstallCoreAsync(InstallContext context)
    {
        // relativePath, targetPath and operation live outside the try so the catch blocks can
        // report which entry and which step failed; preflight tells them whether writing had
        // started.
        var installedFiles = new List<string>();
        // Keys are forward-slash relative paths compared case-insensitively; values are upper-case
        // hex hashes, attached to the result only on success.
        var installedOutputHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var modifiedFiles = new List<string>();
        // Each tuple owns its open source stream and, when the target already existed, its open
        // target stream; both stay open from the checks to the copy, and the finally block
        // disposes them.
        var plan = new List<(string RelativePath, string TargetPath, string OutputSha256, FileStream Source, FileStream? Target)>();
        string? relativePath = null;
        string? targetPath = null;
        var operation = "ValidatePath";
        var preflight = true;
        // patchwork_text zip'i de aynı yüksek seviye akışı kullanıyor
        // Delta alanı null ise xdelta3/upgrade modülüne hiç uğranmıyor.
        var hasDeltas = context.Manifest.Files.Any(f => f.Delta is not null);

        try
        {
            if (hasDeltas)
                await _deltaPreparation.PrepareAsync(context);

            foreach (var entry in context.Manifest.Files)
            {
                context.CancellationToken.ThrowIfCancellationRequested();

                relativePath = entry.RelativePath;
                operation = "ValidatePath";
                // The manifest path is checked before it is combined with the extracted folder;
                // the rewritten path is checked again below because TargetRules may replace it.
                if (Security.ZipSecurity.IsUnsafePath(relativePath))
                    return Complete(BuildPathValidationFailure("Güvenli olmayan kaynak yolu.", relativePath, operation, context.Manifest.Files.Count, installedFiles));

                var sourcePath = Path.Combine(context.ExtractedPackagePath, relativePath);

                // Pure path rewrite (no patching, e.g. manifest files/ -> native game/ path).
                if (context.Manifest.TargetRules.TryGetValue(relativePath, out var rewrittenPath))
                    relativePath = rewrittenPath;

                if (Security.ZipSecurity.IsUnsafePath(relativePath))
                    return Complete(BuildPathValidationFailure("Güvenli olmayan hedef yolu.", relativePath, operation, context.Manifest.Files.Count, installedFiles));

                // normalizedRel comes from the rewritten path and entryNormalizedRel from the
                // manifest path, e.g. "Data\a.txt" becomes "Data/a.txt"; both forms are used for
                // lookups below.
                var normalizedRel = relativePath.Replace('\\', '/');
                var entryNormalizedRel = entry.RelativePath.Replace('\\', '/');
                targetPath = Path.Combine(context.GameFolderPath, relativePath);
                // Only in delta or approved-rules mode: the rewritten path must resolve under the
                // game folder and the manifest path under the extracted package, or the install
                // stops before anything is written.
                if ((hasDeltas || context.ApprovedFileRules is not null)
                    && (!ReadOnlyGamePathPolicy.TryResolve(context.GameFolderPath, relativePath, out _)
                        || !ReadOnlyGamePathPolicy.TryResolve(context.ExtractedPackagePath, entry.RelativePath, out _)))
                    return Complete(BuildPathValidationFailure("Uyumluluk politikası için güvenli olmayan dosya yolu.", relativePath, operation, context.Manifest.Files.Count, installedFiles));

                operation = "VerifySource";
                if (!File.Exists(sourcePath))
                    throw new FileNotFoundException("Doğrulanmış paket dosyası bulunamadı.");

                operation = "VerifyExistingTarget";
                // Length is compared first so the file is only hashed when sizes match; a matching
                // file counts as installed but not as modified.
                var alreadyInstalled = File.Exists(targetPath) && new FileInfo(targetPath).Length == entry.Size;
                if (alreadyInstalled)
                    alreadyInstalled = string.Equals(await ComputeFileSha256Async(targetPath, context.CancellationToken), entry.Sha256, StringComparison.OrdinalIgnoreCase);

                if (alreadyInstalled)
                {
                    installedFiles.Add(relativePath);
                    installedOutputHashes[normalizedRel] = entry.Sha256.ToUpperInvariant();
                    continue;
                }

                // True when the clean-backup map holds any of four keys: the rewritten or manifest
                // path, each with slashes normalized or as written.
                var usedCleanBackupSource =
                    context.VerifiedCleanBackupSourcePaths is not null
                    && (context.VerifiedCleanBackupSourcePaths.ContainsKey(normalizedRel)
                        || context.VerifiedCleanBackupSourcePaths.ContainsKey(entryNormalizedRel)
                        || context.VerifiedCleanBackupSourcePaths.ContainsKey(relativePath)
                        || context.VerifiedCleanBackupSourcePaths.ContainsKey(entry.RelativePath));

                operation = "OpenTarget";
                // A null target is handled below as a missing file: delta entries without a clean
                // backup fail, AddOnly rules pass, and the write loop creates the file with
                // CreateNew.
                var target = await TargetWritePreflight.OpenExistingAsync(targetPath, context.CancellationToken);
                // Until the plan takes ownership, this try disposes the target stream if any check
                // throws.
                try
                {
                    // Hard-linked targets are rejected only in delta mode.
                    if (hasDeltas && target is not null)
                        TargetWritePreflight.RejectHardLinkedTarget(target);
                    if (entry.Delta is { } delta)
                    {
                        // With a clean backup source, the existing target is compared only when an
                        // expected pre-install hash exists under the rewritten path (normalized or
                        // as written) and is not blank; otherwise no check is made.
                        if (usedCleanBackupSource)
                        {
                            if (target is not null && context.ExpectedPreInstallTargetHashes is not null
                                && (context.ExpectedPreInstallTargetHashes.TryGetValue(normalizedRel, out var expectedExistingHash)
                                    || context.ExpectedPreInstallTargetHashes.TryGetValue(relativePath, out expectedExistingHash))
                                && !string.IsNullOrWhiteSpace(expectedExistingHash))
                            {
                                // The stream is rewound before hashing and again afterwards, so
                                // later hashes and the copy start at offset zero.
                                target.Position = 0;
                                var preparedExistingHash = Convert.ToHexString(await SHA256.HashDataAsync(target, context.CancellationToken));
                                target.Position = 0;
                                if (!string.Equals(preparedExistingHash, expectedExistingHash, StringComparison.OrdinalIgnoreCase))
                                    throw new InvalidDataException("Hedef oyun dosyası hazırlıktan sonra değişti.");
                            }
                        }
                        else
                        {
                            // Without a clean backup, the existing target is the delta's source
                            // and must still hash to delta.SourceSha256.
                            if (target is null) throw new InvalidDataException("Delta kaynak dosyası bulunamadı.");
                            target.Position = 0;
                            var sourceHash = Convert.ToHexString(await SHA256.HashDataAsync(target, context.CancellationToken));
                            target.Position = 0;
                            if (!string.Equals(sourceHash, delta.SourceSha256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("Delta kaynak dosyası hazırlıktan sonra değişti.");
                        }
                    }

                    // Entries served from a clean backup skip the approved-rule check.
                    if (context.ApprovedFileRules is { } approvedFileRules && !usedCleanBackupSource)
                    {
                        // The rule is looked up only by the normalized rewritten path, and only
                        // ReplaceExisting or AddOnly rules can approve.
                        var approvedForFile = approvedFileRules.TryGetValue(normalizedRel, out var rule)
                            && rule.Operation is PatchFileOperationKind.ReplaceExisting or PatchFileOperationKind.AddOnly;
                        // AddOnly approves only when no target exists; ReplaceExisting needs an
                        // existing target whose hash is in ApprovedSourceSha256; every other case
                        // is rejected.
                        if (approvedForFile && rule!.Operation == PatchFileOperationKind.AddOnly)
                        {
                            approvedForFile = target is null;
                        }
                        else if (approvedForFile && target is not null)
                        {
                            target.Position = 0;
                            var existingHash = Convert.ToHexString(await SHA256.HashDataAsync(target, context.CancellationToken));
                            target.Position = 0;
                            approvedForFile = rule!.ApprovedSourceSha256.Contains(existingHash, StringComparer.OrdinalIgnoreCase);
                        }
                        else
                        {
                            approvedForFile = false;
                        }
                        if (!approvedForFile)
                        {
                            // Disposed here because this stream never reached the plan.
                            target?.Dispose();
                            var compatibilityFailure = InstallResult.Fail("Hedef dosya onaylı uyumluluk politikasıyla eşleşmiyor.", "COMPATIBILITY_SOURCE_UNVERIFIED", "FilePreflight");
                            compatibilityFailure.FailedRelativePath = relativePath;
                            return Complete(compatibilityFailure);
                        }
                    }

                    operation = "OpenSource";
                    // Opened for asynchronous reads with an 81920-byte buffer and other readers
                    // allowed; the stream stays open until the finally block.
                    var source = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
                    if (hasDeltas || context.ApprovedFileRules is not null)
                    {
                        try
                        {
                            // On a length mismatch sourceHash stays null, so the comparison fails
                            // for any non-null manifest hash. Outside delta and approved-rules
                            // mode the source is not hashed here.
                            var sourceLengthMatches = source.Length == entry.Size;
                            var sourceHash = sourceLengthMatches ? Convert.ToHexString(await SHA256.HashDataAsync(source, context.CancellationToken)) : null;
                            // Rewound so the copy in the write loop reads from the start.
                            source.Position = 0;
                            if (!string.Equals(sourceHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                            {
                                source.Dispose();
                                target?.Dispose();
                                return Complete(InstallResult.Fail("Paket dosyası doğrulama sonrasında değişti.", "PAYLOAD_FILE_HASH_MISMATCH", "FilePreflight"));
                            }
                        }
                        catch
                        {
                            // The source is disposed here and the outer catch disposes the target,
                            // since neither is in the plan yet.
                            source.Dispose();
                            throw;
                        }
                    }
                    // From here the finally block owns both streams.
                    plan.Add((relativePath, targetPath, entry.Sha256.ToUpperInvariant(), source, target));
                }
                catch
                {
                    target?.Dispose();
                    throw;
                }
            }

            // Failures from here on are reported as InstallOrVerify instead of FilePreflight.
            preflight = false;
            foreach (var item in plan)
            {
                context.CancellationToken.ThrowIfCancellationRequested();
                relativePath = item.RelativePath;
                targetPath = item.TargetPath;
                operation = "CreateDirectory";
                // The path is resolved again to catch a change between preflight and writing.
                if ((hasDeltas || context.ApprovedFileRules is not null)
                    && !ReadOnlyGamePathPolicy.TryResolve(context.GameFolderPath, relativePath!, out _))
                    throw new IOException("Hedef dosya yolu kurulum hazırlığından sonra değişti.");
                Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);

                operation = "OpenTarget";
                // Only missing targets are created here, with CreateNew and no sharing, retried
                // through TransientFileIoRetry; CreateNew throws if a file appeared at the path
                // after preflight. The using disposes it at the end of the iteration, while
                // targets that already existed stay open until finally.
                using var target = item.Target is null
                    ? await TransientFileIoRetry.ExecuteAsync(
                        _ => Task.FromResult(new FileStream(targetPath!, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true)),
                        context.CancellationToken)
                    : null;
                var destination = item.Target ?? target;
                // Added before the copy, so a failure mid-copy still counts this file as modified.
                modifiedFiles.Add(relativePath!);
                operation = "Copy";
                // Truncates an existing target so a shorter payload leaves no old trailing bytes.
                destination!.SetLength(0);
                await item.Source.CopyToAsync(destination, 81920, context.CancellationToken);
                await destination.FlushAsync(context.CancellationToken);
                installedFiles.Add(relativePath!);
                installedOutputHashes[relativePath!.Replace('\\', '/')] = item.OutputSha256;
                context.Log.Report("  ✓ " + relativePath);
            }

            return Complete(InstallResult.Ok(installedFiles));
        }
        catch (CleanBackupSourceMissingException ex)
        {
            var failure = InstallResult.Fail(
                "Orijinal oyun dosyası yedeği bulunamadı veya Steam güncellemesiyle değişti. " +
                "Lütfen önce Steam üzerinden oyun dosyalarının bütünlüğünü doğrulayıp tekrar deneyin.",
                "CLEAN_BACKUP_SOURCE_MISSING",
                "FilePreflight");
            // The path carried by the exception wins; otherwise the entry being processed is
            // reported.
            failure.FailedRelativePath = ex.RelativePath ?? relativePath;
            failure.TargetRelativePath = failure.FailedRelativePath;
            return Complete(failure);
        }
        catch (OperationCanceledException)
        {
            return Complete(InstallResult.Fail("Kurulum iptal edildi.", "INSTALL_CANCELLED", preflight ? "FilePreflight" : "InstallOrVerify"));
        }
        catch (Exception ex)
        {
            // The target directory is only probed when a target path was reached.
            var failure = BuildFileFailure(ex, relativePath, targetPath, targetPath is null ? null : Path.GetDirectoryName(targetPath), operation, context.Manifest.Files.Count, installedFiles);
            failure.FailureStage = preflight ? "FilePreflight" : "InstallOrVerify";
            // Win32 code 5 (access denied) is split by the read-only attribute; 32 and 33 (sharing
            // and lock violations) mean the file is in use.
            failure.FailureReasonCode = failure.Win32ErrorCode switch
            {
                5 => failure.TargetReadOnly == true ? "TARGET_READ_ONLY" : "TARGET_ACCESS_DENIED",
                32 or 33 => "TARGET_IN_USE",
                _ => "TARGET_FILE_OPERATION_FAILED"
            };
            return Complete(failure);
        }
        finally
        {
            // Runs on every exit, including early returns, and disposes streams of targets that
            // already existed; newly created targets were disposed by their using.
            foreach (var planned in plan)
            {
                planned.Target?.Dispose();
                planned.Source.Dispose();
            }
        }

        // Each retry attempt opens a fresh read stream; Convert.ToHexString yields upper-case hex.
        Task<string> ComputeFileSha256Async(string path, CancellationToken ct)
            => TransientFileIoRetry.ExecuteAsync(async token =>
            {
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
                var hash = await SHA256.HashDataAsync(stream, token);
                return Convert.ToHexString(hash);
            }, ct);
        // FilesAppliedBeforeFailure counts modified files, overwriting the installed-file count
        // set by ApplyDiagnostics; hashes are attached only to a successful result with at least
        // one entry.
        InstallResult Complete(InstallResult r)
        {
            r.ModifiedFiles = modifiedFiles.ToList();
            r.FilesPlanned = context.Manifest.Files.Count;
            r.FilesAppliedBeforeFailure = modifiedFiles.Count;
            if (r.Success && installedOutputHashes.Count > 0) r.InstalledOutputHashes = installedOutputHashes;
            return r;
        }
    }

    /// <summary>
    /// Only the redacted message is kept; no exception details are filled in.
    /// </summary>
    private static InstallResult BuildPathValidationFailure(string message, string? failedRelativePath, string operation, int filesPlanned, List<string> installedFiles)
    {
        var result = InstallResult.Fail(LauncherDiagnostics.RedactText(message));
        ApplyDiagnostics(result, failedRelativePath, operation, filesPlanned, installedFiles);
        return result;
    }

    /// <summary>
    /// The exception message is redacted and replaced by a fixed text when blank; the target probes
    /// use helpers that return null instead of throwing.
    /// </summary>
    private static InstallResult BuildFileFailure(
        Exception exception,
        string? failedRelativePath,
        string? targetPath,
        string? targetDirectory,
        string operation,
        int filesPlanned,
        List<string> installedFiles)
    {
        var safeMessage = LauncherDiagnostics.RedactText(exception.Message);
        if (string.IsNullOrWhiteSpace(safeMessage))
            safeMessage = "Dosya işlemi tamamlanamadı.";
        var result = InstallResult.Fail($"Kurulum hatası: {safeMessage}");
        ApplyDiagnostics(
            result,
            failedRelativePath,
            operation,
            filesPlanned,
            installedFiles,
            exception.GetType().FullName,
            safeMessage,
            exception.HResult,
            GetWin32ErrorCode(exception),
            SafeFileExists(targetPath),
            SafeDirectoryExists(targetDirectory),
            SafeTargetReadOnly(targetPath));
        return result;
    }

    private static void ApplyDiagnostics(
        InstallResult result,
        string? failedRelativePath,
        string operation,
        int filesPlanned,
        List<string> installedFiles,
        string? safeExceptionType = null,
        string? safeExceptionMessage = null,
        int? hresult = null,
        int? win32ErrorCode = null,
        bool? targetExists = null,
        bool? directoryExists = null,
        bool? targetReadOnly = null)
    {
        result.InstalledFiles = installedFiles.ToList();
        result.FailedRelativePath = SafeDiagnosticPath(failedRelativePath);
        result.FileOperation = operation;
        result.SafeExceptionType = safeExceptionType;
        result.SafeExceptionMessage = safeExceptionMessage;
        result.HResult = hresult;
        result.Win32ErrorCode = win32ErrorCode;
        result.FilesPlanned = filesPlanned;
        result.FilesAppliedBeforeFailure = installedFiles.Count;
        result.TargetExists = targetExists;
        result.DirectoryExists = directoryExists;
        result.TargetReadOnly = targetReadOnly;
    }

    /// <summary>
    /// An HRESULT with the Win32 facility (0x8007xxxx) carries the Win32 code in its low 16 bits,
    /// e.g. 0x80070020 gives 32; any other HRESULT gives null.
    /// </summary>
    private static int? GetWin32ErrorCode(Exception exception)
    {
        if (exception is System.ComponentModel.Win32Exception win32)
            return win32.NativeErrorCode;
        var code = exception.HResult;
        return (code & unchecked((int)0xFFFF0000)) == unchecked((int)0x80070000)
            ? code & 0xFFFF
            : null;
    }

    private static bool? SafeFileExists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return File.Exists(path); }
        catch { return null; }
    }

    private static bool? SafeDirectoryExists(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try { return Directory.Exists(path); }
        catch { return null; }
    }

    private static bool? SafeTargetReadOnly(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        try
        {
            var attributes = File.GetAttributes(path);
            // (FileAttributes)(-1) is the invalid-attributes value; it and directories give null,
            // so read-only is only reported for files.
            return attributes == (FileAttributes)(-1) || attributes.HasFlag(FileAttributes.Directory)
                ? null
                : attributes.HasFlag(FileAttributes.ReadOnly);
        }
        catch { return null; }
    }

    /// <summary>
    /// Separators are normalized to '/' before redaction; a path that is blank after redaction
    /// becomes null.
    /// </summary>
    private static string? SafeDiagnosticPath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var normalized = path.Replace(Path.DirectorySeparatorChar, '/').Replace(Path.AltDirectorySeparatorChar, '/');
        var sanitized = LauncherDiagnostics.RedactText(normalized).Trim();
        return string.IsNullOrWhiteSpace(sanitized) ? null : sanitized;
    }
}
