/*
 * Turns a source folder into a zip package plus a JSON manifest, and checks a package against its
 * manifest on extraction. BuildPackageAsync uses AnalyzeSourceFolderAsync's per-file hashes,
 * writes the zip in sorted order, hashes the zip and records both kinds of hash in the manifest.
 * ExtractAndVerifyAsync checks the whole-zip hash, then clears and refills the target through
 * InstallationTempCleaner and ZipSecurity. It then checks each payload file's size and hash. A
 * failed build comes back as a result object, while a failed extraction comes back as null with
 * the reason only in the log.
 */
using System.IO.Compression;
using EVVETEC.Infrastructure.Crypto;
using EVVETEC.Installation.Security;
using EVVETEC.Shared;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;
using EVVETEC.Shared.Validation;

namespace EVVETEC.Installation.Engine;

/// <summary>
/// Paket oluşturma ve doğrulama motoru.
/// </summary>
public sealed class PackageBuilder : IPackageService
{
    private readonly Sha256Service _sha256 = new();

    public async Task<PackageAnalysisResult> AnalyzeSourceFolderAsync(
        string sourceFolder,
        CancellationToken ct = default)
    {
        var result = new PackageAnalysisResult();

        if (!Directory.Exists(sourceFolder))
        {
            result.Errors.Add("Kaynak klasör bulunamadı: " + sourceFolder);
            return result;
        }

        var allFiles = Directory.GetFiles(sourceFolder, "*", SearchOption.AllDirectories);
        var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var packageFiles = new List<PackageFileDefinition>();
        long totalSize = 0;
        int unsafeCount = 0;

        foreach (var file in allFiles)
        {
            ct.ThrowIfCancellationRequested();

            // Paths become relative with forward slashes, so "sub\a.dat" becomes "sub/a.dat". This
            // is the form stored in the manifest and used as the zip entry name.
            var relativePath = Path.GetRelativePath(sourceFolder, file).Replace('\\', '/');

            // Unsafe paths are counted and left out of the file list. Only BuildPackageAsync turns
            // a nonzero count into a failure.
            if (ZipSecurity.IsUnsafePath(relativePath))
            {
                result.Warnings.Add("Güvenli olmayan yol: " + relativePath);
                unsafeCount++;
                continue;
            }

            var fi = new FileInfo(file);
            var sha = await _sha256.ComputeSha256Async(file, ct);

            // A case-insensitive duplicate is only warned about and is still added to the list.
            // The gap between list size and distinct paths becomes DuplicateEntryCount: 5 entries
            // with 4 distinct paths gives 1.
            if (!seenPaths.Add(relativePath))
                result.Warnings.Add("Yinelenen giriş: " + relativePath);

            packageFiles.Add(new PackageFileDefinition
            {
                RelativePath = relativePath,
                Size = fi.Length,
                Sha256 = sha
            });

            totalSize += fi.Length;
        }

        var treeHash = await Sha256Service.ComputeTreeSha256Async(
            packageFiles.Select(f => (f.RelativePath, f.Sha256)));

        result.Package = new PackageDefinition
        {
            SourceFolder = sourceFolder,
            FileCount = packageFiles.Count,
            TotalSize = totalSize,
            TreeSha256 = treeHash,
            UnsafePathCount = unsafeCount,
            DuplicateEntryCount = seenPaths.Count < packageFiles.Count ? packageFiles.Count - seenPaths.Count : 0,
            Files = packageFiles
        };

        // Warnings about unsafe or duplicate paths do not affect Success; only Errors does.
        result.Success = result.Errors.Count == 0;
        return result;
    }

