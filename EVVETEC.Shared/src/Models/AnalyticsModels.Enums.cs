/*
 * Analytics enums that serialize to fixed snake_case strings. Each member carries a
 * JsonStringEnumMemberName, and the generic JsonStringEnumConverter writes that name instead of
 * the C# identifier or a number. The JSON text therefore depends only on the attribute strings, so
 * renaming a C# member leaves the payload unchanged, while editing an attribute string changes it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EVVETEC.Shared.Models;

/// <summary>
/// The converter on the type applies wherever this enum is serialized, with no extra serializer
/// options. For example, PatchInstallFailed is written as "patch_install_failed".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AnalyticsEventType>))]
public enum AnalyticsEventType
{
    [JsonStringEnumMemberName("launcher_session_started")] LauncherSessionStarted,
    [JsonStringEnumMemberName("launcher_heartbeat")] LauncherHeartbeat,
    [JsonStringEnumMemberName("catalog_viewed")] CatalogViewed,
    [JsonStringEnumMemberName("game_detail_viewed")] GameDetailViewed,
    [JsonStringEnumMemberName("sponsor_impression")] SponsorImpression,
    [JsonStringEnumMemberName("sponsor_click")] SponsorClick,
    [JsonStringEnumMemberName("forum_reply_required")] ForumReplyRequired,
    [JsonStringEnumMemberName("forum_reply_verified")] ForumReplyVerified,
    [JsonStringEnumMemberName("forum_reply_check_failed")] ForumReplyCheckFailed,
    [JsonStringEnumMemberName("game_update_target_files_changed")] GameUpdateTargetFilesChanged,
    [JsonStringEnumMemberName("game_new_version_detected")] GameNewVersionDetected,
    [JsonStringEnumMemberName("patch_download_started")] PatchDownloadStarted,
    [JsonStringEnumMemberName("patch_download_completed")] PatchDownloadCompleted,
    [JsonStringEnumMemberName("patch_install_started")] PatchInstallStarted,
    [JsonStringEnumMemberName("patch_install_completed")] PatchInstallCompleted,
    [JsonStringEnumMemberName("patch_update_completed")] PatchUpdateCompleted,
    [JsonStringEnumMemberName("patch_verify_completed")] PatchVerifyCompleted,
    [JsonStringEnumMemberName("patch_repair_completed")] PatchRepairCompleted,
    [JsonStringEnumMemberName("patch_install_failed")] PatchInstallFailed,
    /// <summary>
    /// "patch_removed" and "patch_remove_completed" are separate event names. Merging them would
    /// change what each emits.
    /// </summary>
    [JsonStringEnumMemberName("patch_removed")] PatchRemoved,
    [JsonStringEnumMemberName("patch_remove_completed")] PatchRemoveCompleted,
    [JsonStringEnumMemberName("patch_removed_due_to_account_restriction")] PatchRemovedDueToAccountRestriction,
    [JsonStringEnumMemberName("update_check_completed")] UpdateCheckCompleted,
    [JsonStringEnumMemberName("launcher_operation_failed")] LauncherOperationFailed,
    [JsonStringEnumMemberName("patch_verify_failed")] PatchVerifyFailed
}

/// <summary>
/// Unknown is declared first, so an unset AnalyticsResultKind defaults to Unknown and serializes as
/// "unknown".
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<AnalyticsResultKind>))]
public enum AnalyticsResultKind
{
    [JsonStringEnumMemberName("unknown")] Unknown,
    [JsonStringEnumMemberName("success")] Success,
    [JsonStringEnumMemberName("failed")] Failed,
    [JsonStringEnumMemberName("cancelled")] Cancelled,
    [JsonStringEnumMemberName("unavailable")] Unavailable,
    [JsonStringEnumMemberName("rate_limited")] RateLimited
}
