/*
 * Defines the shapes the launcher UI binds to: a quota swap prompt record, a notification item and
 * GameCard. GameCard wraps one catalog entry and computes every display property from it on each
 * read. Update therefore only replaces the entry and passes the derived property names to Raise.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

public sealed record QuotaSwapPromptInfo(
    string ActiveGameId, string ActiveGameTitle,
    string TargetGameId, string TargetGameTitle,
    int MaxActive, bool InstallAnyway);

/// <summary>
/// Properties are init-only. Text properties default to empty strings, while the target, action and
/// operation stay null when not set.
/// </summary>
public sealed class LauncherNotificationItem
{
    public LauncherNotificationKind Kind { get; init; }
    public string Id { get; init; } = string.Empty;
    public string Badge { get; init; } = string.Empty;
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string? TargetGameId { get; init; }
    public string? ActionUrl { get; init; }
    public string? ActionLabel { get; init; }
    public bool CanDismiss { get; init; }
    public bool IsUnread { get; init; }
    public LauncherOperation? Operation { get; init; }
}

public sealed class GameCard : ObservableObject
{
    public GameCard(GameCatalogEntry entry) => Entry = entry;
    public GameCatalogEntry Entry { get; private set; }
    public string Id => Entry.GameId;
    public string Title => Entry.DisplayName;
    public string Version => "Türkçe yama · " + Entry.PatchVersion;
    public string Store => Entry.Store;
    public bool HasForum => Entry.ForumThreadId is > 0;
    public string Description => Entry.Description;
    public string PatchVersion => Entry.PatchVersion;
    /// <summary>
    /// Both Installed and UpdateAvailable count as installed, so a card with a pending update still
    /// gets the installed state and colour.
    /// </summary>
    public bool IsInstalled => Entry.ClientPatchState is CatalogPatchState.Installed or CatalogPatchState.UpdateAvailable;

    /// <summary>True when launcher detected a local game folder (catalog flag or known install).</summary>
    public bool IsLocallyInstalled => Entry.IsLocallyInstalled || IsInstalled;

    /// <summary>Whether library UI should show the locally-installed marker.</summary>
    public bool ShowLocalInstalledBadge => IsLocallyInstalled;
    /// <summary>
    /// Any one of these marks test mode: the entry flag, the Qa channel, or one of the three listed
    /// status strings.
    /// </summary>
    public bool IsTestMode => Entry.IsTestMode || Entry.ReleaseChannel == ReleaseChannel.Qa || Entry.AvailabilityStatus is "TEST_MODE" or "REVIEW_PENDING" or "TESTING";
    /// <summary>
    /// A card can be in maintenance and test mode at the same time. An entry whose download is
    /// unavailable is always treated as maintenance.
    /// </summary>
    public bool IsInMaintenance => !Entry.DownloadAvailable || Entry.AvailabilityStatus is "MAINTENANCE" or "PATCH_DISABLED";
    public bool HasPatchUpdate => Entry.ClientPatchState == CatalogPatchState.UpdateAvailable;
    /// <summary>
    /// A missing installed version is shown as 1.0. For example, when only catalog version 2.1 is
    /// known, the text reads "v1.0 → v2.1".
    /// </summary>
    public string PatchUpdateAlertText => !HasPatchUpdate
        ? string.Empty
        : $"Kurulu Yamanıza Güncelleme Geldi (v{Entry.InstalledPatchVersion ?? "1.0"} → v{Entry.PatchVersion})";
    public string InstallState => IsInstalled ? "Kurulu" : Availability;
    /// <summary>
    /// Shows one of three states: a pending update with its version jump, an installed patch with
    /// its version, or else a registered folder with no patch.
    /// </summary>
    public string LibraryState =>
        Entry.ClientPatchState == CatalogPatchState.UpdateAvailable
            ? $"↻ Kurulu Yamanıza Güncelleme Geldi (v{Entry.InstalledPatchVersion ?? "1.0"} → v{Entry.PatchVersion})"
            : IsInstalled
                ? "✓ Yama kurulu · " + Entry.InstalledPatchVersion
                : "▱ Oyun klasörü kayıtlı · Yama kurulu değil";
    public string LibraryAction =>
        Entry.ClientPatchState == CatalogPatchState.UpdateAvailable ? "↻  Güncelle" :
        IsInstalled ? "▶  Oyna" : "↓  Yamayı Kur";
    /// <summary>
    /// Blue for installed takes precedence. Otherwise the colour is amber when the download is
    /// unavailable or the entry is not accessible, and green when both are available.
    /// </summary>
    public string AvailabilityColor => IsInstalled ? "#14B8FF" : (!Entry.DownloadAvailable || !Entry.IsAccessible) ? "#F4BA55" : "#35D59C";
    public string AvailabilityReason => string.IsNullOrWhiteSpace(Entry.AvailabilityReason) ? Availability : Entry.AvailabilityReason;
    /// <summary>
    /// A non-blank catalog label wins. Otherwise test mode is checked before download availability.
    /// </summary>
    public string Availability => string.IsNullOrWhiteSpace(Entry.AvailabilityLabel) ? (IsTestMode ? "Test Modu" : Entry.DownloadAvailable ? "Yayında" : "Bakımda") : Entry.AvailabilityLabel;

    /// <summary>
    /// Properties read Entry on every access, so replacing Entry is enough to change their values.
    /// A new derived property also needs its own Raise line here.
    /// </summary>
    public void Update(GameCatalogEntry value)
    {
        Entry = value;
        Raise(nameof(Entry));
        Raise(nameof(Title));
        Raise(nameof(Version));
        Raise(nameof(Store));
        Raise(nameof(HasForum));
        Raise(nameof(Availability));
        Raise(nameof(Description));
        Raise(nameof(PatchVersion));
        Raise(nameof(IsInstalled));
        Raise(nameof(IsLocallyInstalled));
        Raise(nameof(ShowLocalInstalledBadge));
        Raise(nameof(IsTestMode));
        Raise(nameof(IsInMaintenance));
        Raise(nameof(HasPatchUpdate));
        Raise(nameof(PatchUpdateAlertText));
        Raise(nameof(InstallState));
        Raise(nameof(AvailabilityColor));
        Raise(nameof(LibraryState));
        Raise(nameof(LibraryAction));
    }
}
