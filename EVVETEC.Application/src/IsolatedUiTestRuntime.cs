using System.Collections.Concurrent;
using System.Text.Json;

namespace EVVETEC.Application;

/// <summary>Configuration read from an isolated UI test bootstrap file.</summary>
public sealed class IsolatedUiTestConfig
{
 public string StateRoot{get;init;}=string.Empty;
 /// <summary>Optional Steam root beneath the temp directory.</summary>
 public string? SteamRoot{get;init;}
 /// <summary>
 /// Validated to 1024..65535 when loaded from the bootstrap file.
 /// </summary>
 public int MockServerPort{get;init;}
 /// <summary>OAuth loopback callback port; defaults to 53682.</summary>
 public int OAuthLoopbackPort{get;init;}=53682;
 public string NativeConfigurationJsonPath{get;init;}=string.Empty;
 public string ExternalLaunchLogPath{get;init;}=string.Empty;
}

/// <summary>
/// A true no-op for every production caller. Activation requires an absolute, path-normalized configuration
/// file beneath the system temp directory and immediately rejects paths that could escape that directory.
/// </summary>
public static class IsolatedUiTestRuntime
{
 /// <summary>
 /// Set only by LoadFromTempFile; while it stays null every entry point here does nothing.
 /// </summary>
 static readonly object _logSync=new();static IsolatedUiTestConfig? _active;
 public static bool IsActive=>_active is not null;
 public static IsolatedUiTestConfig? Active=>_active;
 /// <summary>Same value as <see cref="Active"/>.</summary>
 public static IsolatedUiTestConfig? Current=>_active;

 /// <summary>Reads and validates a temp JSON bootstrap, then activates it.</summary>
 public static IsolatedUiTestConfig? LoadFromTempFile(string configPath)
 {
  // The trailing separator in the guard stops a sibling such as "Temp2" from passing a prefix
  // check on "Temp".
  var tempRoot=Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath()));string guard=tempRoot+Path.DirectorySeparatorChar;
  // Normalising before the check resolves ".." segments, so they cannot climb out of the temp
  // directory.
  string path=Path.GetFullPath(configPath);
  if(!path.StartsWith(guard,StringComparison.OrdinalIgnoreCase)||!File.Exists(path))
   throw new InvalidOperationException("İzole UI test yapılandırması yalnızca geçici test dizininden okunabilir.");
  using var document=JsonDocument.Parse(File.ReadAllText(path,System.Text.Encoding.UTF8));var root=document.RootElement;
  // Every path must be a string that is present, is made absolute, and must then also sit under
  // the temp guard below.
  var stateRoot=Path.GetFullPath(root.GetProperty("stateRoot").GetString()??throw new InvalidDataException("stateRoot eksik."));
  var nativeJson=Path.GetFullPath(root.GetProperty("nativeConfigurationJsonPath").GetString()??throw new InvalidDataException("nativeConfigurationJsonPath eksik."));
  var log=Path.GetFullPath(root.GetProperty("externalLaunchLogPath").GetString()??throw new InvalidDataException("externalLaunchLogPath eksik."));
  var mockPort=root.GetProperty("mockServerPort").GetInt32();
  int oauthPort=root.TryGetProperty("oauthLoopbackPort",out var oauth)?oauth.GetInt32():53682;
  var steamRoot=root.TryGetProperty("steamRoot",out var steam)&&steam.ValueKind==JsonValueKind.String&&!string.IsNullOrWhiteSpace(steam.GetString())?
   Path.GetFullPath(steam.GetString()!):null;
  // Ports below 1024 are refused, which also excludes zero and negative values.
  if(!stateRoot.StartsWith(guard,StringComparison.OrdinalIgnoreCase)||!nativeJson.StartsWith(guard,StringComparison.OrdinalIgnoreCase)||
   !log.StartsWith(guard,StringComparison.OrdinalIgnoreCase)||steamRoot is not null&&!steamRoot.StartsWith(guard,StringComparison.OrdinalIgnoreCase)||
   mockPort is<1024 or>65535||oauthPort is<1024 or>65535)throw new InvalidOperationException("İzole UI test yolları ve yerel port sınırları geçersiz.");
  var config=new IsolatedUiTestConfig{StateRoot=stateRoot,SteamRoot=steamRoot,MockServerPort=mockPort,OAuthLoopbackPort=oauthPort,
   NativeConfigurationJsonPath=nativeJson,ExternalLaunchLogPath=log};
  // A later successful load replaces the active configuration.
  _active=config;return config;
 }

 /// <summary>Reads native client options from the configured JSON file, using the configured loopback port.</summary>
 public static EVVETEC.Infrastructure.Config.NativeClientOptions ReadNativeOptions(IsolatedUiTestConfig config)
 {
  using var file=File.OpenRead(config.NativeConfigurationJsonPath);
  // The port from the bootstrap file overrides whatever the native JSON says.
  return EVVETEC.Infrastructure.Config.NativeProductionConfiguration.Read(file)with{LoopbackPort=config.OAuthLoopbackPort};
 }

 /// <summary>Returns false when inactive; otherwise appends a JSON line to the launch log.</summary>
 public static bool TryRecordExternalLaunch(string kind,string target)
 {
  if(_active is not{} config)return false;
  // The lock keeps concurrent launches from interleaving partial lines in the log.
  lock(_logSync)
  {
   Directory.CreateDirectory(Path.GetDirectoryName(config.ExternalLaunchLogPath)!);
   // One JSON object per line, with a round-trip UTC timestamp.
   string line=JsonSerializer.Serialize(new{timestamp=DateTimeOffset.UtcNow.ToString("O"),kind,target})+Environment.NewLine;
   File.AppendAllText(config.ExternalLaunchLogPath,line,System.Text.Encoding.UTF8);
  }
  return true;
 }

 /// <summary>Records browser launches instead of opening them.</summary>
 public sealed class IsolatedBrowserLauncher:EVVETEC.Infrastructure.Auth.ISystemBrowserLauncher
 {
  public void Open(Uri uri)=>TryRecordExternalLaunch("oauth_browser",uri.AbsoluteUri);
 }

 /// <summary>Routes non-loopback requests to the local mock server.</summary>
 public sealed class LoopbackTestRoutingHandler:HttpMessageHandler
 {
  readonly int _mockPort;readonly HttpMessageInvoker _invoker;
  public LoopbackTestRoutingHandler(int mockPort){_mockPort=mockPort;_invoker=new(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false});}
  protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,CancellationToken cancellationToken)
  {
   // Loopback requests go through unchanged; every other host is moved into the mock server's
   // path, so the original host is kept as a path segment and the scheme and port are dropped.
   if(request.RequestUri is{} original&&original.Host is not "127.0.0.1" and not "localhost")
    request.RequestUri=new(
     $"http://127.0.0.1:{_mockPort}/__host/{original.Host}{original.PathAndQuery}");
   return _invoker.SendAsync(request,cancellationToken);
  }
  protected override void Dispose(bool disposing)
  {
   if(disposing)_invoker.Dispose();
   base.Dispose(disposing);
  }
 }
}
