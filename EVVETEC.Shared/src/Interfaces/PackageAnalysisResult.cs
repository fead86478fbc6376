/*
 * Outcome of analyzing a source folder: a success flag, the optional package, and error and
 * warning lists that start empty and never null.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public sealed class PackageAnalysisResult
{
    public bool Success { get; set; }
    public PackageDefinition? Package { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
}
