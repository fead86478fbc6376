/*
 * Declares the store's result record, which carries an optional revision, and an internal record
 * pairing a chosen manifest with its revocation set and registry expiry.
 */
using System.Security.AccessControl;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text.Json;
using EVVETEC.Shared.Models;

namespace EVVETEC.Infrastructure.Security;

public sealed record AnalyzerRegistryResult(
    bool Success,
    string ReasonCode,
    long? Revision = null);

internal sealed record AnalyzerModuleSelection(
    AnalyzerModuleManifest Manifest,
    IReadOnlySet<string> Revocations,
    DateTimeOffset RegistryValidUntil);
