/*
 * Obtains a release's decryption key from the delivery service, then downloads and decrypts the
 * matching encrypted package into a cache directory. AcquireAsync fetches and checks the session
 * identity, then posts a key-release request. It retries network errors and 502/503/504 responses
 * with jittered backoff, refreshes the session once after a 401, and reports quota conflicts
 * through a callback. DownloadAsync calls AcquireAsync, streams the ciphertext with the returned
 * lease and decrypts it with the key. If the transfer needs a new lease, it acquires again and
 * swaps the key material the outer method later disposes.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using EVVETEC.Infrastructure.Auth;
using EVVETEC.Infrastructure.Config;
using EVVETEC.Infrastructure.Delivery;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Infrastructure.Security;
using EVVETEC.Shared.Interfaces;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application.Native;

public sealed class NativeEncryptedDeliveryClient
{
    private readonly EvvetecHttpClientFactory _http;
    private readonly NativeClientOptions _options;
    private readonly NativeSessionProof? _session;
    private readonly Func<CancellationToken, Task>? _ensureFreshSession;
    private readonly Action<PatchQuotaExceededException>? _onQuotaExceeded;
    private readonly Func<long>? _maximumBytesPerSecond;
    /// <summary>
    /// Bounds each retry loop separately; with 5, a failure at attempt index 4 is no longer retried
    /// and propagates to the caller.
    /// </summary>
    internal const int MaximumAttempts = 5;
    public NativeEncryptedDeliveryClient(EvvetecHttpClientFactory http, NativeClientOptions options, NativeSessionProof? session=null,
        Func<CancellationToken,Task>? ensureFreshSession=null,Action<PatchQuotaExceededException>? onQuotaExceeded=null,
        Func<long>? maximumBytesPerSecond=null)
    {
        _http=http; _options=options; _session=session; _ensureFreshSession=ensureFreshSession; _onQuotaExceeded=onQuotaExceeded;
        _maximumBytesPerSecond=maximumBytesPerSecond;
    }
    /// <summary>
    /// AcquireAsync refuses to run unless both the delivery options and a session proof are
    /// present.
    /// </summary>
    public bool IsConfigured => _options.IsDeliveryConfigured && _session is not null;
    internal static bool IsTransient(HttpStatusCode status)
        => status is HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;
    /// <summary>
    /// A Retry-After value wins but is clamped to 150–2000 ms, plus 0–149 ms jitter, so Retry-After
    /// 5 gives 2000–2149 ms. Otherwise attempt 0 gives 100–200 ms, attempt 3 gives 800–1600 ms, and
    /// attempt 4 or later is capped at 1000–2000 ms.
    /// </summary>
    internal static TimeSpan Backoff(int attempt,HttpResponseMessage? response)
    {
        double? retryAfter=response is null?null:NativeDeliveryDiagnostics.ReadRetryAfterSeconds(response);
        if(retryAfter is { } seconds) return TimeSpan.FromMilliseconds(Math.Clamp(seconds*1000,150,2000)+Random.Shared.Next(0,150));
        // Exponential floor plus bounded jitter.
        int expected=Math.Min(2_000,200*(1<<Math.Clamp(attempt,0,4)));
        return TimeSpan.FromMilliseconds(expected/2+Random.Shared.Next(0,expected/2+1));
    }
    internal async Task<(NativeCiphertextLease Lease,PackageDecryptionMaterial Material)> AcquireAsync(
        NativeInstallationMetadata plan,CancellationToken ct)
    {
        try{
            if(!IsConfigured || plan.Descriptor is null)
                throw new InvalidOperationException("Native anahtar otoritesi ve paket pinleri hazır değil.");
            // Runs the session refresh before the Authorization header is read, so the token
            // captured below is the current one.
            if(_ensureFreshSession is not null) await _ensureFreshSession(ct).ConfigureAwait(false);
            // Captured so the method can detect an authentication change while the key release is
            // in flight; it is compared again before and after opening the response.
            long revision=_http.AuthenticationRevision;
            AuthenticationHeaderValue? token=_http.Client.DefaultRequestHeaders.Authorization;
            if(token?.Scheme != "Bearer" || token.Parameter is null)
                throw new InvalidDataException("Native oturum gerekli.");
            bool refreshedAfter401=false;
            // Outer loop retries only the identity fetch. After a successful read, the inner loop
            // either returns or throws, so this loop does not repeat.
            for(int attempt=0;;attempt++){
                JsonElement subject;
                HttpResponseMessage identityResponse;
                try{identityResponse=await _http.Client.GetAsync(
                    "session?schema_version=1",HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);}
                catch(HttpRequestException) when(attempt<MaximumAttempts-1){
                    await Task.Delay(Backoff(attempt,null),ct).ConfigureAwait(false); continue;
                }
                using(var identity=identityResponse){
                    if(IsTransient(identity.StatusCode) && attempt<MaximumAttempts-1){
                        await Task.Delay(Backoff(attempt,identity),ct).ConfigureAwait(false); continue;
                    }
                    if(!identity.IsSuccessStatusCode)
                        await NativeDeliveryDiagnostics.ThrowForResponseAsync(identity,"KeyRelease","SESSION_BINDING",attempt+1,
                            MaximumAttempts,ct).ConfigureAwait(false);
                    // The parsed identity document is reused for the checks below and for the
                    // claims passed to Open.
                    subject=await NativeHttp.ReadAsync(identity,8192,ct).ConfigureAwait(false);
                }
                // Key-release retries reuse the identity document fetched above; a 401 refresh
                // re-enters this loop rather than fetching the identity again.
                for(int deliveryAttempt=0;;deliveryAttempt++){
                    var now=ServerClock.UtcNow;
                    // Checks run again each attempt against the current server clock. The expiry
                    // may be at most 330 seconds past now. A missing claim makes GetProperty
                    // throw, which the outer catch tags like any other failure.
                    if(subject.GetProperty("schemaVersion").GetInt32()!=1
                        || subject.GetProperty("issuer").GetString()!="https://launcher.evvetec.example"
                        || subject.GetProperty("audience").GetString()!="of-launcher-native-v1"
                        || subject.GetProperty("clientId").GetString()!=_options.PublicClientId
                        || subject.GetProperty("scope").GetString()
                            !="launcher.catalog.read launcher.release.read launcher.entitlement.read launcher.delivery.request"
                        || subject.GetProperty("exp").GetInt64()>now.AddSeconds(330).ToUnixTimeSeconds())
                        throw new InvalidDataException("Native oturum bağı geçersiz.");
                    // A new recipient request is built each attempt from the current token and
                    // time, and disposed when the iteration ends.
                    using var recipient=new NativeRecipientRequest(plan.ReleaseId,token.Parameter,now,_session!);
                    using var message=new HttpRequestMessage(HttpMethod.Post,"releases/"+plan.ReleaseId+"/key-releases")
                        {Content=new ByteArrayContent(recipient.RequestBytes)};
                    message.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
                    HttpResponseMessage response;
                    try{response=await _http.Client.SendAsync(
                        message,HttpCompletionOption.ResponseHeadersRead,ct).ConfigureAwait(false);}
                    catch(HttpRequestException) when(deliveryAttempt<MaximumAttempts-1){
                        await Task.Delay(Backoff(deliveryAttempt,null),ct).ConfigureAwait(false); continue;
                    }
                    using(response){
                        if(IsTransient(response.StatusCode) && deliveryAttempt<MaximumAttempts-1){
                            await Task.Delay(Backoff(deliveryAttempt,response),ct).ConfigureAwait(false); continue;
                        }
                        // Only one refresh is allowed for the whole call. The new token and
                        // revision replace the captured ones before the request is retried.
                        if(response.StatusCode==HttpStatusCode.Unauthorized && !refreshedAfter401 && _ensureFreshSession is not null){
                            refreshedAfter401=true;
                            await _ensureFreshSession(ct).ConfigureAwait(false);
                            token=_http.Client.DefaultRequestHeaders.Authorization;
                            revision=_http.AuthenticationRevision;
                            if(token?.Scheme != "Bearer" || token.Parameter is null)
                                throw new InvalidDataException("Native oturum gerekli.");
                            continue;
                        }
                        // A 409 body is read with a 32768-byte bound. A quota-exceeded payload is
                        // reported to the callback and then thrown; any other conflict goes
                        // through the generic failure path.
                        if(response.StatusCode==HttpStatusCode.Conflict){
                            var conflict=await NativeHttp.BytesAsync(response,32768,ct).ConfigureAwait(false);
                            if(NativeInstallationQuotaClient.TryParseQuotaExceeded(conflict,out var quotaExceeded)){
                                _onQuotaExceeded?.Invoke(quotaExceeded);
                                NativeDeliveryDiagnostics.Attach(quotaExceeded,"KeyRelease",
                                    "ACTIVE_PATCH_QUOTA_EXCEEDED",409,"ACTIVE_PATCH_QUOTA_EXCEEDED");
                                throw quotaExceeded;
                            }
                            await NativeDeliveryDiagnostics.ThrowForResponseAsync(response,"KeyRelease","KEY_RELEASE",
                                deliveryAttempt+1,MaximumAttempts,ct).ConfigureAwait(false);
                        }
                        if(!response.IsSuccessStatusCode)
                            await NativeDeliveryDiagnostics.ThrowForResponseAsync(response,"KeyRelease","KEY_RELEASE",
                                deliveryAttempt+1,MaximumAttempts,ct).ConfigureAwait(false);
                        byte[] buffer=await NativeHttp.BytesAsync(response,32768,ct).ConfigureAwait(false);
                        // Refuses to decrypt a response obtained under an older authentication
                        // revision.
                        if(revision!=_http.AuthenticationRevision)
                            throw new InvalidDataException("Native oturum değişti.");
                        var result=recipient.Open(buffer,plan.SignedRelease,_options,
                            subject.GetProperty("sub").GetString()!,subject.GetProperty("xf_id").GetInt64(),
                            subject.GetProperty("exp").GetInt64(),plan.Descriptor.KeyId,ServerClock.UtcNow);
                        // Opening can take time, so the revision is checked again; on a change the
                        // released key material is disposed before throwing.
                        if(revision!=_http.AuthenticationRevision){result.Material.Dispose(); throw new InvalidDataException("Native oturum değişti.");}
                        return result;
                    }
                }
            }
        }catch(Exception ex) when(ex is not OperationCanceledException)
        {
            NativeDeliveryDiagnostics.Attach(ex,"KeyRelease");
            throw;
        }
    }
    /// <summary>
    /// Returns the path of the decrypted zip inside cacheDirectory. The file is kept only on
    /// success, and the caller is then responsible for it.
    /// </summary>
    internal async Task<string> DownloadAsync(
        NativeInstallationMetadata plan,string cacheDirectory,Func<CancellationToken,Task<NativeInstallationMetadata>>? fresh,
        CancellationToken ct,IProgress<InstallationProgress?>? progress=null)
    {
        var descriptor=plan.Descriptor??throw new InvalidDataException("İmzalı şifreli paket tanımı gerekli.");
        // A GUID-based stem keeps concurrent downloads into the same cache directory from
        // overwriting each other.
        string staging=Path.Combine(cacheDirectory,"native-"+Guid.NewGuid().ToString("N"));
        string cipher=staging+".oynpkg", plain=staging+".zip";
        PackageDecryptionMaterial? material=null;
        bool success=false;
        try{
            (var lease,material)=await AcquireAsync(plan,ct).ConfigureAwait(false);
            await NativeCiphertextTransfer.DownloadAsync(
                _http,lease,cipher,ct,null,ReissueAsync,progress,_maximumBytesPerSecond?.Invoke()??0)
                .ConfigureAwait(false);
            // Reports the full ciphertext size as downloaded once the transfer returns, before
            // decryption starts.
            progress?.Report(new InstallationProgress{State=InstallState.Verifying,
                Message="Şifreli yama paketi doğrulanıyor ve çözülüyor...",DownloadedBytes=descriptor.CiphertextSize,TotalBytes=descriptor.CiphertextSize,DownloadProgress=100});
            try{await PermanentEncryptedPackage.DecryptAsync(cipher,plain,material.Key,descriptor,ct).ConfigureAwait(false);}
            catch(Exception ex) when(ex is not OperationCanceledException)
            {
                // Tags decryption failures with the ciphertext size, so they can be told apart
                // from transport errors.
                NativeDeliveryDiagnostics.Attach(ex,"PackageDecrypt","PACKAGE_DECRYPT_FAILED",null,null,null,null,null,null,
                    descriptor.CiphertextSize);
                throw;
            }
            success=true;
            return plain;
        } finally {
            // Whatever happens, the newest key material is disposed and the ciphertext removed;
            // the plaintext is deleted only when decryption did not finish.
            material?.Dispose();
            if(File.Exists(cipher)) File.Delete(cipher);
            if(!success && File.Exists(plain)) File.Delete(plain);
        }
        // Called by the transfer to obtain a new lease. It uses the fresh delegate without a null
        // check, so a reissue with no delegate fails.
        async Task<NativeCiphertextLease> ReissueAsync(CancellationToken cancellation)
        {
            if(_ensureFreshSession is not null) await _ensureFreshSession(cancellation).ConfigureAwait(false);
            var refreshed=await fresh!(cancellation).ConfigureAwait(false);
            // A changed release binding means the reissued lease would point at a different
            // release, so the download stops instead of mixing packages.
            if(refreshed.ReleaseBindingSha256!=plan.ReleaseBindingSha256)
                throw NativeDeliveryDiagnostics.Attach(new InvalidDataException("Kesinti sırasında native yayın değişti."),
                    "ManifestFetch","NATIVE_RELEASE_CHANGED");
            var replacement=await AcquireAsync(refreshed,cancellation).ConfigureAwait(false);
            // Swaps the captured material so the outer finally disposes the newest key, while the
            // superseded key is disposed right away.
            var oldMaterial=material; material=replacement.Material; oldMaterial?.Dispose();
            return replacement.Lease;
        }
    }
}
