/*
 * Enumerations for the store a game comes from, the result of looking a game up in a store, and
 * the release channel of a build.
 */
namespace EVVETEC.Shared.Models;

public enum StoreProvider
{
    Steam,
    Epic,
    GOG,
    Microsoft,
    Manual,
    EA,
    Ubisoft,
    BattleNet,
    Itch,
    Amazon,
    Rockstar
}

public enum StoreLocatorStatus
{
    FoundValid,
    FoundInvalid,
    FoundUnsupportedVersion,
    FoundNotModifiable,
    NotFound,
    NotConfigured,
    NotImplemented,
    Error,
    Ambiguous
}

public enum ReleaseChannel
{
    Stable,
    Beta,
    Internal,
    Qa
}
