using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using EVVETEC.Application;

namespace EVVETEC.Tests;

public class SessionJobTests
{
    const string Banned = "Hesabınızın erişimi kısıtlandığı için oturumunuz güvenli şekilde kapatıldı.";

    [Fact]
    public async Task SignInLoadsTheSignedCatalogAndSignOutRevokes()
    {
        await using var harness = await JobHarness.StartAsync();
        Assert.Equal(harness.Backend.State.Username, harness.Model.Username);
        Assert.Equal(2, harness.Model.AllGames.Count);

        // With the servers unreachable, a catalog refresh says so and keeps the session.
        harness.Backend.State.Offline = true;
        await harness.Model.RefreshCatalogAsync(harness.Ct);
        Assert.True(harness.Model.SignedIn);
        Assert.Equal("Erişim denetimi şu anda tamamlanamıyor. Biraz sonra yeniden denetleyin.", harness.Model.Status);
        harness.Backend.State.Offline = false;

        await harness.Model.LogoutAsync(harness.Ct);
        Assert.False(harness.Model.SignedIn);
        Assert.NotEmpty(harness.Backend.State.RevokedTokens);
    }

    [Fact]
    public async Task ASignInWhoseCallbackPortIsTakenSaysSo()
    {
        await using var harness = await JobHarness.StartAsync(signIn: false);
        var port = (int)JsonNode.Parse(File.ReadAllText(harness.Backend.BootstrapPath))!["oauthLoopbackPort"]!;
        var other = new TcpListener(IPAddress.Loopback, port);
        other.Start();
        try { await harness.Model.LoginAsync(harness.Ct); }
        finally { other.Stop(); }
        Assert.Equal((false, true), (harness.Model.SignedIn, harness.Model.HasError));
        Assert.Equal($"Launcher giriş portu ({port}) başka bir uygulama tarafından kullanılıyor. İlgili uygulamayı kapatıp yeniden deneyin.",
            harness.Model.Status);
        await harness.SignInAsync();
    }

    /// <summary>
    /// A ban found at sign-in, by a catalog refresh or by the silent resume of a stored session at start
    /// (ShellWindow.InitializeAsync; an isolated start keeps the session in memory, so that start is a new view model
    /// on the same services) signs out and says why on the sign-in screen.
    /// </summary>
    [Theory]
    [InlineData("sign-in")]
    [InlineData("refresh")]
    [InlineData("resume")]
    public async Task ABanSaysWhyOnTheSignInScreen(string when)
    {
        await using var harness = await JobHarness.StartAsync(signIn: when != "sign-in");
        harness.Backend.State.Banned = true;
        var model = when == "resume" ? new LauncherViewModel(harness.Services) : harness.Model;
        await (when switch
        {
            "sign-in" => model.LoginAsync(harness.Ct),
            "refresh" => model.RefreshCatalogAsync(harness.Ct),
            _ => model.InitializeAsync(harness.Ct)
        });
        Assert.Equal((false, ExperiencePhase.SignedOut, Banned), (model.SignedIn, model.Phase, model.Status));
    }
}
