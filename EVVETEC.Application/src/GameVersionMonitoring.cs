/*
 * Keeps a list of game folders and checks their installed versions in the background.
 * UpdateTargets publishes a filtered target array and starts a loop once. Every five minutes the
 * loop calls ScanOnceAsync, which takes up to two targets in rotation, inspects each under the
 * shared mutation gate, and reports and flushes the observations. The _scan semaphore lets only
 * one scan run at a time, and DisposeAsync waits for both the loop and any running scan.
 */
using EVVETEC.Installation.Validation;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

/// <summary>Game folder whose installed version is monitored, with its store provider.</summary>
public sealed record VersionMonitoringTarget(string GameId,string Folder,StoreProvider Provider);

/// <summary>Rotates through ready production folders in bounded indexed batches.</summary>
public sealed class GameVersionMonitoring:IAsyncDisposable
{
 /// <summary>
 /// _hashes is shared by every scan, so file hash evidence carries over between rounds until
 /// Invalidate clears a folder.
 /// </summary>
 LauncherServices Services;readonly SelectionTargetFileHashCache _hashes=new();readonly CancellationTokenSource _lifetime=new();readonly SemaphoreSlim _scan=new(1,1);
 /// <summary>
 /// _position keeps counting across scans and is not reset when the targets change, so the rotation
 /// goes on from where it stopped.
 /// </summary>
 VersionMonitoringTarget[] _targets=[];Task? _loop;int _position;
 public GameVersionMonitoring(LauncherServices services)=>Services=services;
 /// <summary>Accepts up to 100 distinct targets with safe game ids and fully qualified folders, and starts the scan loop.</summary>
 public void UpdateTargets(IEnumerable<VersionMonitoringTarget> targets)
 {
  // DistinctBy keeps the first target for each game id, and Take keeps at most 100 targets.
  // Volatile.Write publishes the whole array at once, so a running scan sees either the old array
  // or the new one.
  var safe=targets.Where(t=>LauncherServices.IsSafeGameId(t.GameId)&&Path.IsPathFullyQualified(t.Folder)).DistinctBy(t=>t.GameId).Take(100).ToArray();Volatile.Write(ref _targets,safe);
  // The loop starts on the first call only, and later calls just replace the targets.
  _loop??=RunAsync(_lifetime.Token);
 }
 /// <summary>Invalidates path-keyed file hash evidence for a game folder.</summary>
 public void Invalidate(string gameId,string folder)=>_hashes.InvalidateFolder(gameId,folder,"game-mutation");
 async Task RunAsync(CancellationToken ct)
 {
  using PeriodicTimer timer=new(TimeSpan.FromMinutes(5));
  try
  {
   // The first scan runs one full period after the start, not at once. A failed round is logged by
   // exception type, and the loop goes on.
   while(await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
    try{await ScanOnceAsync(ct).ConfigureAwait(false);}catch(Exception ex)when(!ct.IsCancellationRequested)
    {Services.Logger.Warning("Sürüm izleme turu: "+ex.GetType().Name);}
  }
  catch(OperationCanceledException)when(ct.IsCancellationRequested){}
 }
 /// <summary>Inspects one bounded batch; mutation and hash generation admission are nonblocking.</summary>
 public async Task<int> ScanOnceAsync(CancellationToken ct)
 {
  // Returns 0 without scanning when sharing observations is turned off or the user is not signed
  // in.
  if(!Services.Settings.Value.ShareCompatibilityObservations||!Services.Authentication.IsAuthenticated)return 0;
  // A zero timeout means a second caller returns 0 at once instead of waiting for the running
  // scan.
  if(!await _scan.WaitAsync(0,ct).ConfigureAwait(false))return 0;int checkedCount=0;
  try
  {
   var targets=Volatile.Read(ref _targets);
   // An empty array skips the loop, which also avoids a modulo by zero. For example, with 5
   // targets and _position 4, this scan checks indices 4 and 0, and the next scan starts at 1.
   for(int i=0;i<Math.Min(2,targets.Length);i++)
   {
    // The position advances before the gate is tried. If a mutation holds the gate, the batch
    // stops and that target waits for its next turn in the rotation.
    ct.ThrowIfCancellationRequested();var target=targets[_position++%targets.Length];if(!await Services.MutationGate.WaitAsync(0,ct).ConfigureAwait(false))break;
    StoreLocatorResult? result=null;GameDefinition? game=null;bool knownInstalledPatch=false;
    try
    {
     // Each target gets its own 20-second budget, which is linked to the caller's token.
     using var timeout=CancellationTokenSource.CreateLinkedTokenSource(ct);timeout.CancelAfter(TimeSpan.FromSeconds(20));
     // A missing folder is skipped without being counted, and the finally block still releases the
     // gate.
     ProtectedPaths.Reject(target.Folder);if(!Directory.Exists(target.Folder))continue;
     await Services.PrepareProtectedSessionAsync(timeout.Token).ConfigureAwait(false);
     game=await Services.Catalog.GetGameDefinitionAsync(target.GameId,timeout.Token).ConfigureAwait(false);if(game is null)continue;
     _hashes.BeginGeneration(Guid.NewGuid().ToString("N"),game.GameId,target.Folder);
     // Task.Run moves the synchronous inspection off the calling thread, while the timeout can
     // still cancel it.
     var compatibility=await Task.Run(()=>Services.Compatibility.Inspect(game,target.Folder,target.Provider,Services.Locators,_hashes,false,timeout.Token),timeout.Token).ConfigureAwait(false);
     result=compatibility.Observation;result.IsPatchCompatibilityVerified=compatibility.IsCompatible;
     result.CompatibilityWarningReason=compatibility.IsCompatible?null:compatibility.ReasonCode;
     var installed=await Services.ReadInstallationAsync(game.GameId,target.Folder,timeout.Token,game.Slug).ConfigureAwait(false);
     // The patch counts as known if the selection marks it as installed or an installation record
     // was read.
     knownInstalledPatch=compatibility.Selection.IsKnownInstalledPatch||installed is not null;
     if(target.Provider==StoreProvider.Epic)
     {
      var detected=await Services.Locators.DetectAllAsync(game,null,timeout.Token).ConfigureAwait(false);
      // The detected Epic install must match the target folder after full-path normalization, with
      // trailing separators ignored and case ignored.
      EpicManifestVersionPropagation.Apply(detected.AllResults.FirstOrDefault(c=>c.Provider==StoreProvider.Epic&&c.InstallPath is not null&&
       Path.TrimEndingDirectorySeparator(Path.GetFullPath(c.InstallPath)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(target.Folder)),StringComparison.OrdinalIgnoreCase)),result);
     }checkedCount++;
    }
    catch(Exception ex)when(ex is IOException or UnauthorizedAccessException or HttpRequestException or OperationCanceledException)
    {if(ct.IsCancellationRequested)throw;Services.Logger.Warning("Arka plan sürüm denetimi: "+ex.GetType().Name);}
    finally{Services.MutationGate.Release();}
    // This runs after the gate is released. A result that was built before a handled exception,
    // such as a failed Epic detection, is still reported.
    if(game is not null&&result is not null)await Services.Reporting.ObserveAsync(game,result,Services.Settings.Value.ShareCompatibilityObservations,ct,knownInstalledPatch).ConfigureAwait(false);
    result=null;
   }
   // Flushes once per scan, even when no target was checked.
   await Services.Reporting.FlushAsync(Services.Settings.Value.ShareCompatibilityObservations,ct).ConfigureAwait(false);
  }
  finally{_scan.Release();}return checkedCount;
 }
 public async ValueTask DisposeAsync()
 {
  await _lifetime.CancelAsync().ConfigureAwait(false);if(_loop is not null)await _loop.ConfigureAwait(false);
  // Acquiring and releasing _scan waits for a scan still in progress before the semaphore is
  // disposed.
  await _scan.WaitAsync().ConfigureAwait(false);_scan.Release();_scan.Dispose();_lifetime.Dispose();
 }
}

