/*
 * Caches game definitions in memory by GameId for one minute each, holding at most 64 entries;
 * callers supply the current time to Get and Store.
 */
using System.Linq;
using EVVETEC.Shared.Models;

namespace EVVETEC.Application;

/// <summary>Bounded in-process game-detail cache.</summary>
public sealed class GameDetailMemoryCache {
    readonly Dictionary<string, (GameDefinition Value, DateTimeOffset ExpiresAt)> _items = new();
    public GameDefinition? Get(string id, DateTimeOffset now) => _items.TryGetValue(id, out var e) && e.ExpiresAt > now ? e.Value : null;
    public void Store(GameDefinition game, DateTimeOffset now) {
        // When full, it evicts the entry with the earliest expiry, whether expired or not, before
        // writing.
        if (_items.Count >= 64) _items.Remove(_items.MinBy(item => item.Value.ExpiresAt).Key);
        _items[game.GameId] = (game, now.AddMinutes(1));
    }
    public void Remove(string id) => _items.Remove(id);
    public void Clear() => _items.Clear();
}