    public async Task<PackageBuildResult> BuildPackageAsync(
        string sourceFolder,
        string outputFolder,
        string gameId,
        string patchVersion,
        InstallStrategyKind strategy,
        Dictionary<string, string>? targetRules = null,
        IReadOnlyList<string>? supportedGameVersions = null,
        IProgress<string>? log = null,
        CancellationToken ct = default,
        IReadOnlyList<LanguageFileSourceDefinition>? languageFiles = null)
    {
        try
        {
            log?.Report("Paket analizi başlıyor: " + sourceFolder);
            var analysis = await AnalyzeSourceFolderAsync(sourceFolder, ct);

            if (!analysis.Success || analysis.Package is null)
            {
                return new PackageBuildResult
                {
                    Success = false,
                    ErrorMessage = string.Join("; ", analysis.Errors)
                };
            }

            // Analysis succeeds even with unsafe entries, so the build rejects them here, before
            // any output is written.
            if (analysis.Package.UnsafePathCount > 0)
            {
                return new PackageBuildResult
                {
                    Success = false,
                    ErrorMessage = $"Güvenli olmayan yol bulunamaz: {analysis.Package.UnsafePathCount} sorunlu giriş."
                };
            }

            Directory.CreateDirectory(outputFolder);

            // For example, gameId "g1" with version "1.2 beta" gives the id "g1-1_2_beta". That id
            // is written as g1-1_2_beta.zip and g1-1_2_beta.json, replacing earlier files of those
            // names.
            var safeVersion = patchVersion.Replace('.', '_').Replace(' ', '_');
            var packageId = gameId + "-" + safeVersion;
            var zipPath = Path.Combine(outputFolder, packageId + ".zip");
            var manifestPath = Path.Combine(outputFolder, packageId + ".json");

            log?.Report("ZIP oluşturuluyor: " + zipPath);
            await BuildDeterministicZipAsync(sourceFolder, zipPath, analysis.Package.Files, log, ct);

            // The hash is taken from the finished zip on disk, and ExtractAndVerifyAsync compares
            // against it before extracting anything.
            var packageSha256 = await _sha256.ComputeSha256Async(zipPath, ct);
            var packageInfo = new FileInfo(zipPath);

            // Optional arguments left null become empty collections, so the manifest never holds
            // null for them.
            var manifest = new PatchManifest
            {
                GameId = gameId,
                PatchVersion = patchVersion,
                SupportedGameVersions = supportedGameVersions?.ToList() ?? [],
                PackageSize = packageInfo.Length,
                PackageSha256 = packageSha256,
                CreatedAt = DateTimeOffset.UtcNow,
                InstallStrategy = strategy,
                TargetRules = targetRules ?? [],
                Files = analysis.Package.Files,
                LanguageFiles = languageFiles?.Select(LanguageFileSourceRules.ToManifestEntry).ToList() ?? [],
            };

            var manifestJson = System.Text.Json.JsonSerializer.Serialize(
                manifest, AppJsonContext.Default.PatchManifest);
            await File.WriteAllTextAsync(manifestPath, manifestJson, ct);

            log?.Report($"✓ Paket hazır: {packageInfo.Length:N0} bytes, SHA256: {HashPreview(packageSha256)}...");
            log?.Report("✓ Manifest: " + manifestPath);

            return new PackageBuildResult
            {
                Success = true,
                PackageZipPath = zipPath,
                ManifestJsonPath = manifestPath,
                Manifest = manifest
            };
        }
        catch (Exception ex)
        {
            // Every exception, cancellation included, is reported and turned into a failed result
            // rather than propagating.
            log?.Report("HATA: " + ex.Message);
            return new PackageBuildResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    public async Task<PackageDefinition?> ExtractAndVerifyAsync(
        string packageZipPath,
        string extractTo,
        PatchManifest manifest,
        IProgress<string>? log = null,
        CancellationToken ct = default)
    {
        try
        {
            // Only these entries are checked below, yet the returned definition lists all of
            // manifest.Files.
            var payloadFiles = DeltaPackagePlan.PayloadFiles(manifest);
            // Önce ZIP hash doğrulama
            log?.Report("Paket bütünlüğü doğrulanıyor...");
            var actual = await _sha256.ComputeSha256Async(packageZipPath, ct);

            // The comparison is case-insensitive so upper- and lower-case hex digests match. A
            // mismatch stops before the extract folder is touched.
            if (!string.Equals(actual, manifest.PackageSha256, StringComparison.OrdinalIgnoreCase))
            {
                log?.Report($"HATA: SHA256 eşleşmedi! Beklenen: {HashPreview(manifest.PackageSha256)}... Gerçek: {HashPreview(actual)}...");
                return null;
            }

            log?.Report("✓ Paket SHA256 doğrulandı.");
            // Clears files left by an earlier attempt so they cannot sit beside the new ones,
            // while any marker in the folder is kept.
            InstallationTempCleaner.PrepareExtractDirectory(extractTo);

            // Güvenli çıkarma
            await ZipSecurity.SafeExtractAsync(packageZipPath, extractTo, log, ct);

            log?.Report("Dosya hash'leri doğrulanıyor...");
            int verified = 0;

            foreach (var fileEntry in payloadFiles)
            {
                ct.ThrowIfCancellationRequested();

                // A path that ReadOnlyGamePathPolicy rejects fails the whole verification, with no
                // log line.
                if (!ReadOnlyGamePathPolicy.TryResolve(extractTo, fileEntry.RelativePath, out var extractedPath))
                {
                    return null;
                }

                if (!File.Exists(extractedPath))
                {
                    log?.Report("HATA: Çıkarılan dosya bulunamadı: " + fileEntry.RelativePath);
                    return null;
                }

                var actualHash = await _sha256.ComputeSha256Async(extractedPath, ct);
                var info = new FileInfo(extractedPath);
                // The first file with a wrong size or hash returns null, and files already
                // extracted are left in place.
                if (info.Length != fileEntry.Size ||
                    !string.Equals(actualHash, fileEntry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    log?.Report("HATA: Dosya SHA256 eşleşmedi: " + fileEntry.RelativePath);
                    return null;
                }

                verified++;
            }

            log?.Report($"✓ Tüm dosyalar doğrulandı: {verified}/{manifest.Files.Count}");
            return new PackageDefinition
            {
                SourceFolder = extractTo,
                FileCount = manifest.Files.Count,
                Files = manifest.Files
            };
        }
        catch (Exception ex)
        {
            // Here too, any exception, cancellation included, ends in null.
            log?.Report("Doğrulama hatası: " + ex.Message);
            return null;
        }
    }

    // ─── Yardımcı ────────────────────────────────────────────────
    private static async Task BuildDeterministicZipAsync(
        string sourceFolder,
        string zipPath,
        List<PackageFileDefinition> files,
        IProgress<string>? log,
        CancellationToken ct)
    {
        if (File.Exists(zipPath))
            File.Delete(zipPath);

        using var zipStream = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
        using var archive = new ZipArchive(zipStream, ZipArchiveMode.Create, leaveOpen: false);

        // Sorting ordinally and case-insensitively fixes entry order regardless of how the file
        // system listed the files. Together with the fixed timestamp below, rebuilding the same
        // content yields the same order and stored times. 1980-01-01 is the earliest date a zip
        // entry's DOS timestamp can hold.
        var ordered = files.OrderBy(f => f.RelativePath, StringComparer.OrdinalIgnoreCase).ToList();
        int total = ordered.Count;
        int current = 0;

        foreach (var fileEntry in ordered)
        {
            ct.ThrowIfCancellationRequested();
            current++;

            var localPath = Path.Combine(sourceFolder, fileEntry.RelativePath.Replace('/', Path.DirectorySeparatorChar));
            // A file that vanished since analysis is skipped without a warning, yet still advances
            // the progress count.
            if (!File.Exists(localPath)) continue;

            var entry = archive.CreateEntry(fileEntry.RelativePath, CompressionLevel.Optimal);
            entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

            // Each using var ends with the loop pass, so both streams close before the next
            // CreateEntry. A ZipArchive in Create mode allows only one open entry at a time.
            using var entryStream = entry.Open();
            using var fileStream = new FileStream(
                localPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);

            await fileStream.CopyToAsync(entryStream, 81920, ct);

            // With 120 files, progress lines appear at 50, 100 and 120.
            if (current % 50 == 0 || current == total)
                log?.Report($"  Eklendi: {current}/{total}");
        }
    }

    /// <summary>
    /// Keeps at most the first 16 characters, so a 64-character hex digest is shortened and a
    /// shorter string is returned whole.
    /// </summary>
    private static string HashPreview(string value) =>
        value[..Math.Min(16, value.Length)];
}