/// <summary>Copies a high-confidence Epic manifest version onto a result for the same install folder.</summary>
public static class EpicManifestVersionPropagation
{
 /// <summary>
 /// Copies the version only when the candidate is an Epic manifest detection with HIGH confidence
 /// and a nonblank version. The result must have a validation result with zero errors, must not
 /// already be HIGH, and both install paths must resolve to the same folder. A null
 /// ValidationResult makes the check return, so the writes below can use it safely.
 /// </summary>
 public static void Apply(StoreLocatorResult? candidate,StoreLocatorResult result)
 {
  if(candidate is null||candidate.Provider!=StoreProvider.Epic||candidate.DetectedGameVersionSource!="EPIC_MANIFEST"||candidate.DetectionConfidence!="HIGH"||
   candidate.InstallPath is null||string.IsNullOrWhiteSpace(candidate.DetectedGameVersion)||result.InstallPath is null||
   result.ValidationResult?.Errors.Count!=0||result.DetectionConfidence=="HIGH"||
   !Path.TrimEndingDirectorySeparator(Path.GetFullPath(candidate.InstallPath)).Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(result.InstallPath)),StringComparison.OrdinalIgnoreCase))return;
  // The values are written to both the result and its validation result, so the two stay
  // consistent.
  result.DetectedGameVersion=candidate.DetectedGameVersion;result.DetectedGameVersionSource=candidate.DetectedGameVersionSource;result.DetectionConfidence=candidate.DetectionConfidence;
  result.ValidationResult.DetectedGameVersion=candidate.DetectedGameVersion;result.ValidationResult.DetectedGameVersionSource=candidate.DetectedGameVersionSource;
  result.ValidationResult.DetectionConfidence=candidate.DetectionConfidence;
 }
}
