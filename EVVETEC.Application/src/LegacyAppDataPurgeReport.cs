/*
 * Immutable record carrying three counts and one flag, compared by value.
 */
namespace EVVETEC.Application;

public sealed record LegacyAppDataPurgeReport(
    int RescuedBackupCount,
    int DiscardedBackupCount,
    int DeletedDirectoryCount,
    bool StubExecutableUpdated);
