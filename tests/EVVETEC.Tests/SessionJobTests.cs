namespace EVVETEC.Tests;

public class SessionJobTests
{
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
}
