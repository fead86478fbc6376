/*
 * Awaits the pending task, then always awaits the dispose callback, even when the task faults.
 */
namespace EVVETEC.Application;

public static class LauncherShutdown
{
    public static async Task CompleteAsync(Task pending, Func<ValueTask> dispose)
    {
        try { await pending; }
        finally { await dispose(); }
    }
}
