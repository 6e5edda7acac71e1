/*
 * Tests how KeySync merges a store account's keys into the profile list and which profiles it
 * shows for an owner. Apply changes ClientSettings.Profiles in place: it adopts, updates or
 * removes profiles by owner and key id, and Visible then filters the result. The xUnit collection
 * "store" keeps these tests from running in parallel with others in that collection.
 */
using Sytalio.Core;

namespace Sytalio.Tests;

[Collection("store")]
public class KeySyncTests
{
    const string Second = "vless://22222222-2222-4222-8222-222222222222@127.0.0.1:443?type=tcp&security=none#Second";

    [Fact]
    public async Task StoreKeysBecomeTheAccountsVisibleProfiles()
    {
        // Key 2 carries a link that cannot be parsed. It must still become a visible profile, but
        // one marked unavailable.
        using var store = Store.Start(Store.Key(1, ConfigBuilderTests.Plain), Store.Key(2, "vless://broken"));
        using var api = new DesktopApi();
        var settings = new ClientSettings { Profiles = [new() { Name = "Чужой", Owner = "777", ServerKeyId = 1 }] };
        KeySync.Apply(settings, Store.Owner, await api.Keys(Store.Login(store), CancellationToken.None));
        var visible = KeySync.Visible(settings, Store.Owner);
        Assert.Equal(["Ключ 1", "Ключ 2"], visible.Select(x => x.Name));
        Assert.True(visible[0].Available);
        Assert.False(visible[1].Available);
        // The count of three shows that the profile owned by "777" survives the merge while
        // staying hidden from this owner.
        Assert.Equal(3, settings.Profiles.Count);
    }

    [Fact]
    public void NewKeyAdoptsAProfileImportedByHandWithTheSameLink()
    {
        var imported = new Profile { Name = "Мой", Link = Second };
        var other = new Profile { Name = "Другой", Link = ConfigBuilderTests.Plain };
        var settings = new ClientSettings { Profiles = [imported, other] };
        // The hand-imported profile has no owner but the same link as key 5, so Apply claims that
        // object and keeps its name. The profile with a different link keeps its default empty
        // owner and null key id.
        KeySync.Apply(settings, "1", [Store.Key(5, Second)]);
        Assert.Equal(("1", 5L, "Мой"), (imported.Owner, imported.ServerKeyId, imported.Name));
        Assert.Equal(("", null), (other.Owner, other.ServerKeyId));
        Assert.Same(imported, KeySync.Visible(settings, "1")[0]);
    }

    [Fact]
    public void KnownKeyUpdatesItsProfilesInPlaceAndKeepsTheirRules()
    {
        var profile = new Profile { Name = "Работа", Owner = "1", ServerKeyId = 5, Link = Second, Mode = RoutingMode.AllExceptSelected, Domains = ["example.com"] };
        var copy = profile.Duplicate();
        var settings = new ClientSettings { Profiles = [profile, copy] };
        var key = Store.Key(5, ConfigBuilderTests.Plain, "de");
        key.Active = false;
        key.Status = "Ключ истёк";
        // Both profiles point at key 5, so both take the key's link, location, availability and
        // status. Their mode, domains and name are kept, and no profile is added or replaced.
        KeySync.Apply(settings, "1", [key]);
        Assert.Equal([profile, copy], settings.Profiles);
        foreach (var each in settings.Profiles)
        {
            Assert.Equal((ConfigBuilderTests.Plain, "de", false, "Ключ истёк"), (each.Link, each.LocationCode, each.Available, each.KeyStatus));
            Assert.Equal((RoutingMode.AllExceptSelected, "example.com"), (each.Mode, each.Domains.Single()));
        }
        Assert.Equal("Работа", profile.Name);
    }

    [Fact]
    public void GoneKeyRemovesOnlyThatOwnersProfiles()
    {
        var settings = new ClientSettings
        {
            Profiles = [new() { Owner = "1", ServerKeyId = 5 }, new() { Owner = "2", ServerKeyId = 5 }, new() { Name = "Вручную", Link = Second }]
        };
        // An empty key list for owner "1" drops only that owner's profile. Owner "2" keeps its
        // profile, and the hand-made profile with no owner stays visible to owner "1".
        KeySync.Apply(settings, "1", []);
        Assert.Equal(["2", ""], settings.Profiles.Select(x => x.Owner));
        Assert.Equal(["Вручную"], KeySync.Visible(settings, "1").Select(x => x.Name));
    }
}
