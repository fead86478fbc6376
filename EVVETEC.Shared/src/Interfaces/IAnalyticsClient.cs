/*
 * Analytics client contract: it exposes a session id, is started, accepts tracked events, and is
 * flushed asynchronously.
 */
using EVVETEC.Shared.Models;

namespace EVVETEC.Shared.Interfaces;

public interface IAnalyticsClient : IDisposable
{
    string SessionId { get; }
    void Start();
    void Track(AnalyticsEvent analyticsEvent);
    Task FlushAsync(CancellationToken ct = default);
}
