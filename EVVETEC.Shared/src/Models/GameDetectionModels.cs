namespace EVVETEC.Shared.Models;

/// <summary>Additional evidence kinds carried by immutable analysis payloads.</summary>
public enum GameAnalysisEvidenceKind
{
    /// <summary>Independently deep-verified signed Godot .pck.</summary>
    EngineStructure = 0,

    /// <summary>Local/Steam executable or descriptor that independently matches.</summary>
    FileSignature = 1,

    /// <summary>launcher-approved exact digest descriptor for an absent Windows copy.</summary>
    ApprovedIdentityFingerprint = 2,

    /// <summary>Exact numeric Steam build ID in authenticated Steam data.</summary>
    RegisteredSteamMetadata = 3
}

/// <summary>Whether an engine/provider fact set is complete, partial or unavailable.</summary>
public enum GameAnalysisStatus
{
    /// <summary>
    /// The explicit numbers keep stored values stable.
    /// </summary>
    Complete = 0,
    Incomplete = 1,
    Unavailable = 2
}
