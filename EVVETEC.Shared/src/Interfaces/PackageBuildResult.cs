/*
 * Outcome of building a package: the zip and manifest JSON paths, the manifest itself, or an error
 * message.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public sealed class PackageBuildResult
{
    public bool Success { get; set; }
    public string? PackageZipPath { get; set; }
    public string? ManifestJsonPath { get; set; }
    public PatchManifest? Manifest { get; set; }
    public string? ErrorMessage { get; set; }
}
