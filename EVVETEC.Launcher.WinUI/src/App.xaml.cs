/*
 * Starts the desktop launcher. OnLaunched first lets the distribution update runtime handle a
 * helper run or a hand-off to the active version, and exits when either takes over. Otherwise it
 * shows the shell window, builds the shared LauncherServices from command-line flags and
 * environment variables, and passes them to the window. Flags can turn the run into a standalone
 * health probe, which closes the window once it loads, or a distribution health check, which
 * confirms startup once the window reports ready. The constructor's exception handlers read the
 * static Services, so failures raised before OnLaunched assigns it are neither logged nor
 * reported.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Markup;
using EVVETEC.Launcher.WinUI.EVVETEC_Launcher_WinUI_XamlTypeInfo;
using EVVETEC.Application;
using EVVETEC.Infrastructure.Auth;
using EVVETEC.Infrastructure.Diagnostics;
using EVVETEC.Launcher.WinUI.Presentation;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace EVVETEC.Launcher.WinUI;

public partial class App : Microsoft.UI.Xaml.Application
{
    private ShellWindow? _window;
    /// <summary>
    /// Assigned once in OnLaunched and read elsewhere only through null-conditional access,
    /// including by ButtonMotion for the visual-effects setting.
    /// </summary>
    public static LauncherServices? Services { get; private set; }

    public App()
    {
        InitializeComponent();
        // The failure is reported, then the crash queue is persisted, then the stack trace is
        // logged, and finally the logger is flushed synchronously, which blocks the UI thread
        // until it completes.
        UnhandledException += (_, e) =>
        {
            // A test-output file is written only when the variable is set, and write errors are
            // swallowed so this handler cannot raise a new exception.
            if (Environment.GetEnvironmentVariable("EVVETEC_TEST_OUTPUT") is not null)
            {
                try
                {
                    var failure = Path.Combine(QaOutput.Root, "ui-baslangic-hata.txt");
                    File.AppendAllText(failure, LauncherDiagnostics.RedactText(e.Exception.ToString()));
                }
                catch
                {
                }
            }
            Services?.Logger.Error("Beklenmeyen arayüz hatası", e.Exception);
            Services?.Reporting.Failure(e.Exception, "ui-unhandled", fatal: true);
            PersistCrashQueue();
            Services?.Logger.Error(LauncherDiagnostics.RedactText(e.Exception.StackTrace ?? "Çağrı izi yok"));
            Services?.Logger.FlushAsync().GetAwaiter().GetResult();
        };
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // A non-Exception ExceptionObject is not reported, but the queue is still persisted;
            // fatal follows whether the runtime is terminating.
            if (e.ExceptionObject is Exception exception)
            {
                Services?.Reporting.Failure(exception, "process-unhandled", fatal: e.IsTerminating);
            }
            PersistCrashQueue();
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Services?.Reporting.Failure(e.Exception, "task-unobserved");
            PersistCrashQueue();
        };
    }

    /// <summary>
    /// Waits at most one second; on timeout the method returns and the persist task keeps running
    /// unobserved.
    /// </summary>
    private static void PersistCrashQueue()
    {
        try
        {
            Services?.Reporting.PersistPendingAsync().Wait(TimeSpan.FromSeconds(1));
        }
        catch
        {
            // Kritik bir hatadan sonra kayıt başarısızlığı ikincil enkaza dönüşmez.
        }
    }

    /// <summary>
    /// Everything before the try block, including the helper and health-check calls, is not caught
    /// by this method's handler.
    /// </summary>
    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var commandLine = Environment.GetCommandLineArgs();
        DistributionUpdateRuntime.BeginHealthCheck(commandLine);
        if (await DistributionUpdateRuntime.TryRunHelperAsync(commandLine))
        {
            Exit();
            return;
        }

        // A failure while starting the active version does not stop startup; it is logged and
        // shown to the user only after the window and services exist.
        Exception? updateIssue = null;
        try
        {
            if (await DistributionUpdateRuntime.TryStartActiveAsync(commandLine))
            {
                Exit();
                return;
            }
        }
        catch (Exception ex)
        {
            updateIssue = ex;
        }

        // The window is created before the try block, so the catch can always show the startup
        // error in it.
        _window = new ShellWindow();
        _window.Activate();
        DisplayPlacement.ApplyRequestedDisplay(_window);
        try
        {
            string? isolatedRoot = null;
            // The loop stops one short of the end so the value at i + 1 always exists; a trailing
            // --isolated-ui-test with no value is ignored.
            for (var i = 0; i < commandLine.Length - 1; i++)
            {
                if (string.Equals(commandLine[i], "--isolated-ui-test", StringComparison.Ordinal))
                {
                    isolatedRoot = commandLine[i + 1];
                    break;
                }
            }
            var smoke = commandLine.Any(value =>
                value is "--ui-smoke" or "--desktop-login-test");
            var standaloneHealth =
                DistributionUpdateRuntime.IsStandaloneHealthProbe(commandLine);
            // Each probe gets a fresh temporary state folder, with the GUID in "N" format adding
            // 32 hex digits.
            var standaloneHealthRoot = standaloneHealth
                ? Path.Combine(Path.GetTempPath(), "of-health-" + Guid.NewGuid().ToString("N"))
                : null;
            var pipe = Environment.GetEnvironmentVariable("EVVETEC_TEST_OAUTH_PIPE");
            // The test browser is used only when a test flag is given and the pipe name is the
            // expected prefix followed by a parseable GUID. Otherwise testBrowser is null and normal
            // sign-in is used.
            var testBrowser = commandLine.Any(value =>
                    value is "--capture-premium" or "--desktop-premium-test") &&
                pipe is not null &&
                pipe.StartsWith("EVVETEC.New.Test.", StringComparison.Ordinal) &&
                Guid.TryParse(pipe["EVVETEC.New.Test.".Length..], out _)
                ? new PlaywrightOAuthBrowser(pipe)
                : null;
            // State root precedence: an isolated test root uses its own factory; otherwise the
            // health-probe folder, then smoke-state under QaOutput.Root, else null.
            Services = isolatedRoot is not null
                ? await LauncherServices.CreateIsolatedUiTestAsync(isolatedRoot)
                : await LauncherServices.CreateAsync(standaloneHealthRoot ?? (smoke
                    ? Path.Combine(QaOutput.Root, "smoke-state")
                    : null), testBrowser);
            if (Services.Authentication is NativeAuthenticationService nativeAuthentication)
            {
                // The request can come from outside the UI thread, so the work is queued on the
                // window's dispatcher, and the window is checked again when the queued work runs.
                nativeAuthentication.ForegroundActivationRequested +=
                    () => _window?.DispatcherQueue.TryEnqueue(() =>
                    {
                        if (_window is null)
                        {
                            return;
                        }
                        ForegroundWindowActivator.BringToFront(
                            WinRT.Interop.WindowNative.GetWindowHandle(_window));
                        IsolatedUiTestRuntime.TryRecordExternalLaunch(
                            "foreground_activated",
                            nameof(ShellWindow));
                    });
            }
            await _window.InitializeAsync(Services);
            if (standaloneHealth)
            {
                // Polls up to 50 times at 100 ms, about 5 seconds, then throws into the catch
                // below.
                for (var attempt = 0; attempt < 50 && !_window.XamlWindowLoaded; attempt++)
                {
                    await Task.Delay(100);
                }
                if (!_window.XamlWindowLoaded)
                {
                    throw new InvalidOperationException("WinUI penceresi yüklenemedi.");
                }
                DistributionUpdateRuntime.VerifySelfExecutableHealth();
                Environment.ExitCode = 0;
                _window.CloseForHealthProbe();
                if (standaloneHealthRoot is not null)
                {
                    // Deletion is delayed 800 ms and runs without being awaited; errors are
                    // ignored, so the folder may remain.
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(800);
                        try
                        {
                            if (Directory.Exists(standaloneHealthRoot))
                            {
                                Directory.Delete(standaloneHealthRoot, recursive: true);
                            }
                        }
                        catch
                        {
                        }
                    });
                }
                return;
            }
            if (commandLine.Contains("--distribution-health"))
            {
                // Up to 60 polls at 100 ms, about 6 seconds, must see StartupReady before startup
                // is confirmed.
                for (var attempt = 0; attempt < 60 && !_window.StartupReady; attempt++)
                {
                    await Task.Delay(100);
                }
                if (!_window.StartupReady)
                {
                    throw new InvalidOperationException("Yeni sürümün native penceresi hazır olmadı.");
                }
                await DistributionUpdateRuntime.ConfirmStartupAsync(commandLine);
            }
            _window.Run(_window.ResumeAutomaticUpdateAsync());
            if (updateIssue is not null)
            {
                Services.Logger.Error("Önceki güncelleme doğrulanamadı", updateIssue);
                _window.ShowUpdateRecoveryIssue();
            }
        }
        catch (Exception ex)
        {
            Services?.Logger.Error("Açılış tamamlanamadı", ex);
            if (Environment.GetEnvironmentVariable("EVVETEC_TEST_OUTPUT") is not null)
            {
                try
                {
                    var failure = Path.Combine(QaOutput.Root, "startup-error.txt");
                    File.WriteAllText(failure, LauncherDiagnostics.RedactText(ex.ToString()));
                }
                catch
                {
                }
            }
            // In a distribution health check, a failure exits with code 1 instead of showing the
            // error in the window.
            if (commandLine.Contains("--distribution-health"))
            {
                Environment.ExitCode = 1;
                Exit();
                return;
            }
            _window.ShowStartupError(ex);
        }
    }
}
