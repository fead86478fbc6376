/*
 * Downloads images from an allow-list of HTTPS hosts into a local folder and returns the cached
 * file path. A file name is derived from the URL, revision and expected hash, and a lock per URL
 * and revision lets only one caller download a given image. A shared limit allows four downloads
 * at once. A download streams through a size cap and SHA-256 into a temp file, which is then moved
 * into place. Trim runs at startup and after every 64th write to keep the folder within its size
 * budget.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace EVVETEC.Application;

/// <summary>SHA-pinned, bounded image cache that never follows redirects.</summary>
public sealed class ImageDiskCache:IDisposable
{
 /// <summary>
 /// _slots limits downloads to four at a time, across every URL.
 /// </summary>
 const int MaxImageBytes=12*1024*1024;readonly string _root;readonly HttpClient _http;readonly SemaphoreSlim _slots=new(4);
 readonly ConcurrentDictionary<string,SemaphoreSlim> _locks=new();readonly object _trimGate=new();int _writes;
 public ImageDiskCache(string root,HttpMessageHandler? messageHandler=null)
 {
  // Redirects and cookies are turned off on the default handler, and each request times out after
  // 20 seconds.
  _http=new(messageHandler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(20)};_root=root;Directory.CreateDirectory(root);
  Trim();
 }
 /// <summary>Returns a cached local image path, downloading and caching the image when needed.</summary>
 public async Task<string?> GetAsync(string url,string? sha256,string? revision,CancellationToken ct)
 {
  // The file name uses the first 16 hex characters of SHA-256 over the URL, revision and expected
  // hash, so a new revision or hash gets a new file.
  if(!IsAllowed(url))return null;var hashBytes=SHA256.HashData(Encoding.UTF8.GetBytes(url+"\0"+revision+"\0"+sha256));var hash=Convert.ToHexString(hashBytes)[..16];
  var path=Path.Combine(_root,hash+Path.GetExtension(new Uri(url).AbsolutePath).ToLowerInvariant());
  // With no expected hash, ValidHashAsync returns true, so any existing file within the size cap
  // is reused.
  if(File.Exists(path)&&await ValidHashAsync(path,sha256,ct).ConfigureAwait(false)&&new FileInfo(path).Length<=MaxImageBytes)return path;
  // The lock key leaves out the expected hash, so requests that differ only in that hash share one
  // lock.
  var keyBytes=SHA256.HashData(Encoding.UTF8.GetBytes(url+"\0"+revision));var keyText=Convert.ToHexString(keyBytes?[..12]??[]);
  SemaphoreSlim gate=_locks.GetOrAdd(keyText,_=>new SemaphoreSlim(1));if(!await gate.WaitAsync(TimeSpan.FromSeconds(30),ct).ConfigureAwait(false))return null;
  try
  {
   // This is checked again after the lock is taken, because a caller that held the lock may have
   // just written the file.
   if(File.Exists(path)&&await ValidHashAsync(path,sha256,ct).ConfigureAwait(false)&&new FileInfo(path).Length<=MaxImageBytes)return path;
   if(!await _slots.WaitAsync(TimeSpan.FromSeconds(10),ct).ConfigureAwait(false))return null;
   try
   {
    using var request=new HttpRequestMessage(HttpMethod.Get,url);using var response=await _http.SendAsync(request,ct).ConfigureAwait(false);
    // Any 3xx status returns null, so redirects are never followed.
    if(response.StatusCode is HttpStatusCode.Found or HttpStatusCode.Moved or HttpStatusCode.Redirect &&
     response.Headers.Location?.Host is "" or "127.0.0.1" or "localhost" ||response.StatusCode is >=HttpStatusCode.MultipleChoices and <HttpStatusCode.BadRequest)return null;
    response.EnsureSuccessStatusCode();await using var source=await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
    var fileName=hash+"-"+Guid.NewGuid().ToString("N")+".tmp";var temp=Path.Combine(_root,fileName);using var sha=SHA256.Create();
    await using(FileStream target=new(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,true))
    {
     var buffer=new byte[65536];long total=0;int read;
     while((read=await source.ReadAsync(buffer,ct).ConfigureAwait(false))>0)
     {
      // The stream stops as soon as more than 12 MiB has arrived, so an oversized body is never
      // fully written.
      total+=read;if(total>MaxImageBytes)throw new InvalidDataException("size");sha.TransformBlock(buffer,0,read,null,0);
      await target.WriteAsync(buffer.AsMemory(0,read),ct).ConfigureAwait(false);
     }
     // If the hash does not match, null is returned and the temp file is left for Trim, which
     // deletes .tmp files.
     sha.TransformFinalBlock([],0,0);if(sha256 is not null&&!Convert.ToHexString(sha.Hash!).Equals(sha256,StringComparison.OrdinalIgnoreCase))return null;
    }
    // The move overwrites the old file, and every 64th successful write triggers a Trim.
    File.Move(temp,path,true);if(Interlocked.Increment(ref _writes)%64==0)Trim();return path;
   }finally{_slots.Release();}
  }finally{gate.Release();}
 }
 /// <summary>Allows only HTTPS EVVETEC/Steam artwork origins and exact immutable host paths.</summary>
 public static bool IsAllowed(string url)
 {
  // Only HTTPS on the default port with no user info is accepted.
  if(!Uri.TryCreate(url,UriKind.Absolute,out var u)||u.Scheme!="https"||!string.IsNullOrEmpty(u.UserInfo)||!u.IsDefaultPort)return false;
  string[] origins={"evvetec.example","www.evvetec.example","portal.evvetec.example","ceviri.evvetec.example","shared.fastly.steamstatic.com","cdn.akamai.steamstatic.com","cdn.cloudflare.steamstatic.com"};
  return origins.Contains(u.Host,StringComparer.OrdinalIgnoreCase)||
   u.Host=="launcher.evvetec.example"&&string.IsNullOrEmpty(u.Query)&&string.IsNullOrEmpty(u.Fragment)&&Regex.IsMatch(u.AbsolutePath,"^/api/native/v1/artwork/[a-f0-9]{64}$");
 }
 static async Task<bool> ValidHashAsync(string path,string? sha,CancellationToken ct)
 {if(string.IsNullOrWhiteSpace(sha))return true;await using var file=File.OpenRead(path);byte[] b=await SHA256.HashDataAsync(file,ct).ConfigureAwait(false);return Convert.ToHexString(b!).Equals(sha,StringComparison.OrdinalIgnoreCase);}
 /// <summary>
 /// Files are counted from newest to oldest, and every file past a running total of 256 MiB is
 /// deleted, as is any .tmp file.
 /// </summary>
 void Trim(){long total=0;foreach(var f in new DirectoryInfo(_root).GetFiles().OrderByDescending(f=>f.LastWriteTimeUtc)){total+=f.Length;if(total>256*1024*1024||f.Extension==".tmp"){try{f.Delete();}catch(IOException){}}}}
 public void Dispose()=>_http.Dispose();
}
