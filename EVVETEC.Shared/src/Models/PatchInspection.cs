/*
 * Results of inspecting a patch operation: completeness, a reason code, and each destination's
 * state and existing hash.
 */
namespace EVVETEC.Shared.Models;

public sealed record PatchDestinationObservation(
    string RelativePath,
    PatchDestinationState State,
    string? ExistingSha256);

public sealed record PatchOperationInspection(
    bool Complete,
    ObservedPatchOperation Operation,
    IReadOnlyList<PatchDestinationObservation> Destinations,
    string ReasonCode);
