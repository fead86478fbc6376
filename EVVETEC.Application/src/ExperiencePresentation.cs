/*
 * Maps each experience phase to exactly one screen: login, library, or gate.
 */
namespace EVVETEC.Application;

public static class ExperiencePresentation
{
    public static bool ShowsLogin(ExperiencePhase phase) => phase is
        ExperiencePhase.Authenticating or ExperiencePhase.SignedOut or ExperiencePhase.LoginFailed;

    public static bool ShowsLibrary(ExperiencePhase phase) => phase == ExperiencePhase.Ready;

    /// <summary>
    /// The gate covers every phase that neither login nor library claims.
    /// </summary>
    public static bool ShowsGate(ExperiencePhase phase) => !ShowsLogin(phase) && !ShowsLibrary(phase);
}
