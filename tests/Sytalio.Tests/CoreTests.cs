/*
 * Unit tests for the core pieces that turn a profile into a proxy configuration. They check the
 * routing JSON that ConfigBuilder emits for each mode, how VLESS links parse into outbound
 * objects, and how domains, applications and networks are normalised. They also cover preset
 * validation and profile duplication. Each test calls the static methods directly and reads their
 * output through JsonNode. The only shared state is the Plain link, which KeySyncTests also
 * reuses.
 */
using System.Text.Json.Nodes;
using Sytalio.Core;

namespace Sytalio.Tests;

public class ConfigBuilderTests
{
    /// <summary>
    /// A link with security=none on loopback that the parser accepts; it is internal so that
    /// KeySyncTests can use it as the link of a store key.
    /// </summary>
    internal const string Plain = "vless://11111111-1111-4111-8111-111111111111@127.0.0.1:6243?type=tcp&security=none#Demo";

    /// <summary>
    /// Gives the profile one rule of each kind so that a single build can be checked per rule: a
    /// domain written as a full URL in mixed case, one application, and a preset network with host
    /// bits set. The 9090 passed here appears as the clash API address asserted below.
    /// </summary>
    static JsonNode Build(RoutingMode mode) => JsonNode.Parse(ConfigBuilder.Build(new Profile
    {
        Link = Plain, Mode = mode, Domains = ["https://YouTube.com/watch"], Applications = ["Discord.exe"],
        Presets = [new() { Slug = "lan", Revision = 1, Name = "Сеть", Networks = ["10.1.2.3/8"] }]
    }, 9090, "secret"))!;

    /// <summary>
    /// Single throws when no rule or more than one rule carries the field, so every call also
    /// checks that each kind of rule ends up in exactly one rule.
    /// </summary>
    static string Outbound(JsonNode config, string field) =>
        config["route"]!["rules"]!.AsArray().Single(x => x![field] != null)!["outbound"]!.GetValue<string>();

    [Fact]
    public void SelectedModeRoutesRulesToVpnAndTheRestDirect()
    {
        var config = Build(RoutingMode.SelectedSites);
        Assert.Equal("direct", config["route"]!["final"]!.GetValue<string>());
        Assert.Equal("vpn", Outbound(config, "domain_suffix"));
        Assert.Equal("youtube.com", config["route"]!["rules"]!.AsArray().Single(x => x!["domain_suffix"] != null)!["domain_suffix"]![0]!.GetValue<string>());
        Assert.Equal("vpn", Outbound(config, "process_name"));
        Assert.Equal("10.0.0.0/8", config["route"]!["rules"]!.AsArray().Single(x => x!["ip_cidr"] != null)!["ip_cidr"]![0]!.GetValue<string>());
        Assert.Equal("vpn", config["outbounds"]![0]!["tag"]!.GetValue<string>());
        Assert.Equal("127.0.0.1:9090", config["experimental"]!["clash_api"]!["external_controller"]!.GetValue<string>());
    }

    [Fact]
    public void ExcludeModeRoutesRulesDirectAndTheRestToVpn()
    {
        var config = Build(RoutingMode.AllExceptSelected);
        // This is the mirror of the previous test: the same rules now go direct and unmatched
        // traffic goes to vpn.
        Assert.Equal("vpn", config["route"]!["final"]!.GetValue<string>());
        Assert.Equal("direct", Outbound(config, "domain_suffix"));
        Assert.Equal("direct", Outbound(config, "ip_cidr"));
    }

    [Fact]
    public void AllTrafficModeAddsNoRuleRoutes()
    {
        var config = Build(RoutingMode.AllTraffic);
        // The rules array must still be present, because AsArray throws on null, but no entry in
        // it may name an outbound.
        Assert.DoesNotContain(config["route"]!["rules"]!.AsArray(), x => x!["outbound"] != null);
    }

    [Fact]
    public void SelectedModeWithNothingToRouteIsRefused()
    {
        // Both an empty SelectedSites profile and an enum value outside the defined modes must be
        // refused rather than built.
        Assert.Throws<ArgumentException>(() => ConfigBuilder.Build(new Profile { Link = Plain, Mode = RoutingMode.SelectedSites }, 9090, "s"));
        Assert.Throws<ArgumentException>(() => ConfigBuilder.Build(new Profile { Link = Plain, Mode = (RoutingMode)7 }, 9090, "s"));
    }
}

