using Sytalio.Core;
using Sytalio.Stubs;

namespace Sytalio.Tests;

/// <summary>
/// Starts the stand-in store with one account and points DesktopApi and the browser stand-in at
/// it. Tests that use it share one collection, since the address is process-wide.
/// </summary>
static class Store
{
    internal const string Owner = "123";

    internal static StoreStub Start(params RemoteKey[] keys)
    {
        var stubs = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(stubs, "stubs"))) stubs = Path.GetDirectoryName(stubs.TrimEnd('/'))!;
        stubs = Path.Combine(stubs, "stubs");
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Prepends the stubs folder only once per process, so repeated starts do not keep growing
        // PATH.
        if (!path.StartsWith(stubs)) Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + path);
        // The tests rely on this catalog: windows offers only games at revision 2 with steam.exe,
        // and macos offers only office.
        var store = new StoreStub(Owner, "Тестовый аккаунт", [.. keys],
            [new() { Code = "nl", Name = "Нидерланды" }, new() { Code = "de", Name = "Германия" }],
            new()
            {
                ["windows"] = [new() { Slug = "games", Revision = 2, Name = "Игры", Domains = ["steampowered.com"], Applications = ["steam.exe"] }],
                ["macos"] = [new() { Slug = "office", Revision = 1, Name = "Офис", Domains = ["office.com"] }]
            });
        // The store listens on a new free port each time, so the address is set again after every
        // start.
        Environment.SetEnvironmentVariable("SYTALIO_STORE", store.Url);
        return store;
    }

    /// <summary>
    /// Expires in three days, well short of the thirty days a browser sign-in gives, so a test can
    /// see whether an expiry is kept or replaced.
    /// </summary>
    internal static DesktopLogin Login(StoreStub store) =>
        new() { Token = store.IssueToken(), Owner = Owner, Account = "Тестовый аккаунт", KeyAccess = true, ExpiresAt = DateTimeOffset.UtcNow.AddDays(3) };

    /// <summary>
    /// The location name is just the code, so a name the store supplies, such as Германия, can be
    /// told apart from it.
    /// </summary>
    internal static RemoteKey Key(long id, string link, string location = "nl") =>
        new() { Id = id, Name = "Ключ " + id, Link = link, Active = true, Status = "Готов к подключению", LocationCode = location, LocationName = location };
}

[Collection("store")]
public class DesktopApiTests
{
    [Fact]
    public async Task SignInThroughTheBrowserThenVerifyKeepsTheExpiry()
    {
        using var store = Store.Start();
        using var api = new DesktopApi();
        string? shown = null;
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var login = await api.LoginAsync((code, uri) => shown = code, limit.Token);
        // The store hands out ten characters without a dash, so this pattern only passes if the
        // code given to the callback is split into two halves of five.
        Assert.Matches("^[A-Z2-9]{5}-[A-Z2-9]{5}$", shown);
        Assert.Equal((Store.Owner, "Тестовый аккаунт"), (login.Owner, login.Account));
        // Allows a tenth of a day for the time the sign-in itself takes.
        Assert.InRange(login.ExpiresAt - DateTimeOffset.UtcNow, TimeSpan.FromDays(29.9), TimeSpan.FromDays(30));
        // Pulling the expiry five days earlier lets the next assertion tell a kept expiry apart
        // from a fresh thirty-day one.
        login.ExpiresAt = login.ExpiresAt.AddDays(-5);
        var verified = await api.VerifyLogin(login, CancellationToken.None);
        Assert.Equal(login.ExpiresAt, verified.ExpiresAt);
        Assert.Equal(login.Token, verified.Token);
    }

    [Fact]
    public async Task SignInTurnedDownByTheAccountFails()
    {
        using var store = Store.Start();
        // The store then marks every confirmed request as denied, and polling for the token gets
        // access_denied.
        store.DenySignIn = true;
        using var api = new DesktopApi();
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.LoginAsync((_, _) => { }, limit.Token));
    }

    [Fact]
    public async Task StoredLoginOfAnotherOwnerIsRefused()
    {
        using var store = Store.Start();
        using var api = new DesktopApi();
        var login = Store.Login(store);
        // The token is still live, so the refusal can only come from the owner not matching the
        // 123 that the store reports.
        login.Owner = "999";
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.VerifyLogin(login, CancellationToken.None));
    }

    [Fact]
    public async Task KeysComeBackWithABrokenLinkMadeInactive()
    {
        // The store passes both links through unchanged, so the blank link, the inactive flag and
        // the new status on key 2 are all the client's doing.
        using var store = Store.Start(Store.Key(1, ConfigBuilderTests.Plain), Store.Key(2, "vless://broken"));
        using var api = new DesktopApi();
        var keys = await api.Keys(Store.Login(store), CancellationToken.None);
        Assert.True(keys[0].Active);
        Assert.Equal(ConfigBuilderTests.Plain, keys[0].Link);
        Assert.False(keys[1].Active);
        Assert.Equal(("", "Этот ключ пока недоступен для приложения"), (keys[1].Link, keys[1].Status));
    }

    [Fact]
    public async Task ChangedLocationShowsInTheKeys()
    {
        using var store = Store.Start(Store.Key(1, ConfigBuilderTests.Plain));
        using var api = new DesktopApi();
        var login = Store.Login(store);
        var locations = await api.Locations(login, CancellationToken.None);
        Assert.Equal(["nl", "de"], locations.Select(x => x.Code));
        await api.ChangeLocation(login, 1, "de", CancellationToken.None);
        var key = Assert.Single(await api.Keys(login, CancellationToken.None));
        Assert.Equal(("de", "Германия"), (key.LocationCode, key.LocationName));
        // The store answers an unknown location code with 400 unknown_location.
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.ChangeLocation(login, 1, "xx", CancellationToken.None));
    }

    [Fact]
    public async Task AcquiredPresetIsOwnedAndAStaleRevisionIsRefused()
    {
        using var store = Store.Start();
        using var api = new DesktopApi();
        var login = Store.Login(store);
        var preset = Assert.Single(await api.Catalog(login.Token, CancellationToken.None));
        Assert.False(preset.Owned);
        var stale = preset.Copy();
        // The store holds games at revision 2, so revision 1 gets 409 stale_revision.
        stale.Revision = 1;
        await Assert.ThrowsAsync<InvalidOperationException>(() => api.Acquire(login.Token, stale, CancellationToken.None));
        Assert.Equal(["steam.exe"], (await api.Acquire(login.Token, preset, CancellationToken.None)).Applications);
        Assert.True(Assert.Single(await api.Catalog(login.Token, CancellationToken.None)).Owned);
        Assert.Equal("office", Assert.Single(await api.Catalog(login.Token, CancellationToken.None, "macos")).Slug);
    }

    [Fact]
    public async Task SignOutRevokesTheLogin()
    {
        using var store = Store.Start();
        using var api = new DesktopApi();
        var login = Store.Login(store);
        // The store drops the token, so every later authorized call gets 401.
        await api.Send("/api/desktop/logout", new { }, login.Token);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => api.VerifyLogin(login, CancellationToken.None));
    }
}
