using System.Text.Json;
using System.Text.Json.Serialization;
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared;

/// <summary>
/// Source-generated JSON metadata for every model that the parts read or write through it.
/// </summary>
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(BackupMetadata))]
[JsonSerializable(typeof(InstalledPatchRecord))]
[JsonSerializable(typeof(PatchQuotaState))]
[JsonSerializable(typeof(PatchQuotaSyncRequest))]
[JsonSerializable(typeof(PatchQuotaSnapshotResponse))]
[JsonSerializable(typeof(List<ActivePatchInstallationItem>))]
[JsonSerializable(typeof(PatchManifest))]
[JsonSerializable(typeof(GameIntelligenceObservation))]
[JsonSerializable(typeof(GameFeedbackSubmissionRequest))]
[JsonSerializable(typeof(GameFeedbackSubmissionResponse))]
[JsonSerializable(typeof(ForumReplyEntitlementResult))]
[JsonSerializable(typeof(AnalyticsEvent))]
[JsonSerializable(typeof(AnalyticsBatchRequest))]
[JsonSerializable(typeof(DownloadAuthorization))]
[JsonSerializable(typeof(DownloadAuthorizationRequest))]
[JsonSerializable(typeof(DownloadKeyResponse))]
[JsonSerializable(typeof(DownloadUrlRenewalRequest))]
[JsonSerializable(typeof(DownloadUrlRenewalResponse))]
[JsonSerializable(typeof(AnalyzerModuleRegistry))]
public sealed partial class AppJsonContext : JsonSerializerContext;
