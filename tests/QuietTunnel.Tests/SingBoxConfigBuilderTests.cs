/*
 * Tests SingBoxConfigBuilder.Build, which turns a Hysteria2 NodeItem, a route mode and two ports
 * into sing-box JSON. Each test parses the returned string with JsonNode and checks the proxy
 * outbound, the loopback inbounds or the route section. The route tests create or delete the rule
 * folder on disk, so smart-mode output depends on which files exist when Build runs.
 */
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using QuietTunnel.Core;
using Xunit;

namespace QuietTunnel.Tests;

/// <summary>
/// Smart mode reads .srs files under Paths.SrsDir, which the runner tests' configs read too.
/// </summary>
[Collection("Output folder")]
public class SingBoxConfigBuilderTests
{
    private static NodeItem Hysteria2(string link)
    {
        Assert.True(ShareLinkParser.TryParse(link, out NodeItem? node, out string error), error);
        return node!;
    }

    /// <summary>
    /// Builds with ports 1080 and 1081 and keeps only the route object.
    /// </summary>
    private static JsonNode Route(RouteMode mode) =>
        JsonNode.Parse(SingBoxConfigBuilder.Build(Hysteria2("hysteria2://pw@hy.example.com:443"), mode, 1080, 1081))!["route"]!;

    [Fact]
    public void Outbound_CarriesTheNode_AndInboundsListenOnLoopback()
    {
        // Obfs Salamander is expected in lowercase, pinSHA256 AB%3DCD decoded to AB=CD, and alpn
        // split on commas. Because no downmbps is given, down_mbps must be left out.
        NodeItem node = Hysteria2("hysteria2://secret@hy.example.com:8443?insecure=1&mport=20000-30000"
                                  + "&upmbps=50&obfs=Salamander&obfs-password=op&pinSHA256=AB%3DCD&alpn=h3,h2");
        JsonNode config = JsonNode.Parse(SingBoxConfigBuilder.Build(node, RouteMode.Global, 1080, 1081))!;

        JsonNode proxy = config["outbounds"]![0]!;
        Assert.Equal(("hysteria2", "proxy", "hy.example.com", 8443, "secret"),
            ((string)proxy["type"]!, (string)proxy["tag"]!, (string)proxy["server"]!, (int)proxy["server_port"]!, (string)proxy["password"]!));
        Assert.Equal(["20000:30000"], proxy["server_ports"]!.AsArray().Select(p => (string)p!));
        Assert.Equal(50, (int)proxy["up_mbps"]!);
        Assert.Null(proxy["down_mbps"]);
        Assert.Equal(("salamander", "op"), ((string)proxy["obfs"]!["type"]!, (string)proxy["obfs"]!["password"]!));

        JsonNode tls = proxy["tls"]!;
        // With no sni in the link, server_name falls back to the address, and insecure=1 becomes
        // true.
        Assert.Equal(("hy.example.com", true), ((string)tls["server_name"]!, (bool)tls["insecure"]!));
        Assert.Equal(["h3", "h2"], tls["alpn"]!.AsArray().Select(a => (string)a!));
        Assert.Equal(["AB=CD"], tls["certificate_public_key_sha256"]!.AsArray().Select(a => (string)a!));

        Assert.All(config["inbounds"]!.AsArray(), i => Assert.Equal("127.0.0.1", (string)i!["listen"]!));
        // The SOCKS inbound comes first, then HTTP.
        Assert.Equal([1080, 1081], config["inbounds"]!.AsArray().Select(i => (int)i!["listen_port"]!));
    }

    [Fact]
    public void Outbound_WithoutAlpnOrBandwidth_UsesTheDefaults()
    {
        // Without alpn the default is h3. Missing bandwidth, port ranges and obfs are left out
        // rather than written as zero or empty.
        JsonNode proxy = JsonNode.Parse(SingBoxConfigBuilder.Build(Hysteria2("hysteria2://pw@hy.example.com"), RouteMode.Global, 1080, 1081))!["outbounds"]![0]!;

        Assert.Equal(["h3"], proxy["tls"]!["alpn"]!.AsArray().Select(a => (string)a!));
        Assert.Null(proxy["up_mbps"]);
        Assert.Null(proxy["server_ports"]);
        Assert.Null(proxy["obfs"]);
    }

    [Theory]
    [InlineData(RouteMode.Global)]
    [InlineData(RouteMode.Smart)]
    public void Route_WithoutRuleFiles_SendsAllButPrivateTrafficThroughTheProxy(RouteMode mode)
    {
        // Once the folder is deleted, both modes see no rule files, so the only rule is the
        // private-IP one and everything else reaches proxy through final.
        if (Directory.Exists(Paths.SrsDir)) Directory.Delete(Paths.SrsDir, true);
        JsonNode route = Route(mode);

        Assert.Null(route["rule_set"]);
        Assert.True((bool)route["rules"]!.AsArray().Single()!["ip_is_private"]!);
        Assert.Equal("proxy", (string)route["final"]!);
    }

    [Fact]
    public void SmartRoute_SendsTheRuleSetsThatExistDirect()
    {
        // Empty files are enough, since only their existence is expected to matter.
        Directory.CreateDirectory(Paths.SrsDir);
        File.WriteAllText(Path.Combine(Paths.SrsDir, "geosite-cn.srs"), "");
        File.WriteAllText(Path.Combine(Paths.SrsDir, "geoip-cn.srs"), "");
        try
        {
            JsonNode route = Route(RouteMode.Smart);

            Assert.Equal(["geosite-cn", "geoip-cn"], route["rule_set"]!.AsArray().Select(s => (string)s!["tag"]!));
            Assert.Equal(Path.Combine(Paths.SrsDir, "geoip-cn.srs"), (string)route["rule_set"]![1]!["path"]!);
            JsonArray rules = route["rules"]!.AsArray();
            // The first rule is the private-IP rule, and each later rule names one rule set. All
            // of them go direct.
            Assert.Equal(["geosite-cn", "geoip-cn"], rules.Skip(1).Select(r => (string)r!["rule_set"]![0]!));
            Assert.All(rules, r => Assert.Equal("direct", (string)r!["outbound"]!));
            Assert.Equal("proxy", (string)route["final"]!);

            // Global mode ignores the rule files even while they exist.
            Assert.Single(Route(RouteMode.Global)["rules"]!.AsArray());
        }
        finally { Directory.Delete(Paths.SrsDir, true); }
    }
}
