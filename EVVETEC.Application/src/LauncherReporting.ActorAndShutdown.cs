using EVVETEC.Infrastructure.Analytics;
using EVVETEC.Infrastructure.Http;
using EVVETEC.Shared.Interfaces;
using System.Text.Json;

namespace EVVETEC.Application;

public sealed partial class LauncherReporting
{
    /// <summary>
    /// Builds the reporting clients of one signed-in user under Reporting/&lt;user id&gt; in the state
    /// root. They send through the factory client only while that user is current, with the
    /// factory's own API address and channel.
    /// </summary>
    private Actor BuildActor(UserInfo user)
    {
        string userId = user.EVVETECUserId;
        string directory = Path.Combine(_stateRoot, "Reporting", userId);
        Directory.CreateDirectory(directory);
        var lifetime = new CancellationTokenSource();
        string channel = _httpFactory.Client.DefaultRequestHeaders.TryGetValues("X-EVVETEC-Client-Channel", out var values)
            ? values.First() : "legacy";
        var http = new EvvetecHttpClientFactory(_httpFactory.Client.BaseAddress?.AbsoluteUri,
            messageHandler: new ActorTransport(_httpFactory, userId, lifetime.Token),
            clientVersion: LauncherServices.Version, clientChannel: channel);
        // Version events already reported for this user are not reported again after a restart.
        string reported = Path.Combine(directory, "technical-event-ids.json");
        try
        {
            if (File.Exists(reported) && new FileInfo(reported).Length <= 128 * 1024)
                _versionEvents.UnionWith(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(reported)) ?? []);
        }
        catch (Exception ex) when (ex is IOException or JsonException) { }
        return new Actor(
            userId,
            lifetime,
            http,
            new HttpAnalyticsClient(http, LauncherServices.Version, patchStateProvider: PatchStates,
                durableOutboxPath: Path.Combine(directory, "AnalyticsOutbox")),
            new HttpAnalyticsClient(http, LauncherServices.Version,
                durableOutboxPath: Path.Combine(directory, "TechnicalOutbox")),
            new GameIntelligenceObservationReporter(http, Path.Combine(directory, "ObservationOutbox")),
            directory,
            Path.Combine(directory, $"active-process-{Environment.ProcessId}.json"));
    }

    /// <summary>
    /// Writes the shutdown reason on this process's marker, so a process that ends before its clean
    /// exit is marked (at dispose) is reported at the next start as an interrupted shutdown.
    /// </summary>
    public void BeginShutdown(string reason)
    {
        Actor? actor = Volatile.Read(ref _actor);
        if (actor is null) return;
        try
        {
            ProcessRecord? record = JsonSerializer.Deserialize<ProcessRecord>(File.ReadAllText(actor.MarkerPath));
            if (record is not null && record.ProcessId == Environment.ProcessId)
                EVVETEC.Infrastructure.Config.AtomicStateFile.WriteText(actor.MarkerPath,
                    JsonSerializer.Serialize(record with { ShutdownReason = reason }));
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }
}
