/*
 * Turns a Profile into indented JSON for a TUN-based router. It parses the profile's link and
 * validates the presets, then merges the profile's own domains and programs with those of its
 * presets, plus the presets' networks. From these it emits DNS servers, a TUN inbound, the link's
 * outbound plus a direct one, routing rules and a local controller endpoint. The routing mode
 * decides which outbound the listed entries use and which one catches all other traffic.
 */
using System.Text.Json.Nodes;

namespace Sytalio.Core;

public static class ConfigBuilder
{
    public static string Build(Profile profile, int controllerPort, string controllerSecret)
    {
        // Enum.IsDefined rejects numeric values cast into RoutingMode that match no member, which
        // would otherwise slip through the mode comparisons below.
        if (!Enum.IsDefined(profile.Mode)) throw new ArgumentException("Неверный режим маршрутизации.");
        // An invalid link fails the whole build here, and the parsed link later supplies the first
        // outbound.
        var link = VlessLink.Parse(profile.Link);
        if (profile.Presets.Count > 50) throw new ArgumentException("Слишком много пресетов в профиле.");
        foreach (var preset in profile.Presets) preset.Validate();
        // Domains go through Rules.Domain before Distinct, so entries that only become equal after
        // normalisation collapse into one; programs are deduplicated case-insensitively, domains
        // and networks by ordinal comparison.
        var domains = profile.Domains.Concat(profile.Presets.SelectMany(x => x.Domains)).Select(Rules.Domain).Distinct().ToArray();
        var applications = profile.Applications.Concat(profile.Presets.SelectMany(x => x.Applications)).Select(Rules.Application)
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var networks = profile.Presets.SelectMany(x => x.Networks).Select(Preset.Cidr).Distinct().ToArray();
        // With SelectedSites and nothing listed, every connection would go to the "direct"
        // fallback, so the build is refused.
        if (profile.Mode == RoutingMode.SelectedSites && domains.Length + applications.Length + networks.Length == 0)
            throw new ArgumentException("Добавьте хотя бы один сайт или программу для выборочного VPN.");
        // For example, SelectedSites gives fallback "direct" and selected "vpn", while
        // AllExceptSelected gives fallback "vpn" and selected "direct"; any other mode yields
        // "vpn" for both.
        var fallback = profile.Mode == RoutingMode.SelectedSites ? "direct" : "vpn";
        var selected = profile.Mode == RoutingMode.AllExceptSelected ? "direct" : "vpn";
        // Sniffing and DNS hijacking come first, so later rules can see sniffed data and DNS
        // queries are handled internally.
        var rules = new JsonArray
        {
            new JsonObject { ["action"] = "sniff" },
            new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" }
        };
        // The private-address rule is added before the per-item routes, so LAN traffic stays
        // direct whatever the mode sends listed items to.
        if (profile.AllowLan) rules.Add(new JsonObject { ["ip_is_private"] = true, ["action"] = "route", ["outbound"] = "direct" });
        // In the enum's default mode no per-item routes are added, and all traffic falls to the
        // fallback.
        if (profile.Mode != default(RoutingMode))
        {
            AddRoute("domain_suffix", domains);
            AddRoute("ip_cidr", networks);
            // Programs are split by Path.IsPathFullyQualified, e.g. "C:\Apps\app.exe" is matched
            // by process_path and "app.exe" by process_name.
            AddRoute("process_name", applications.Where(x => !Path.IsPathFullyQualified(x)).ToArray());
            AddRoute("process_path", applications.Where(Path.IsPathFullyQualified).ToArray());
        }
        // Captures rules and selected; an empty list adds no rule rather than one with an empty
        // match array.
        void AddRoute(string field, string[] values)
        {
            if (values.Length > 0) rules.Add(new JsonObject { [field] = Strings(values), ["action"] = "route", ["outbound"] = selected });
        }
        // A and AAAA queries are answered by the fakeip server from its ranges.
        var dnsRules = new JsonArray
        {
            new JsonObject { ["query_type"] = new JsonArray("A", "AAAA"), ["action"] = "route", ["server"] = "fake-dns" }
        };
        // Listed domains are resolved through the DNS server whose path matches where their
        // traffic is routed.
        if (profile.Mode != default(RoutingMode) && domains.Length > 0)
            dnsRules.Add(new JsonObject { ["domain_suffix"] = Strings(domains), ["action"] = "route", ["server"] = selected == "vpn" ? "vpn-dns" : "direct-dns" });
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["disabled"] = true },
            ["dns"] = new JsonObject
            {
                ["servers"] = new JsonArray
                {
                    new JsonObject { ["type"] = "udp", ["tag"] = "direct-dns", ["server"] = "1.1.1.1" },
                    new JsonObject { ["type"] = "udp", ["tag"] = "vpn-dns", ["server"] = "1.1.1.1", ["detour"] = "vpn" },
                    new JsonObject { ["type"] = "fakeip", ["tag"] = "fake-dns", ["inet4_range"] = "198.18.0.0/15", ["inet6_range"] = "fc00::/18" }
                },
                ["rules"] = dnsRules,
                ["final"] = fallback == "vpn" ? "vpn-dns" : "direct-dns"
            },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "tun", ["tag"] = "tun-in", ["interface_name"] = "Sytalio",
                    ["address"] = new JsonArray("172.29.255.1/30", "fdfe:dcba:9876::1/126"), ["mtu"] = 1500,
                    ["auto_route"] = true, ["strict_route"] = true, ["stack"] = "mixed", ["dns_mode"] = "hijack"
                }
            },
            ["outbounds"] = new JsonArray
            {
                link.Outbound(),
                new JsonObject { ["type"] = "direct", ["tag"] = "direct", ["domain_resolver"] = "direct-dns" }
            },
            ["route"] = new JsonObject { ["rules"] = rules, ["final"] = fallback, ["auto_detect_interface"] = true, ["find_process"] = true, ["default_domain_resolver"] = "direct-dns" },
            ["experimental"] = new JsonObject { ["clash_api"] = new JsonObject { ["external_controller"] = $"127.0.0.1:{controllerPort}", ["secret"] = controllerSecret } }
        };
        // Serialised indented.
        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }
    /// <summary>
    /// Wraps each string in a JsonValue, since JsonArray holds JsonNode items and not raw strings.
    /// </summary>
    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(x => JsonValue.Create(x)!).ToArray());
}
