// Stand-in for the EVVETEC launcher's backend: the switches a test sets and the requests it received.
using System.Collections.Concurrent;
using System.Text.Json;
using EVVETEC.Shared.Models;

namespace EVVETEC.Stubs.Backend;

/// <summary>What the stand-in knows about its one signed-in user and what it has been sent.</summary>
public sealed class StandInState
{
    // The account the portal signs in, as a signed-in browser would.
    public long XfId { get; set; } = 1001;
    public string Username { get; set; } = "Deneme Oyuncu";
    public string Subject { get; } = Guid.NewGuid().ToString("D");
    public bool ForumReplyBypass { get; set; }
    public bool Banned { get; set; }

    /// <summary>Active-patch quota; null means unlimited.</summary>
    public int? MaxActive { get; set; } = 1;
    /// <summary>Game ids that hold an active patch slot, in install order. Lock it when changing it during a run.</summary>
    public List<string> ActiveGameIds { get; } = new();
    /// <summary>Game id to the time the user's forum reply was seen.</summary>
    public ConcurrentDictionary<string, DateTimeOffset> ForumReplies { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>While set, the forum reply check answers 503, as during a forum outage.</summary>
    public bool ForumUnavailable { get; set; }

    public bool Maintenance { get; set; }
    /// <summary>While set, every connection is dropped, as if the servers were unreachable.</summary>
    public bool Offline { get; set; }
    /// <summary>While set, a package download gets half the package and then waits until the launcher stops it.</summary>
    public bool HoldDeliveries { get; set; }
    /// <summary>Signs the catalog with a catalog key the launcher has not pinned. Read when a catalog is published.</summary>
    public bool UnpinnedCatalogKey { get; set; }
    /// <summary>Signs releases that name a package hash other than their installation document's. Read when a catalog is published.</summary>
    public bool ReleaseHashMismatch { get; set; }
    /// <summary>Signs the launcher update manifest with a key the launcher has not pinned as an artifact key. Read on each update request.</summary>
    public bool UnpinnedUpdateKey { get; set; }

    public ConcurrentQueue<AnalyticsBatchRequest> AnalyticsBatches { get; } = new();
    public ConcurrentQueue<GameFeedbackSubmissionRequest> Feedback { get; } = new();
    public ConcurrentQueue<(string CampaignId, string? GameId)> SponsorClicks { get; } = new();
    public ConcurrentQueue<JsonElement> SupportReports { get; } = new();
    public ConcurrentQueue<JsonElement> Observations { get; } = new();
    public ConcurrentQueue<string> RevokedTokens { get; } = new();
    public ConcurrentQueue<PatchQuotaSyncRequest> Syncs { get; } = new();
    public ConcurrentQueue<string> KeyReleases { get; } = new();
}
