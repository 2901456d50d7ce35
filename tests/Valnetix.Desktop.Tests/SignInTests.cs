/*
 * Sign-in jobs: password and browser sign-in, resuming a saved session, how SessionStore keeps
 * the session on disk, and answers whose body is no JSON, such as a proxy's error page.
 */
using System.Net.Http;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Valnetix.Desktop.Services;
using Xunit;

namespace Valnetix.Desktop.Tests;

[Collection("site")]
public sealed class SignInTests(SiteFixture site)
{
    [Fact]
    public async Task PasswordSignIn_SavesSession_AndWrongPasswordGets401()
    {
        await using var user = site.NewUser();
        // The GUID makes the address new on every run, for example anna-3f2a…@test.example, so the
        // sign-in below meets no earlier account.
        var email = $"anna-{Guid.NewGuid():N}@test.example";

        var result = await user.Api.LoginAsync(email, "secret");

        // A fresh SessionStore can only see this session by reading what LoginAsync saved, so this
        // checks that the session reached disk.
        var reloaded = new SessionStore();
        Assert.True(reloaded.HasSession);
        Assert.Equal(result.Account!.Id, reloaded.AccountId);
        // The display name is the address's local part: anna-3f2a… for anna-3f2a…@test.example.
        Assert.Equal(email.Split('@')[0], reloaded.DisplayName);

        await using var other = site.NewUser();
        // The address now has an account with the password "secret", so "other" must fail.
        var wrong = await Assert.ThrowsAsync<ApiException>(() => other.Api.LoginAsync(email, "other"));
        Assert.Equal(401, wrong.StatusCode);
        // The site's own message, in Russian for "wrong email or password", reaches the caller
        // unchanged.
        Assert.Equal("Неверный email или пароль.", wrong.Message);
    }

    [Fact]
    public async Task BrowserSignIn_GoesFromPendingToAuthorized_AndRefusedIsDenied()
    {
        await using var user = site.NewUser();
        using var browser = new HttpClient();

        var start = await user.Api.StartWebLoginAsync();
        // Before anyone confirms in the browser, polling with the device code reports "pending".
        Assert.Equal("pending", (await user.Api.PollWebLoginAsync(start.DeviceCode)).Status);
        // The verification page must show the user code that the desktop displays.
        var page = await browser.GetStringAsync(start.VerificationUri);
        Assert.Contains(start.UserCode, page);
        await SubmitAsync(browser, start, "confirm");
        var poll = await user.Api.PollWebLoginAsync(start.DeviceCode);
        Assert.Equal("authorized", poll.Status);
        Assert.False(string.IsNullOrWhiteSpace(poll.Token));
        Assert.NotNull(poll.Account);

        // A second flow is needed because the first device code is already authorized.
        var refused = await user.Api.StartWebLoginAsync();
        await SubmitAsync(browser, refused, "refuse");
        Assert.Equal("denied", (await user.Api.PollWebLoginAsync(refused.DeviceCode)).Status);
    }

    [Fact]
    public async Task AnswerThatIsNoJson_GivesApiExceptionWithStatus_OrPollState()
    {
        // A proxy that answers with the status its first path segment names and an HTML page.
        await using var proxy = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        proxy.Run(ctx =>
        {
            // A request to /502/anything gets status 502; the first path segment is the status.
            ctx.Response.StatusCode = int.Parse(ctx.Request.Path.Value!.Split('/')[1]);
            return ctx.Response.WriteAsync("<html><body>proxy</body></html>");
        });
        // The port chosen for 0 is known only after start, so proxy.Urls is read after this line.
        await proxy.StartAsync();
        ApiClient Behind(int status) => new(new AppConfig { SiteBaseUrl = $"{proxy.Urls.First()}/{status}" }, new SessionStore());

        using var login = Behind(502);
        var ex = await Assert.ThrowsAsync<ApiException>(() => login.LoginAsync("a@test.example", "secret"));
        Assert.Equal(502, ex.StatusCode);

        // Even with an HTML body, polling maps each status to a state: 202 is pending, 403 is
        // denied and 410 is expired.
        foreach (var (status, state) in new[] { (202, "pending"), (403, "denied"), (410, "expired") })
        {
            using var api = Behind(status);
            Assert.Equal(state, (await api.PollWebLoginAsync("code")).Status);
        }
    }

    /// <summary>
    /// Posts the verification form with a new account each time; EnsureSuccessStatusCode makes a
    /// rejected form fail the test here, not at the next poll.
    /// </summary>
    private static async Task SubmitAsync(HttpClient browser, WebLoginStart start, string action)
    {
        var form = new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["code"] = start.UserCode,
            ["email"] = $"web-{Guid.NewGuid():N}@test.example",
            ["password"] = "secret",
            ["action"] = action,
        });
        (await browser.PostAsync(start.VerificationUri, form)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task Resume_HeartbeatWithUnknownToken_Throws401()
    {
        await using var user = await site.SignInAsync("resume");
        await user.Api.HeartbeatAsync();

        // Keeps the account but swaps in a token the site never issued.
        user.Session.Save("token-the-site-never-issued", user.Id, user.Session.Email, user.Session.DisplayName);

        var ex = await Assert.ThrowsAsync<ApiException>(() => user.Api.HeartbeatAsync());
        Assert.Equal(401, ex.StatusCode);
    }

    [Fact]
    public void SessionStore_LoadsTmpCopyWhenSessionFileIsMissing_AndClearKeepsDeviceId()
    {
        var store = new SessionStore();
        var accountId = Guid.NewGuid();
        store.Save("saved-token", accountId, "a@test.example", "a");
        // This is the folder SessionStore writes to; SiteFixture has pointed LocalApplicationData
        // at a temporary folder.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "valnetix-desktop");
        // Leaves only the .tmp copy on disk.
        File.Move(Path.Combine(dir, "session.bin"), Path.Combine(dir, "session.bin.tmp"));

        var fromTmp = new SessionStore();
        Assert.Equal("saved-token", fromTmp.Token);
        Assert.Equal(accountId, fromTmp.AccountId);
        // Loading from the .tmp copy also restores session.bin.
        Assert.True(File.Exists(Path.Combine(dir, "session.bin")));

        fromTmp.Clear();
        var cleared = new SessionStore();
        Assert.False(cleared.HasSession);
        // Clear drops the session but not the device id, which a later store still reads.
        Assert.Equal(store.DeviceId, cleared.DeviceId);
    }
}
