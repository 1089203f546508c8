using System.Text.Json.Nodes;

namespace QuietTunnel.Core;

public static class SingBoxConfigBuilder
{
    public static string Build(NodeItem n, RouteMode mode, int socksPort, int httpPort)
    {
        var root = new JsonObject
        {
            ["log"] = new JsonObject { ["level"] = "warn", ["timestamp"] = true },
            ["inbounds"] = new JsonArray
            {
                new JsonObject
                {
                    ["type"] = "socks", ["tag"] = "socks-in",
                    ["listen"] = "127.0.0.1", ["listen_port"] = socksPort
                },
                new JsonObject
                {
                    ["type"] = "http", ["tag"] = "http-in",
                    ["listen"] = "127.0.0.1", ["listen_port"] = httpPort
                }
            },
            ["outbounds"] = new JsonArray
            {
                BuildHysteria2(n),
                new JsonObject { ["type"] = "direct", ["tag"] = "direct" },
                new JsonObject { ["type"] = "block", ["tag"] = "block" }
            },
            ["route"] = BuildRoute(mode)
        };
        return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    private static JsonObject BuildHysteria2(NodeItem n)
    {
        var o = new JsonObject
        {
            ["type"] = "hysteria2", ["tag"] = "proxy",
            ["server"] = n.Address, ["server_port"] = n.Port,
            ["password"] = n.Password,
        };
        // ServerPorts holds the comma list made by the parser, such as "443:443,20000:30000". Each
        // entry becomes one string in server_ports, and an empty list adds nothing.
        if (!string.IsNullOrWhiteSpace(n.ServerPorts))
        {
            var arr = new JsonArray();
            foreach (string rg in n.ServerPorts.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
                arr.Add(rg.Trim());
            if (arr.Count > 0) o["server_ports"] = arr;
        }
        // Bandwidth values of 0 mean not set and leave these keys out.
        if (n.UpMbps > 0) o["up_mbps"] = n.UpMbps;
        if (n.DownMbps > 0) o["down_mbps"] = n.DownMbps;

        // server_name falls back to the server address when the node has no SNI.
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["server_name"] = string.IsNullOrEmpty(n.Sni) ? n.Address : n.Sni,
            ["insecure"] = n.AllowInsecure,
        };
        // ALPN defaults to h3. A non-empty comma list on the node replaces it entirely, so "h3,h2"
        // gives ["h3","h2"].
        var alpn = new JsonArray { "h3" };
        if (!string.IsNullOrWhiteSpace(n.Alpn))
        {
            var list = new JsonArray();
            foreach (string a in n.Alpn.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
                list.Add(a.Trim());
            if (list.Count > 0) alpn = list;
        }
        tls["alpn"] = alpn;
        // A pinned hash is written as a one-element array.
        if (!string.IsNullOrWhiteSpace(n.PinSha256))
            tls["certificate_public_key_sha256"] = new JsonArray(n.PinSha256.Trim());
        o["tls"] = tls;

        // The obfs type is lower-cased because the parser accepts salamander in any case.
        if (!string.IsNullOrWhiteSpace(n.Obfs))
        {
            o["obfs"] = new JsonObject
            {
                ["type"] = n.Obfs.ToLowerInvariant(),
                ["password"] = n.ObfsPassword,
            };
        }
        return o;
    }

    private static JsonObject BuildRoute(RouteMode mode)
    {
        var route = new JsonObject();
        // Private IP addresses always go direct, and this rule comes first.
        var rules = new JsonArray
        {
            new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" }
        };

        // In any other mode only the private rule exists, so all other traffic goes to final.
        if (mode == RouteMode.Smart)
        {
            var setTags = new JsonArray();
            var sets = new JsonArray();
            // Adds a local binary rule set only when its file exists under Paths.SrsDir, so a
            // missing file removes its rule instead of referencing a file that is not there.
            void AddSet(string tag, string file)
            {
                string path = System.IO.Path.Combine(Paths.SrsDir, file);
                if (!System.IO.File.Exists(path)) return;
                sets.Add(new JsonObject
                {
                    ["type"] = "local", ["tag"] = tag, ["format"] = "binary", ["path"] = path
                });
                setTags.Add(tag);
            }
            AddSet("geosite-private", "geosite-private.srs");
            AddSet("geosite-cn", "geosite-cn.srs");
            // Both geosite sets share one direct rule; if neither file is present, no rule is
            // added.
            if (setTags.Count > 0)
                rules.Add(new JsonObject { ["rule_set"] = setTags.DeepClone(), ["outbound"] = "direct" });

            string geoip = System.IO.Path.Combine(Paths.SrsDir, "geoip-cn.srs");
            if (System.IO.File.Exists(geoip))
            {
                sets.Add(new JsonObject
                {
                    ["type"] = "local", ["tag"] = "geoip-cn", ["format"] = "binary", ["path"] = geoip
                });
                rules.Add(new JsonObject { ["rule_set"] = new JsonArray("geoip-cn"), ["outbound"] = "direct" });
            }
            // route.rule_set is written only when at least one file was found.
            if (sets.Count > 0) route["rule_set"] = sets;
        }

        route["rules"] = rules;
        route["final"] = "proxy";
        return route;
    }
}
