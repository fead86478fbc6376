namespace EVVETEC.Tests;

public class SessionJobTests
{
    [Fact]
    public async Task SignInLoadsTheSignedCatalogAndSignOutRevokes()
    {
        await using var harness = await JobHarness.StartAsync();
        Assert.Equal(harness.Backend.State.Username, harness.Model.Username);
        Assert.Equal(2, harness.Model.AllGames.Count);

        await harness.Model.LogoutAsync(harness.Ct);
        Assert.False(harness.Model.SignedIn);
        Assert.NotEmpty(harness.Backend.State.RevokedTokens);
    }
}
