/*
 * Checks a remote release manifest, downloads and verifies a newer launcher release into a staging
 * folder under Root, and later re-verifies that folder before it is used. CheckAsync reads the
 * manifest under a size cap. On the native channel it passes the bytes to
 * NativeUpdateChannel.Verify, and it turns a single-file manifest into the schema-2 distribution
 * shape before Verifier checks it. PrepareAsync downloads either one executable or a ZIP and
 * checks the signed size and SHA-256. It extracts a ZIP only when its entries match the signed
 * file list, then writes manifest.json and prepared.json. RestorePreparedAsync reads prepared.json
 * back and hands the folder to VerifyPreparedAsync, which hashes every file again. On the native
 * channel, RecheckChannelAsync queries the live manifest between steps, so a changed manifest
 * stops preparation.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Updates;
using EVVETEC.Installation.Security;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application.Updates;

public sealed class DistributionUpdateService
{
    /// <summary>
    /// Shape of prepared.json: a Root-relative folder path with forward slashes, which
    /// ValidPreparedPath checks on both write and read.
    /// </summary>
    private sealed record PreparedRecord(string Path);
    /// <summary>
    /// Shape of distribution-outcome.json as read by ReadOutcomeAsync.
    /// </summary>
    private sealed record OutcomeRecord(string Outcome);
    /// <summary>
    /// Sent as the Accept header of the manifest request in CheckAsync.
    /// </summary>
    public const string ManifestMediaType = "application/vnd.evvetec.launcher-new.distribution.v2+json";
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. These options are shared by
    /// manifest copies, manifest.json, prepared.json and the outcome record, so writers and readers
    /// agree.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Report calls the lambda directly on the thread that reports. This lets the download
    /// callbacks below set flags and cancel the transfer at once, with no posting to a
    /// synchronization context.
    /// </summary>
    private sealed class ForwardProgress<T>(Action<T> report) : IProgress<T> { public void Report(T value) => report(value); }
    private readonly EvvetecHttpClientFactory _http;
    private readonly EVVETEC.Infrastructure.Http.DownloadService _download;
    internal DistributionManifestVerifier Verifier { get; }
    private readonly string _manifestPath;
    private readonly bool _nativeChannel;
    private readonly EVVETEC.Infrastructure.Config.NativeClientOptions _nativeOptions;
    /// <summary>
    /// Full path with no trailing separator, so Owned can append exactly one separator in its
    /// prefix test.
    /// </summary>
    public string Root { get; }

    private void ProtectNative(LauncherDistributionManifest manifest, string current)
    {
        if (_nativeChannel && (Version.Parse(current) < new Version(1, 0, 0, 45) || Version.Parse(manifest.LauncherVersion) < new Version(1, 0, 0, 45) || manifest.Mandatory))
            throw new InvalidDataException("Normal45 kanalı legacy sürüme veya zorunlu güncellemeye yönlenemez.");
    }
    public DistributionUpdateService(EvvetecHttpClientFactory http, EVVETEC.Infrastructure.Http.DownloadService download, string root,
        DistributionManifestVerifier verifier, string manifestPath = "launcher/version", bool nativeChannel = false,
        EVVETEC.Infrastructure.Config.NativeClientOptions nativeOptions = null)
    {
        _http = http;
        _download = download;
        // For example, "C:\U\" becomes "C:\U", so Owned builds "C:\U\" as its prefix and not
        // "C:\U\\".
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        ProtectedPaths.Reject(Root);
        Verifier = verifier;
        _manifestPath = manifestPath;
        _nativeChannel = nativeChannel;
        // A null argument falls back to the production options.
        _nativeOptions = nativeOptions ?? EVVETEC.Infrastructure.Config.NativeClientOptions.Production();
    }

    public async Task<DistributionCheck> CheckAsync(string currentVersion, CancellationToken ct = default)
    {
        // A native channel with no update pins returns Manifest null, Available false, Configured
        // false, and sends no request.
        if (_nativeChannel && _nativeOptions.UpdatePins.Count == 0)
            return new DistributionCheck(null, false, false);
        if (_nativeChannel)
            _nativeOptions.RequireUpdateConfiguration();
        using var request = new HttpRequestMessage(HttpMethod.Get, _manifestPath);
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(ManifestMediaType));
        // ResponseHeadersRead leaves the body unread, so the Content-Length test and the chunked
        // loop below can stop before a large body is buffered.
        using var response = await _http.Client.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
        // A 404 yields the same empty result as an unconfigured channel rather than an error.
        if (response.StatusCode == HttpStatusCode.NotFound)
            return new DistributionCheck(null, false, false);
        response.EnsureSuccessStatusCode();
        // The cap is 2 MiB on the native channel and 1 MiB otherwise.
        int maximum = _nativeChannel ? 2_097_152 : 1_048_576;
        // When the header is absent, the nullable comparison is false, and only the streaming
        // check below applies.
        if (response.Content.Headers.ContentLength > maximum)
            throw new InvalidDataException("Güncelleme manifesti çok büyük.");

        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[16 * 1024];
        int read;
        while ((read = await source.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
        {
            // The test runs before each write, so the buffer never grows past the cap. On the 1
            // MiB cap, 1,040,000 buffered bytes plus a 16,384-byte chunk (1,056,384) throws.
            if (buffer.Length + read > maximum)
                throw new InvalidDataException("Güncelleme manifesti çok büyük.");
            buffer.Write(chunk, 0, read);
        }
        // Parsing here rejects malformed JSON on both channels. The RootElement used off the
        // native channel stays valid only while parsed is undisposed, which lasts to the end of
        // the method.
        using var parsed = JsonDocument.Parse(buffer.ToArray());
        // The single-file form is only chosen on the native channel when the manifest path
        // contains "updates/executable".
        bool singleFile = _nativeChannel && _manifestPath.Contains("updates/executable", StringComparison.Ordinal);
        // The native channel takes the element to read from NativeUpdateChannel.Verify, given the
        // raw bytes, the expected kind and the current UTC time. Otherwise the parsed root is used
        // as is.
        var root = _nativeChannel ? EVVETEC.Infrastructure.Updates.NativeUpdateChannel.Verify(buffer.ToArray(),
            singleFile ? "executable" : "distribution", _nativeOptions, DateTimeOffset.UtcNow) : parsed.RootElement;
        if (singleFile)
        {
            var legacy = JsonSerializer.Deserialize<LauncherUpdateManifest>(root, Json)
                ?? throw new InvalidDataException("Tek dosya güncelleme manifesti okunamadı.");
            // Takes the last URL segment, unescaped. For example, ".../OF%20Launcher.exe" gives
            // "OF Launcher.exe". A name outside the three accepted ones, or a URL that is not
            // absolute, falls back to "OFLauncher.exe".
            string fileName = Uri.TryCreate(legacy.DownloadUrl, UriKind.Absolute, out var uri)
                ? Uri.UnescapeDataString(Path.GetFileName(uri.LocalPath)) : null;
            string entry = fileName is "OFLauncher.exe" or "OF Launcher.exe" or "EVVETEC.Launcher.exe"
                ? fileName : "OFLauncher.exe";
            // Builds a schema-2 manifest, so Verifier and PrepareAsync treat both forms alike.
            // FileSize serves as the unpacked size and as the size of the one file entry. Format
            // "exe-singlefile" sends PrepareAsync down its non-ZIP branch.
            var converted = new LauncherDistributionManifest
            {
                SchemaVersion = 2, ProductId = "evvetec.launcher.new", Platform = "win-x64",
                Format = "exe-singlefile", LauncherVersion = legacy.LauncherVersion,
                MinimumSupportedVersion = legacy.MinimumSupportedVersion, DownloadUrl = legacy.DownloadUrl,
                FileSize = legacy.FileSize, UnpackedSize = legacy.FileSize, Sha256 = legacy.Sha256,
                EntryPoint = entry, ReleaseNotesUrl = legacy.ReleaseNotesUrl, Mandatory = legacy.Mandatory,
                PublishedAt = legacy.PublishedAt, SignatureAlgorithm = legacy.SignatureAlgorithm ?? "",
                SigningKeyId = legacy.SigningKeyId, Signature = legacy.Signature,
                Files = [new LauncherDistributionFile { Path = entry, Size = legacy.FileSize, Sha256 = legacy.Sha256 }]
            };
            Verifier.Verify(converted);
            ProtectNative(converted, currentVersion);
            // Available is true only for a strictly newer version. For example, 1.2.0 against
            // 1.1.9 is true, and 1.2.0 against 1.2.0 is false.
            return new DistributionCheck(converted, Version.Parse(converted.LauncherVersion) >
                Version.Parse(currentVersion), true);
        }
        // A missing or different productId returns an empty, unconfigured result instead of
        // throwing.
        if (!root.TryGetProperty("productId", out var product) ||
            product.GetString() != "evvetec.launcher.new")
            return new DistributionCheck(null, false, false);
        var manifest = JsonSerializer.Deserialize<LauncherDistributionManifest>(root, Json)
            ?? throw new InvalidDataException("Dağıtım manifesti okunamadı.");
        Verifier.Verify(manifest);
        ProtectNative(manifest, currentVersion);
        return new DistributionCheck(manifest, Version.Parse(manifest.LauncherVersion) >
            Version.Parse(currentVersion), true);
    }

    public async Task<PreparedDistribution> PrepareAsync(
        LauncherDistributionManifest incoming,
        string currentVersion,
        IProgress<DistributionProgress>? progress = null,
        CancellationToken ct = default)
    {
        // The serialize-then-deserialize round trip makes a separate copy. Later changes to the
        // caller's object cannot alter what is verified, downloaded and written to manifest.json.
        var manifest = JsonSerializer.Deserialize<LauncherDistributionManifest>(JsonSerializer.Serialize(incoming, Json), Json)!;
        Verifier.Verify(manifest);
        // Preparation refuses a version that is equal to or older than the running one, even
        // though CheckAsync would also report it as unavailable.
        if (Version.Parse(manifest.LauncherVersion) <= Version.Parse(currentVersion))
            throw new InvalidDataException("Eski veya aynı sürüm güncelleme olarak kurulamaz.");
        ProtectNative(manifest, currentVersion);
        // On the native channel, the live manifest must still match before any download starts.
        await RecheckChannelAsync(manifest, currentVersion, ct).ConfigureAwait(false);
        ProtectedPaths.Reject(Root);
        // The folder name is 32 hex digits. The catch block and ValidPreparedPath both require
        // exactly this form.
        string work = Path.Combine(Root, "staging", Guid.NewGuid().ToString("N"));
        Owned(work);
        if (Directory.Exists(work))
            throw new IOException("Hazırlama alanı zaten var.");
        Directory.CreateDirectory(work);
        try
        {
            string payload = Path.Combine(work, "payload");
            if (manifest.Format == "exe-singlefile")
            {
                Directory.CreateDirectory(payload);
                // An entry point such as "..\x.exe" or a rooted path resolves outside payload. The
                // prefix test below rejects it.
                string destination = Path.GetFullPath(Path.Combine(payload, manifest.EntryPoint));
                Owned(destination);
                if (!destination.StartsWith(Path.GetFullPath(payload) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Güncelleme dosyası hedef klasör dışına çıkıyor.");
                progress?.Report(new DistributionProgress(DistributionStage.Downloading, "Yeni sürüm indiriliyor.", 0, 0));
                // A linked source lets the progress callback cancel only this download, while
                // cancellation by the caller still flows through.
                using var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct);
                bool oversized = false;
                long lastProgress = 0;
                DownloadResult result = await _download.DownloadAsync(manifest.DownloadUrl,
                    destination,
                    new ForwardProgress<DownloadProgress>(p =>
                    {
                        // As soon as more bytes than the signed FileSize arrive, the flag is set
                        // and the transfer cancelled. After the await, the flag turns that
                        // cancellation into InvalidDataException.
                        if (p.DownloadedBytes > manifest.FileSize) { oversized = true; transfer.Cancel(); return; }
                        // Reports are throttled to about one every 100 ms, plus the first report
                        // and the one that reaches the full size.
                        if (lastProgress == 0 || Environment.TickCount64 - lastProgress >= 100 || p.DownloadedBytes == manifest.FileSize)
                        {
                            lastProgress = Environment.TickCount64;
                            progress?.Report(new DistributionProgress(DistributionStage.Downloading,
                                "Yeni sürüm indiriliyor.", p.DownloadedBytes, manifest.FileSize));
                        }
                    }),
                    manifest.FileSize,
                    true,
                    transfer.Token).ConfigureAwait(false);
                // The oversize flag is tested first, then cancellation by the caller, then the
                // download result, so each cause raises its own exception.
                if (oversized) throw new InvalidDataException("İndirilen veri beklenen paket boyutunu aştı.");
                ct.ThrowIfCancellationRequested();
                if (!result.Success) throw new IOException(result.ErrorMessage ?? "Yeni sürüm indirilemedi.");
                ZoneIdentifierCleaner.Strip(destination);
                progress?.Report(new DistributionProgress(DistributionStage.Verifying, "Paket bütünlüğü ve dosyalar doğrulanıyor.", 0, 0));
                // Both the byte length and the SHA-256 must equal the signed values. The hex
                // comparison ignores case.
                if (new FileInfo(destination).Length != manifest.FileSize || await HashMatchesAsync(destination, manifest.Sha256, ct).ConfigureAwait(false) is false)
                    throw new CryptographicException("İndirilen OFLauncher.exe özeti veya boyutu eşleşmedi.");
                VerifyX64Executable(destination);
                // The manifest is verified and the channel rechecked again after the download,
                // which may have taken a long time.
                Verifier.Verify(manifest);
                await RecheckChannelAsync(manifest, currentVersion, ct).ConfigureAwait(false);
                progress?.Report(new DistributionProgress(DistributionStage.Verifying, "Doğrulanan dosya: 1/1", 0, 0));
            }
            else
            {
                string archive = Path.Combine(work, "distribution.zip");
                progress?.Report(new DistributionProgress(DistributionStage.Downloading, "Yeni sürüm indiriliyor.", 0, 0));
                using var transfer = CancellationTokenSource.CreateLinkedTokenSource(ct);
                bool oversized = false;
                long lastProgress = 0;
                DownloadResult result = await _download.DownloadAsync(manifest.DownloadUrl,
                    archive,
                    new ForwardProgress<DownloadProgress>(p =>
                    {
                        if (p.DownloadedBytes > manifest.FileSize) { oversized = true; transfer.Cancel(); return; }
                        if (lastProgress == 0 || Environment.TickCount64 - lastProgress >= 100 || p.DownloadedBytes == manifest.FileSize)
                        {
                            lastProgress = Environment.TickCount64;
                            progress?.Report(new DistributionProgress(DistributionStage.Downloading,
                                "Yeni sürüm indiriliyor.", p.DownloadedBytes, manifest.FileSize));
                        }
                    }),
                    manifest.FileSize,
                    true,
                    transfer.Token).ConfigureAwait(false);
                if (oversized) throw new InvalidDataException("İndirilen veri beklenen paket boyutunu aştı.");
                ct.ThrowIfCancellationRequested();
                if (!result.Success) throw new IOException(result.ErrorMessage ?? "Dağıtım indirilemedi.");
                ZoneIdentifierCleaner.Strip(archive);
                progress?.Report(new DistributionProgress(DistributionStage.Verifying, "Paket bütünlüğü ve dosyalar doğrulanıyor.", 0, 0));
                // The archive itself must match the signed size and hash before any entry is
                // opened.
                if (new FileInfo(archive).Length != manifest.FileSize || await HashMatchesAsync(archive, manifest.Sha256, ct).ConfigureAwait(false) is false)
                    throw new CryptographicException("Dağıtım ZIP özeti veya boyutu eşleşmedi.");
                Verifier.Verify(manifest);
                await RecheckChannelAsync(manifest, currentVersion, ct).ConfigureAwait(false);
                // Extraction runs on the thread pool, and the channel is rechecked once more after
                // it finishes.
                await Task.Run(() => ExtractVerifiedAsync(archive, payload, manifest, progress, ct), ct)
                    .ConfigureAwait(false);
                await RecheckChannelAsync(manifest, currentVersion, ct).ConfigureAwait(false);
            }
            // manifest.json is the copy that VerifyPreparedAsync later reads and re-verifies.
            await File.WriteAllTextAsync(Path.Combine(work, "manifest.json"), JsonSerializer.Serialize(manifest, Json), ct).ConfigureAwait(false);
            var prepared = new PreparedDistribution(work, manifest);
            // prepared.json is written only after every check has passed, so RestorePreparedAsync
            // never finds a record for a half-built folder.
            await RememberPreparedAsync(prepared, ct).ConfigureAwait(false);
            progress?.Report(new DistributionProgress(DistributionStage.Ready,
                "Tüm dağıtım dosyaları doğrulandı. Yeni sürüm ayrı klasörde açılmaya hazır.", 0, 0));
            return prepared;
        }
        catch
        {
            // The folder is deleted only when it lies under Root\staging, has a 32-hex GUID name
            // and exists. RejectReparseTree runs before the recursive delete; if it throws, that
            // exception propagates in place of the original one.
            Owned(work);
            string staging = Path.GetFullPath(Path.Combine(Root, "staging"));
            string fullWork = Path.GetFullPath(work);
            if (fullWork.StartsWith(staging + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) &&
                Guid.TryParseExact(Path.GetFileName(work), "N", out _) && Directory.Exists(work))
            {
                RejectReparseTree(work);
                Directory.Delete(work, true);
            }
            // A bare throw rethrows the original exception with its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Does nothing off the native channel. Otherwise it fetches the live manifest and requires the
    /// channel to be configured, the release still newer, the signing payload equal and the
    /// Signature string equal.
    /// </summary>
    public async Task RecheckChannelAsync(LauncherDistributionManifest expected, string current,
        CancellationToken ct = default)
    {
        if (!_nativeChannel)
            return;
        var live = await CheckAsync(current, ct).ConfigureAwait(false);
        if (!live.Configured || !live.Available || live.Manifest == null ||
            !SameManifest(expected, live.Manifest) || expected.Signature != live.Manifest.Signature)
            throw new InvalidDataException("Güncelleme kanalı değişti veya yetki sona erdi. Yeniden kontrol edin.");
    }

    /// <summary>
    /// Works in two passes. The first checks every entry against the signed list without writing
    /// anything. The second writes files and hashes each one.
    /// </summary>
    private async Task ExtractVerifiedAsync(string archive, string payload, LauncherDistributionManifest manifest,
        IProgress<DistributionProgress>? progress, CancellationToken ct)
    {
        Owned(payload);
        using var zip = ZipFile.OpenRead(archive);
        // More than 10,000 entries, or any entry flagged by ZipSecurity, rejects the whole
        // archive.
        if (zip.Entries.Count > 10000 || ZipSecurity.FindUnsafeEntries(zip).Count > 0)
            throw new InvalidDataException("ZIP girdileri güvenli değil.");
        // Lookups ignore case. A signed list holding two paths that differ only by case makes
        // ToDictionary throw.
        var expected = manifest.Files.ToDictionary(f => f.Path, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            ct.ThrowIfCancellationRequested();
            // ZIP directory entries end with '/'.
            bool directory = entry.FullName.EndsWith('/');
            string path = directory ? entry.FullName.TrimEnd('/') : entry.FullName;
            // Bit 1024 in the low attributes is the Windows reparse-point attribute. The high 16
            // bits hold a Unix mode, where file type 0xA000 is a symbolic link.
            if (!DistributionManifestVerifier.SafePath(path) || (entry.ExternalAttributes & 1024) != 0 ||
                ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000)
                throw new InvalidDataException("ZIP yolu veya bağlantı niteliği geçersiz.");
            if (directory)
            {
                // A directory entry such as "bin/" is accepted only if some signed file such as
                // "bin/a.dll" lies beneath it.
                if (!expected.Keys.Any(p => p.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase)))
                    throw new InvalidDataException("ZIP içinde bildirilmemiş dizin var.");
                continue;
            }
            // This rejects a repeated path, a file not in the signed list, or a declared
            // uncompressed length that differs from the signed size.
            if (!seen.Add(path) || !expected.TryGetValue(path, out var file) || entry.Length != file.Size)
                throw new InvalidDataException("ZIP dosyaları imzalı listeyle eşleşmedi.");
        }
        // Every seen path is a signed path, so equal counts mean no signed file is missing.
        if (seen.Count != expected.Count) throw new InvalidDataException("ZIP içinde imzalı dosyalar eksik.");
        Directory.CreateDirectory(payload);
        int count = 0;
        long lastProgress = 0;
        foreach (var entry in zip.Entries.Where(e => !e.FullName.EndsWith('/')))
        {
            ct.ThrowIfCancellationRequested();
            // The lookup cannot miss, because the first pass matched every non-directory entry.
            var file = expected[entry.FullName];
            string destination = Path.GetFullPath(Path.Combine(payload, entry.FullName));
            Owned(destination);
            if (!destination.StartsWith(Path.GetFullPath(payload) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("ZIP dosyası dışarı çıkıyor.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            await using (var input = entry.Open())
            await using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long total = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    total += read;
                    // Size is enforced while streaming, so an entry whose header understates its
                    // size still cannot write past the signed size.
                    if (total > file.Size) throw new InvalidDataException("Açılan dosya imzalı boyutu aşıyor.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                }
                // Catches entries that end short of the signed size.
                if (total != file.Size) throw new InvalidDataException("Dosya boyutu eşleşmedi.");
            }
            ZoneIdentifierCleaner.Strip(destination);
            // The file is hashed after its stream has closed, reading back what actually landed on
            // disk.
            if (await HashMatchesAsync(destination, file.Sha256, ct).ConfigureAwait(false) is false)
                throw new CryptographicException("Dağıtım dosyası özeti eşleşmedi.");
            count++;
            // Verification progress uses the same 100 ms throttle, and the final file is always
            // reported.
            if (lastProgress == 0 || Environment.TickCount64 - lastProgress >= 100 || count == expected.Count)
            {
                lastProgress = Environment.TickCount64;
                progress?.Report(new DistributionProgress(DistributionStage.Verifying, $"Doğrulanan dosya: {count}/{expected.Count}", 0, 0));
            }
        }
        // The signed entry point must be a Windows x64 PE32+ image.
        VerifyX64Executable(Path.Combine(payload, manifest.EntryPoint));
    }

    /// <summary>
    /// Re-validates a folder from scratch. Only manifest.json is taken from disk, and it must pass
    /// Verifier again.
    /// </summary>
    public async Task<PreparedDistribution> VerifyPreparedAsync(string directory, CancellationToken ct = default)
    {
        Owned(directory);
        RejectReparseTree(directory);
        string manifestFile = Path.Combine(directory, "manifest.json");
        // FileInfo.Length throws FileNotFoundException if manifest.json is missing.
        if (new FileInfo(manifestFile).Length > 1024 * 1024)
            throw new InvalidDataException("Hazırlama manifesti çok büyük.");
        string manifestText = await File.ReadAllTextAsync(manifestFile, ct).ConfigureAwait(false);
        var manifest = JsonSerializer.Deserialize<LauncherDistributionManifest>(manifestText, Json)
            ?? throw new InvalidDataException("Hazırlama manifesti yok.");
        Verifier.Verify(manifest);
        string payload = Path.Combine(directory, "payload");
        // The recursive file count must equal the signed count. Together with the per-file checks
        // below, this rules out extra files in payload.
        int actual = Directory.GetFiles(payload, "*", SearchOption.AllDirectories).Length;
        if (actual != manifest.Files.Count) throw new InvalidDataException("Hazırlanan klasörün dosya sayısı değişmiş.");
        foreach (var file in manifest.Files)
        {
            string full = Path.Combine(payload, file.Path);
            Owned(full);
            if (!File.Exists(full) || new FileInfo(full).Length != file.Size ||
                await HashMatchesAsync(full, file.Sha256, ct).ConfigureAwait(false) is false)
                throw new CryptographicException("Hazırlanan dağıtım sonradan değişmiş.");
        }
        VerifyX64Executable(Path.Combine(payload, manifest.EntryPoint));
        return new PreparedDistribution(directory, manifest);
    }

    /// <summary>
    /// Compares the canonical signing payloads, so fields outside that payload do not affect
    /// equality. This is why RecheckChannelAsync also compares Signature.
    /// </summary>
    public static bool SameManifest(LauncherDistributionManifest left, LauncherDistributionManifest right) =>
        ManifestSigningPayload.ForLauncherDistribution(left) == ManifestSigningPayload.ForLauncherDistribution(right);

    internal Task RememberPreparedAsync(PreparedDistribution prepared, CancellationToken ct = default)
    {
        // For example, Root\staging\<guid> becomes "staging/<guid>".
        string relative = Path.GetRelativePath(Root, prepared.Directory).Replace('\\', '/');
        if (!ValidPreparedPath(relative)) throw new InvalidDataException("Hazır dağıtım yolu geçersiz.");
        string state = Path.Combine(Root, "prepared.json");
        Owned(state);
        // The record is written through AtomicStateFile rather than File.WriteAllText.
        return EVVETEC.Infrastructure.Config.AtomicStateFile.WriteTextAsync(state,
            JsonSerializer.Serialize(new PreparedRecord(relative), Json), ct);
    }

    public async Task<PreparedDistribution?> RestorePreparedAsync(string currentVersion,
        LauncherDistributionManifest? expected, CancellationToken ct = default)
    {
        // On the native channel, a restore needs an expected manifest and a matching live channel
        // before anything on disk is read.
        if (_nativeChannel)
        {
            if (expected is null) return null;
            await RecheckChannelAsync(expected, currentVersion, ct).ConfigureAwait(false);
        }
        string state = Path.Combine(Root, "prepared.json");
        Owned(state);
        if (!File.Exists(state)) return null;
        // A record over 4096 bytes throws rather than being read.
        if (new FileInfo(state).Length > 4096)
            throw new InvalidDataException("Hazır dağıtım kaydı çok büyük.");
        string text = await File.ReadAllTextAsync(state, ct).ConfigureAwait(false);
        var record = JsonSerializer.Deserialize<PreparedRecord>(text, Json)
            ?? throw new InvalidDataException("Hazır dağıtım kaydı okunamadı.");
        if (!ValidPreparedPath(record.Path)) throw new InvalidDataException("Hazır dağıtım yolu geçersiz.");
        string directory = Path.GetFullPath(Path.Combine(Root, record.Path));
        // If the recorded folder is gone and a manifest is expected, the versions folder named by
        // DistributionActivation.DirectoryName for that manifest is tried instead.
        if (!Directory.Exists(directory) && expected is not null)
        {
            directory = Path.Combine(Root, "versions", DistributionActivation.DirectoryName(
                new PreparedDistribution("", expected)));
        }
        if (!Directory.Exists(directory)) return null;
        var prepared = await VerifyPreparedAsync(directory, ct).ConfigureAwait(false);
        // For a versions/ record, the folder name must equal the name derived from the verified
        // manifest.
        if (record.Path.StartsWith("versions/", StringComparison.Ordinal) &&
            Path.GetFileName(directory) != DistributionActivation.DirectoryName(prepared))
            throw new InvalidDataException("Hazır sürüm klasörü imzalı yayınla eşleşmiyor.");
        // A release that is not newer, or that differs from the expected manifest, returns null
        // instead of throwing.
        if (Version.Parse(prepared.Manifest.LauncherVersion) <= Version.Parse(currentVersion) ||
            (expected is not null && !SameManifest(prepared.Manifest, expected))) return null;
        return prepared;
    }

    /// <summary>
    /// Where the start-up health check records how the last activated release ended. It sits beside
    /// LauncherUpdates, because the start-up purge removes that folder whole when the launcher runs
    /// from outside it, as it does after a rollback to the installed launcher.
    /// </summary>
    public static string OutcomePath(string root) => Path.Combine(Path.GetDirectoryName(root)!, "distribution-outcome.json");

    /// <summary>
    /// Reads how the last activated release ended ("rolled-back" or "last-good-retained"). A
    /// missing, oversized or unreadable record reads as "", meaning nothing to report.
    /// </summary>
    public async Task<string> ReadOutcomeAsync(CancellationToken ct = default)
    {
        // The outcome file sits outside Root, so it is not passed through Owned.
        string state = OutcomePath(Root);
        if (!File.Exists(state) || new FileInfo(state).Length > 4096) return "";
        try
        {
            string text = await File.ReadAllTextAsync(state, ct).ConfigureAwait(false);
            return JsonSerializer.Deserialize<OutcomeRecord>(text, Json)?.Outcome ?? "";
        }
        catch (Exception ex) when (ex is IOException or JsonException) { return ""; }
    }

    /// <summary>
    /// Accepts exactly two segments: "staging/" followed by 32 hex digits, or "versions/" followed
    /// by any name that SafePath allows.
    /// </summary>
    private static bool ValidPreparedPath(string relative)
    {
        if (!DistributionManifestVerifier.SafePath(relative)) return false;
        string[] parts = relative.Split('/');
        return parts.Length == 2 && ((parts[0] == "staging" && Guid.TryParseExact(parts[1], "N", out _)) ||
            (parts[0] == "versions"));
    }
    /// <summary>
    /// Requires the path to be strictly below Root, ignoring case. Root itself fails. With Root
    /// "C:\U", "C:\Up\x" also fails, because the prefix is "C:\U\".
    /// </summary>
    public void Owned(string path)
    {
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Güncelleme yolu uygulamanın kendi alanında değil.");
        ProtectedPaths.Reject(full);
    }
    /// <summary>
    /// Walks depth-first with an explicit stack and checks the start folder too. A reparse-point
    /// folder throws before it is enumerated, so links are never followed. Files are checked but
    /// not expanded.
    /// </summary>
    internal static void RejectReparseTree(string directory)
    {
        if (!Directory.Exists(directory)) throw new DirectoryNotFoundException("Dağıtım klasörü bulunamadı.");
        var pending = new Stack<string>();
        pending.Push(directory);
        while (pending.TryPop(out string? path))
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
                throw new InvalidDataException("Dağıtımda yönlendirme bağlantısı olamaz.");
            if (!Directory.Exists(path)) continue;
            foreach (string child in Directory.EnumerateFileSystemEntries(path)) pending.Push(child);
        }
    }
    /// <summary>
    /// Convert.ToHexString gives uppercase hex, so the comparison ignores case to accept lowercase
    /// expected values.
    /// </summary>
    public static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken ct = default)
    {
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, true);
        byte[] hash = await SHA256.HashDataAsync(file, ct).ConfigureAwait(false);
        return Convert.ToHexString(hash).Equals(expected, StringComparison.OrdinalIgnoreCase);
    }

    public static void VerifyX64Executable(string path)
    {
        using FileStream stream = File.OpenRead(path);
        using var reader = new BinaryReader(stream);
        // The file must hold at least 256 bytes and begin with the DOS "MZ" signature.
        if (stream.Length < 256 || reader.ReadUInt16() != 0x5A4D) throw new InvalidDataException("Dağıtım EXE dosyası PE değil.");
        stream.Position = 0x3C;
        // The 32-bit value at 0x3C is the offset of the PE header.
        int offset = reader.ReadInt32();
        // The offset must leave room through offset + 26, so the optional-header magic at offset +
        // 24 can be read.
        if (offset < 64 || offset > stream.Length - 26) throw new InvalidDataException("PE başlığı geçersiz.");
        stream.Position = offset;
        // Checks the "PE\0\0" signature, then the AMD64 machine type.
        if (reader.ReadUInt32() != 0x00004550 || reader.ReadUInt16() != 0x8664)
            throw new InvalidDataException("Dağıtım EXE dosyası Windows x64 değil.");
        stream.Position = offset + 24;
        // The optional-header magic 0x20B marks a PE32+ image.
        if (reader.ReadUInt16() != 0x20B) throw new InvalidDataException("Dağıtım EXE dosyası PE32+ değil.");
    }
}