public class VlessLinkTests
{
    const string Id = "11111111-1111-4111-8111-111111111111";

    [Fact]
    public void RealityLinkBuildsTlsWithRealityAndVision()
    {
        // The fragment is percent-encoded UTF-8 and must decode to the name asserted next. The
        // 43-character pbk only has to be well formed.
        var link = VlessLink.Parse($"vless://{Id}@vpn.example.com:443?type=tcp&security=reality&sni=www.example.org&pbk={new string('A', 43)}&sid=ab12&flow=xtls-rprx-vision#%D0%9A%D0%BB%D1%8E%D1%87");
        Assert.Equal("Ключ", link.Name);
        var outbound = link.Outbound();
        Assert.Equal("vpn.example.com", outbound["server"]!.GetValue<string>());
        Assert.Equal("xtls-rprx-vision", outbound["flow"]!.GetValue<string>());
        Assert.Equal("www.example.org", outbound["tls"]!["server_name"]!.GetValue<string>());
        Assert.Equal("ab12", outbound["tls"]!["reality"]!["short_id"]!.GetValue<string>());
        // The link has no fingerprint parameter, so "chrome" is a default that the parser fills in
        // for reality.
        Assert.Equal("chrome", outbound["tls"]!["utls"]!["fingerprint"]!.GetValue<string>());
    }

    [Fact]
    public void WebSocketAndGrpcLinksBuildTheirTransport()
    {
        // A bracketed IPv6 host must be stored without brackets. With no host parameter, the
        // WebSocket Host header falls back to that address. The comma-separated alpn list becomes
        // two entries.
        var ws = VlessLink.Parse($"vless://{Id}@[2001:db8::1]:8443?type=ws&security=tls&path=%2Fws&alpn=h2,http/1.1").Outbound();
        Assert.Equal("2001:db8::1", ws["server"]!.GetValue<string>());
        Assert.Equal("/ws", ws["transport"]!["path"]!.GetValue<string>());
        Assert.Equal("2001:db8::1", ws["transport"]!["headers"]!["Host"]!.GetValue<string>());
        Assert.Equal(2, ws["tls"]!["alpn"]!.AsArray().Count);
        var grpc = VlessLink.Parse($"vless://{Id}@vpn.example.com:443?type=grpc&security=tls&serviceName=tun").Outbound();
        Assert.Equal("tun", grpc["transport"]!["service_name"]!.GetValue<string>());
        // Plain tls on gRPC must produce no reality block.
        Assert.Null(grpc["tls"]!["reality"]);
    }

    /// <summary>
    /// Each row breaks a different rule: the wrong scheme, the id, reality on a ws transport,
    /// allowInsecure, sni repeated under another case, and a flow given without security.
    /// </summary>
    [Theory]
    [InlineData("vmess://11111111-1111-4111-8111-111111111111@host:443")]
    [InlineData("vless://00000000-0000-0000-0000-000000000000@host:443")]
    [InlineData("vless://11111111-1111-4111-8111-111111111111@host:443?type=ws&security=reality&sni=a.b")]
    [InlineData("vless://11111111-1111-4111-8111-111111111111@host:443?security=tls&allowInsecure=1")]
    [InlineData("vless://11111111-1111-4111-8111-111111111111@host:443?sni=a&SNI=b")]
    [InlineData("vless://11111111-1111-4111-8111-111111111111@host:443?flow=xtls-rprx-vision")]
    public void BadLinksAreRefused(string text) => Assert.Throws<ArgumentException>(() => VlessLink.Parse(text));
}

public class RulesTests
{
    /// <summary>
    /// These rows show that normalisation lowercases the name, drops the scheme, the path, a
    /// leading "*." and a trailing dot, and turns an internationalised name into its punycode form.
    /// </summary>
    [Theory]
    [InlineData("https://WWW.Example.com/path", "www.example.com")]
    [InlineData("*.example.com.", "example.com")]
    [InlineData("пример.рф", "xn--e1afmkfd.xn--p1ai")]
    public void DomainsAreNormalised(string input, string expected) => Assert.Equal(expected, Rules.Domain(input));

