using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public interface IPackageService
{
    /// <summary>
    /// Analyze a local source/translation folder: hash every file, optionally
    /// detect the matching game and validate required files.
    /// </summary>
    Task<PackageAnalysisResult> AnalyzeSourceFolderAsync(
        string sourceFolder,
        CancellationToken ct = default);

    /// <summary>
    /// Create a EVVETEC package from a local source folder.
    /// Produces payload.zip + manifest.json contents (returned in a build result).
    /// </summary>
    Task<PackageBuildResult> BuildPackageAsync(
        string sourceFolder,
        string outputFolder,
        string gameId,
        string patchVersion,
        InstallStrategyKind strategy,
        Dictionary<string, string>? targetRules = null,
        IReadOnlyList<string>? supportedGameVersions = null,
        IProgress<string>? log = null,
        CancellationToken ct = default,
        IReadOnlyList<EVVETEC.Shared.Models.LanguageFileSourceDefinition>? languageFiles = null);

    /// <summary>Extract a downloaded patch zip into a temp folder and hash-verify.</summary>
    Task<PackageDefinition> ExtractAndVerifyAsync(
        string packageZipPath,
        string extractTo,
        PatchManifest manifest,
        IProgress<string>? log = null,
        CancellationToken ct = default);
}
