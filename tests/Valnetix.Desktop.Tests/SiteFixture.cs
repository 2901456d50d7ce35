/*
 * Starts the stand-in site in-process on a free loopback port for the whole test run, with its
 * updates folder and LocalApplicationData (XDG_DATA_HOME) in a temporary folder, so that no test
 * touches the user's files; the latter's name is Cyrillic, as under a Russian user's profile.
 * SignInAsync joins a SessionStore, ApiClient and DesktopHubClient to that site as
 * AppServices.Create does, and signs a new account in.
 */
using Microsoft.AspNetCore.Builder;
using Valnetix.Desktop.Services;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Valnetix.Desktop.Tests;

public sealed class SiteFixture : IAsyncLifetime
{
    private WebApplication? _site;

    public string Root { get; } = Directory.CreateTempSubdirectory("valnetix-tests-").FullName;
    public string UpdatesDir => Path.Combine(Root, "updates");
    public AppConfig Config { get; private set; } = new();

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(Root, "данные")).FullName);
        Directory.CreateDirectory(UpdatesDir);
        _site = Valnetix.Site.StandInSite.Create(["--urls", "http://127.0.0.1:0", "--Updates", UpdatesDir]);
        await _site.StartAsync();
        Config = new AppConfig { SiteBaseUrl = _site.Urls.First() };
    }

    public async Task DisposeAsync()
    {
        await _site!.DisposeAsync();
        Directory.Delete(Root, recursive: true);
    }

    public User NewUser()
    {
        var session = new SessionStore();
        return new User(new ApiClient(Config, session), new DesktopHubClient(Config, session), session);
    }

    /// <summary>A new account, signed in by password; with connect, its desktop hub is connected too.</summary>
    public async Task<User> SignInAsync(string name, bool connect = false)
    {
        var user = NewUser();
        await user.Api.LoginAsync($"{name}-{Guid.NewGuid():N}@test.example", "secret");
        if (connect)
            await user.Hub.ConnectAsync();
        return user;
    }

    /// <summary>a asks b by email, b accepts.</summary>
    public static async Task MakeContactsAsync(User a, User b)
    {
        await a.Api.RequestContactAsync(b.Session.Email!);
        var request = (await b.Api.GetContactsAsync()).Requests.Single(r => r.FromAccountId == a.Id);
        await b.Api.AcceptRequestAsync(request.Id);
    }
}

public sealed record User(ApiClient Api, DesktopHubClient Hub, SessionStore Session) : IAsyncDisposable
{
    public Guid Id => Session.AccountId!.Value;

    public async ValueTask DisposeAsync()
    {
        await Hub.DisposeAsync();
        Api.Dispose();
    }
}

[CollectionDefinition("site")]
public sealed class SiteCollection : ICollectionFixture<SiteFixture>;

public static class Events
{
    /// <summary>The first value a subscription delivers, or a timeout.</summary>
    public static async Task<T> NextAsync<T>(Action<Action<T>> subscribe)
    {
        var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        subscribe(v => tcs.TrySetResult(v));
        return await tcs.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
