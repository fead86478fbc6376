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
    public async Task ABanAtSignInOrAtACatalogRefreshSaysWhyOnTheSignInScreen()
    {
        await using var harness = await JobHarness.StartAsync(signIn: false, arrange: s => s.Banned = true);
        await harness.Model.LoginAsync(harness.Ct);
        Assert.Equal((false, true, Banned), (harness.Model.SignedIn, harness.Model.HasError, harness.Model.Status));

        // Once the ban is lifted, a ban that a catalog refresh finds signs out with the same message.
        harness.Backend.State.Banned = false;
        await harness.SignInAsync();
        harness.Backend.State.Banned = true;
        await harness.Model.RefreshCatalogAsync(harness.Ct);
        Assert.Equal((ExperiencePhase.SignedOut, Banned), (harness.Model.Phase, harness.Model.Status));
    }
}
