using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using EVVETEC.Application;
using EVVETEC.Stubs.Backend;

// The isolated start keeps its configuration in process-wide state, so job tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EVVETEC.Tests;

/// <summary>
/// Starts the stand-in backend and the launcher on it the way `--isolated-ui-test` does
/// (LauncherServices.CreateIsolatedUiTestAsync), with the view model the window drives.
/// </summary>
public sealed class JobHarness : IAsyncDisposable
{
    public static string ExampleData => Path.GetFullPath(Path.Combine(TestsFolder(), "..", "..", "stubs", "backend", "example-data"));
    static string TestsFolder([CallerFilePath] string path = "") => Path.GetDirectoryName(path)!;
    public const string GatedGameId = "d38192a2-3f20-4671-a201-2d118def23e4";
    public const string OpenGameId = "a0127c45-73e8-4f76-bdc9-c39ec569f2e8";

    public StandInBackend Backend { get; private set; } = null!;
    public LauncherServices Services { get; private set; } = null!;
    public LauncherViewModel Model { get; private set; } = null!;
    public CancellationToken Ct => _timeout.Token;
    readonly CancellationTokenSource _timeout = new(TimeSpan.FromMinutes(2));

    public static Task<JobHarness> StartAsync(bool signIn = true, string? dataFolder = null, Action<StandInState>? arrange = null)
    {
        // The job goes on on a UI thread of its own, as the window's handlers do, so the view model and
        // the progress reports it makes run one at a time. Set outside an async method, the context
        // stays for the caller's awaits.
        SynchronizationContext.SetSynchronizationContext(new UiThread());
        return StartOnUiThreadAsync(signIn, dataFolder, arrange);
    }

    static async Task<JobHarness> StartOnUiThreadAsync(bool signIn, string? dataFolder, Action<StandInState>? arrange)
    {
        await Task.Yield();
        var harness = new JobHarness();
        harness.Backend = await StandInBackend.StartAsync(dataFolder ?? ExampleData, harness.Ct);
        arrange?.Invoke(harness.Backend.State);
        await harness.StartLauncherAsync();
        if (signIn) await harness.SignInAsync();
        return harness;
    }

    /// <summary>Starts (or restarts) the launcher on the same backend and state root.</summary>
    public async Task StartLauncherAsync()
    {
        if (Services is not null) await Services.DisposeAsync();
        Services = await LauncherServices.CreateIsolatedUiTestAsync(Backend.BootstrapPath);
        Model = new LauncherViewModel(Services);
        // The window loads the saved settings before anything else (ShellWindow.InitializeAsync).
        await Services.Settings.LoadAsync(Ct);
    }

    public async Task SignInAsync()
    {
        await Model.LoginAsync(Ct);
        Assert.True(Model.SignedIn, Model.Status);
    }

    public async ValueTask DisposeAsync()
    {
        if (Services is not null)
        {
            await Services.DisposeAsync();
            if (Directory.Exists(Services.Configuration.EphemeralRuntimeRoot)) Directory.Delete(Services.Configuration.EphemeralRuntimeRoot, true);
        }
        await Backend.DisposeAsync();
        _timeout.Dispose();
    }

    /// <summary>One thread that runs the work posted to it in order, as the window's UI thread does.</summary>
    sealed class UiThread : SynchronizationContext
    {
        readonly BlockingCollection<(SendOrPostCallback Callback, object? State)> _work = new();

        public UiThread() => new Thread(() =>
        {
            SetSynchronizationContext(this);
            foreach (var (callback, state) in _work.GetConsumingEnumerable()) callback(state);
        }) { IsBackground = true }.Start();

        public override void Post(SendOrPostCallback callback, object? state) => _work.Add((callback, state));
        public override SynchronizationContext CreateCopy() => this;
    }
}
