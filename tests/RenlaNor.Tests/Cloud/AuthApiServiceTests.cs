/*
 * Drives AuthApiService against the local cloud API server held by the CloudStandIn assembly
 * fixture. Each test opens its own ApiHttpClient through NewClient and wraps it in a new
 * AuthApiService, and most sign in a fresh account through SignedInAsync so no two tests share a
 * user. Together they cover the register, login and profile round trip, the error codes for bad
 * input, the once-per-latch TokenRejected event, contact form throttling, avatar upload, and how
 * an unreachable server is reported.
 */
using System.Net.Sockets;
using RenlaNor.App;
using RenlaNor.App.Services;

namespace RenlaNor.Tests.Cloud;

public sealed class AuthApiServiceTests(CloudStandIn cloud)
{
    [Fact]
    public async Task RegisterThenSignInLoadsTheProfile()
    {
        using var http = cloud.NewClient();
        var auth = new AuthApiService(http);

        // The newsletter flag is sent as true here, and the profile check further down expects it
        // back as the number 1.
        var registered = await auth.RegisterAsync("ann@example.test", "Passw0rd", "ann_k", agreeTerms: true, agreeNewsletter: true);
        var login = await auth.LoginAsync("ann@example.test", "Passw0rd");
        var profile = await auth.GetProfileAsync(login.Token!);

        Assert.True(registered.Success);
        Assert.True(login.Success);
        // A token from a successful login is expected to come with a 30-day lifetime.
        Assert.Equal(30, login.TokenExpiresInDays);
        Assert.True(profile.Success);
        // The same CustomerId from registration and from the profile shows that the login token
        // belongs to the account just registered.
        Assert.Equal(registered.Data!.CustomerId, profile.Data!.CustomerId);
        Assert.Equal(("ann@example.test", "ann_k", 1), (profile.Data.Email, profile.Data.Nickname, profile.Data.Newsletter));
    }

    [Fact]
    public async Task BadPasswordAndInvalidEmailGiveTheirCodes()
    {
        using var http = cloud.NewClient();
        var auth = new AuthApiService(http);
        // SignedInAsync registers with the password "Passw0rd", so the address is known to exist
        // and any other password is wrong.
        var (email, _, _) = await cloud.SignedInAsync(auth);

        var badPassword = await auth.LoginAsync(email, "Wrong0ne");
        // Both fields are bad at once: the top-level ErrorCode names the email, and the short
        // password shows up only in the Errors list.
        var invalidEmail = await auth.CheckEmailAsync("not-an-address", "short");
        // An address already in use and a refused terms box give two failures in one response, and
        // HasErrorCode finds each of them.
        var taken = await auth.RegisterAsync(email, "Passw0rd", "other_nick", agreeTerms: false, agreeNewsletter: false);

        Assert.Equal((false, AuthErrorCodes.InvalidPassword), (badPassword.Success, badPassword.ErrorCode));
        Assert.Equal(AuthErrorCodes.InvalidEmail, invalidEmail.ErrorCode);
        Assert.False(invalidEmail.IsNetworkError);
        // Every failed field travels in errors, so the form can mark each one.
        Assert.Contains(invalidEmail.Errors!, e => e.ErrorCode == AuthErrorCodes.PasswordTooShort);
        Assert.True(SettingsSyncService.HasErrorCode(taken, AuthErrorCodes.EmailAlreadyExists));
        Assert.True(SettingsSyncService.HasErrorCode(taken, AuthErrorCodes.TermsRequired));
    }

    [Fact]
    public async Task RejectedTokenRaisesTokenRejectedOncePerLatch()
    {
        using var http = cloud.NewClient();
        var auth = new AuthApiService(http);
        var (_, token, _) = await cloud.SignedInAsync(auth);
        var rejected = new List<string>();
        // TokenRejected hands over the rejected token string, so the list records which token the
        // client gave up on.
        http.TokenRejected += rejected.Add;

        // Logging out invalidates the token on the server, so each later call made with it is
        // refused.
        Assert.True((await auth.LogoutAsync(token)).Success);
        var afterLogout = await auth.GetProfileAsync(token);
        // A second refusal raises no event, because the latch was set by the first one.
        await auth.GetProfileAsync(token);
        // After the latch is reset the next refusal raises the event again, which is why the token
        // appears exactly twice.
        http.ResetTokenRejectionLatch();
        await auth.GetProfileAsync(token);

        Assert.Equal(AuthErrorCodes.InvalidOrExpiredToken, afterLogout.ErrorCode);
        Assert.Equal([token, token], rejected);
    }

    [Fact]
    public async Task ContactUsThrottlingIsMappedToTheRateLimit()
    {
        using var http = cloud.NewClient();
        var auth = new AuthApiService(http);
        // A new address for each run keeps earlier sends from other runs from counting against
        // this one.
        var email = $"c{Guid.NewGuid():N}@example.test";

        var first = await auth.ContactUsAsync(email, "Mouse", "The wheel squeaks a lot.", null);
        // A second message from the same address right after the first is throttled.
        var again = await auth.ContactUsAsync(email, "Keyboard", "A key sticks after a while.", null);

        Assert.True(first.Success);
        Assert.True(again.IsRateLimited);
        // RetryAfter has to be read from the throttled reply and fall between 1 and 60 seconds.
        Assert.InRange(again.RetryAfter!.Value, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(60));
        Assert.Equal("ContactUs_Error_RateLimited", ContactUsErrors.ResolveKey(again));
    }

    [Fact]
    public async Task UploadedAvatarIsServedAtTheReturnedUrl()
    {
        using var http = cloud.NewClient();
        var auth = new AuthApiService(http);
        var (_, token, _) = await cloud.SignedInAsync(auth);
        // Arbitrary bytes: the server is expected to store them and serve them back unchanged.
        byte[] picture = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];

        var upload = await auth.UploadAvatarAsync(token, new MemoryStream(picture), "me.png", "image/png");
        // The bytes are the same as in the accepted upload, so the refusal can only come from the
        // .txt name or the text/plain type.
        var wrongType = await auth.UploadAvatarAsync(token, new MemoryStream(picture), "me.txt", "text/plain");
        // This HttpClient has no base address, so the returned avatar URL must be absolute for the
        // download to work.
        using var download = new HttpClient();

        Assert.True(upload.Success);
        Assert.Equal(picture, await download.GetByteArrayAsync(upload.AvatarUrl));
        Assert.Equal(upload.AvatarUrl, (await auth.GetProfileAsync(token)).Data!.Avatar);
        Assert.Equal(AuthErrorCodes.InvalidFileType, wrongType.ErrorCode);
    }

    [Fact]
    public async Task UnreachableServerGivesANetworkErrorWithoutThrowing()
    {
        // A port that was free a moment ago: nothing listens there.
        var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        // After Start, LocalEndpoint holds the port number the system picked for port 0.
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The client is built straight from ApiSettings with the dead port, not through the
        // fixture.
        using var http = new ApiHttpClient(new ApiSettings { UsersApiBaseUrl = $"http://127.0.0.1:{port}/" });

        var response = await new AuthApiService(http).LoginAsync("ann@example.test", "Passw0rd");

        // The connection failure comes back as a response flagged IsNetworkError; nothing is
        // thrown out of LoginAsync.
        Assert.True(response.IsNetworkError);
        Assert.Equal(ClientErrorCodes.NetworkError, response.ErrorCode);
        // A network failure resolves to the generic send-failed key, not to the rate-limit key.
        Assert.Equal("ContactUs_SendFailed", ContactUsErrors.ResolveKey(response));
    }
}