    /// <summary>
    /// The refused inputs are a non-http scheme, a single-label name, a bare IP address and an
    /// underscore in a label.
    /// </summary>
    [Theory]
    [InlineData("ftp://example.com")]
    [InlineData("localhost")]
    [InlineData("10.0.0.1")]
    [InlineData("bad_name.com")]
    public void BadDomainsAreRefused(string input) => Assert.Throws<ArgumentException>(() => Rules.Domain(input));

    [Fact]
    public void ApplicationsAreNamesOrFullPaths()
    {
        // Surrounding spaces and quotes are trimmed, and a full path has its ".." resolved. A bare
        // name without .exe, a relative path with a folder, and a wildcard are all refused.
        Assert.Equal("Discord.exe", Rules.Application(" \"Discord.exe\" "));
        Assert.Equal("/opt/app/run.exe", Rules.Application("/opt/app/../app/run.exe"));
        Assert.Throws<ArgumentException>(() => Rules.Application("Discord"));
        Assert.Throws<ArgumentException>(() => Rules.Application("apps/run.exe"));
        Assert.Throws<ArgumentException>(() => Rules.Application("r*n.exe"));
    }
}

public class PresetTests
{
    [Fact]
    public void BuiltInsAreValidAndIncludeEveryday()
    {
        var presets = Preset.BuiltIns();
        Assert.True(presets.Count >= 3);
        Assert.Contains(presets, x => x.Slug == "everyday");
        // Validate throws on a bad preset, so this loop only passes if every built-in preset is
        // valid.
        foreach (var preset in presets) preset.Validate();
    }

    [Fact]
    public void CidrGivesThePlainNetworkOrRefuses()
    {
        // The input is trimmed and the IPv6 text is lowercased. An address with no prefix, and a
        // /33 prefix, which is longer than IPv4 allows, are both refused.
        Assert.Equal("2001:db8::/32", Preset.Cidr(" 2001:DB8::/32 "));
        Assert.Throws<ArgumentException>(() => Preset.Cidr("10.0.0.1"));
        Assert.Throws<ArgumentException>(() => Preset.Cidr("10.0.0.0/33"));
    }

    /// <summary>
    /// Each row breaks exactly one field: a slug with a space and capitals, an empty name, a
    /// single-label domain, an application without an extension, or a network without a prefix.
    /// </summary>
    [Theory]
    [InlineData("Bad Slug", "Имя", "a.com", "", "")]
    [InlineData("ok", "", "a.com", "", "")]
    [InlineData("ok", "Имя", "localhost", "", "")]
    [InlineData("ok", "Имя", "a.com", "app", "")]
    [InlineData("ok", "Имя", "a.com", "", "10.0.0.0")]
    public void ValidateRefusesFieldsOutOfShape(string slug, string name, string domain, string application, string network)
    {
        var preset = new Preset { Slug = slug, Revision = 1, Name = name, Domains = [domain] };
        // An empty string in a row means the field is left unset, which keeps the other rows to
        // one fault each.
        if (application.Length > 0) preset.Applications.Add(application);
        if (network.Length > 0) preset.Networks.Add(network);
        Assert.Throws<ArgumentException>(preset.Validate);
    }
}

public class ProfileTests
{
    [Fact]
    public void DuplicateHasANewIdOwnRulesAndANameWithinTheLimit()
    {
        var profile = new Profile { Name = new string('я', 80), Domains = ["a.com"], Presets = Preset.BuiltIns(), ServerKeyId = 3 };
        // The copy gets a new Id but keeps the server key. Changes to the copy's domains and to
        // its first preset must not reach the original, so the rules and presets are not shared
        // between the two profiles. An 80-character name stays exactly 80 long in the copy.
        var copy = profile.Duplicate();
        copy.Domains.Add("b.com");
        copy.Presets[0].Domains.Clear();
        Assert.NotEqual(profile.Id, copy.Id);
        Assert.Equal(3, copy.ServerKeyId);
        Assert.Equal(["a.com"], profile.Domains);
        Assert.NotEmpty(profile.Presets[0].Domains);
        Assert.Equal(80, copy.Name.Length);
    }
}
