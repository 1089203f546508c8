/*
 * Turns a single share link into a NodeItem. TryParse trims the input, splits it at the first
 * "://" into a lower-cased scheme and a body, and hands the body to the parser for that scheme;
 * unsupported or unknown schemes give an error message instead. Each parser removes the "#name"
 * fragment and the "?query" first, then reads the user info before the last '@' and the host and
 * port after it, using the shared helpers for query parsing, host/port splitting, base64 and
 * unescaping. Failure is reported as false plus a message in error, with node left null.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace QuietTunnel.Core;

public static class ShareLinkParser
{
    /// <summary>
    /// Returns true with a filled node, or false with a message in error. Any exception from a
    /// parser, such as a JsonException from malformed vmess JSON, is caught below and its message
    /// becomes the error.
    /// </summary>
    public static bool TryParse(string input, out NodeItem? node, out string error)
    {
        node = null; error = "";
        string s = (input ?? "").Trim();
        if (s.Length == 0) { error = "内容为空"; return false; }
        int idx = s.IndexOf("://", System.StringComparison.Ordinal);
        if (idx <= 0) { error = "不是有效的分享链接"; return false; }
        string scheme = s[..idx].ToLowerInvariant();
        string body = s[(idx + 3)..];
        try
        {
            switch (scheme)
            {
                case "vmess": return ParseVmess(body, out node, out error);
                case "vless": return ParseUri(body, ProtocolKind.VLESS, out node, out error);
                case "trojan": return ParseUri(body, ProtocolKind.Trojan, out node, out error);
                case "ss": return ParseSs(body, out node, out error);
                // hy2 is an alias that goes through the same parser as hysteria2.
                case "hysteria2":
                case "hy2": return ParseHysteria2(body, out node, out error);
                case "hysteria": error = "暂不支持 Hysteria v1，请改用 hysteria2 节点"; return false;
                case "wireguard":
                case "ssr":
                case "tuic": error = "暂不支持 " + scheme + " 协议"; return false;
                default: error = "未知协议 " + scheme; return false;
            }
        }
        catch (System.Exception ex) { error = ex.Message; return false; }
    }

    // ---- vmess: base64 json ----
    private static bool ParseVmess(string body, out NodeItem? node, out string error)
    {
        node = null; error = "";
        string json = body;
        // The body may be base64 of the JSON or the JSON itself. The decoded text is used only
        // when it decodes and starts like a JSON object; otherwise the raw body has to be JSON.
        if (TryBase64(body, out string decoded) && decoded.TrimStart().StartsWith('{'))
            json = decoded;
        if (!json.TrimStart().StartsWith('{')) { error = "vmess 内容无法解码"; return false; }
        // JsonDocument.Parse throws on malformed JSON, and TryParse turns that into the error
        // message. The document is disposed when the method returns.
        using var doc = JsonDocument.Parse(json);
        JsonElement r = doc.RootElement;
        string addr = Str(r, "add");
        if (string.IsNullOrWhiteSpace(addr)) { error = "缺少服务器地址"; return false; }
        // Str returns numeric JSON as text, so the port may be 443 or "443". A missing,
        // non-numeric or non-positive port is rejected.
        if (!int.TryParse(Str(r, "port"), out int port) || port <= 0) { error = "端口无效"; return false; }
        // The name is the first non-empty value of ps, remarks or remark, and host:port when none
        // is set.
        string name = Str(r, "ps", "remarks", "remark");
        if (string.IsNullOrEmpty(name)) name = $"{addr}:{port}";
        string net = Str(r, "net");
        string tls = Str(r, "tls");
        // Only tls and reality are kept, matched in any case and stored in lower case; any other
        // value, including none, leaves security empty.
        string security = tls.Equals("tls", System.StringComparison.OrdinalIgnoreCase) ? "tls"
                          : tls.Equals("reality", System.StringComparison.OrdinalIgnoreCase) ? "reality" : "";
        // A missing net defaults to tcp, and a missing or non-numeric aid defaults to 0; sni falls
        // back to peer. Raw keeps the body as it was received, not the decoded JSON.
        node = new NodeItem
        {
            Raw = "vmess://" + body, Name = DecodeName(name), Address = addr, Port = port,
            Protocol = ProtocolKind.VMess, Id = Str(r, "id"),
            AlterId = int.TryParse(Str(r, "aid"), out int aid) ? aid : 0,
            Network = string.IsNullOrEmpty(net) ? "tcp" : net, Security = security,
            Sni = Str(r, "sni", "peer"), Host = Str(r, "host"), Path = Str(r, "path"),
            ServiceName = Str(r, "path"), Fingerprint = Str(r, "fp"), Alpn = Str(r, "alpn")
        };
        return true;
    }

    // ---- vless / trojan: scheme://ID@host:port?params#name ----
    private static bool ParseUri(string body, ProtocolKind kind, out NodeItem? node, out string error)
    {
        node = null; error = "";
        string name = "";
        // The fragment is cut first, then the query, so a '?' or '@' inside the name is never read
        // as a query or user info. Example: "id@h:443?type=ws&security=tls#My%20Node" gives name
        // "My Node", query "type=ws&security=tls" and body "id@h:443".
        int hash = body.IndexOf('#');
        if (hash >= 0) { name = System.Uri.UnescapeDataString(body[(hash + 1)..]); body = body[..hash]; }
        string query = "";
        int q = body.IndexOf('?');
        if (q >= 0) { query = body[(q + 1)..]; body = body[..q]; }
        // The last '@' is used, so an unescaped '@' inside the user info stays part of it. at <= 0
        // rejects a body with no user info or with empty user info.
        int at = body.LastIndexOf('@');
        if (at <= 0) { error = "链接缺少账号信息"; return false; }
        string userInfo = System.Uri.UnescapeDataString(body[..at]);
        if (!SplitHostPort(body[(at + 1)..], out string host, out int port)) { error = "地址或端口无效"; return false; }
        var p = ParseQuery(query);
        if (string.IsNullOrEmpty(name)) name = $"{host}:{port}";
        // An absent type means tcp, and security=none is stored as empty, the same as no security.
        string network = Param(p, "type");
        if (string.IsNullOrEmpty(network)) network = "tcp";
        string security = Param(p, "security").ToLowerInvariant();
        if (security == "none") security = "";
        // Raw is rebuilt from the scheme name and the parts, and the query is appended only when
        // it produced at least one parameter. Insecure mode is on only when allowInsecure or
        // insecure is exactly "1".
        node = new NodeItem
        {
            Raw = kind.ToString().ToLowerInvariant() + "://" + body + (p.Count > 0 ? "?" + query : "") + (hash >= 0 ? "#" + name : ""),
            Name = name, Address = host, Port = port, Protocol = kind,
            Network = network, Security = security,
            Sni = Param(p, "sni"), Host = Param(p, "host"), Path = Param(p, "path"),
            ServiceName = Param(p, "serviceName"), Flow = Param(p, "flow"), Fingerprint = Param(p, "fp"),
            PublicKey = Param(p, "pbk"), ShortId = Param(p, "sid"), Alpn = Param(p, "alpn"),
            PinnedCert = Param(p, "pcs", "pinnedPeerCertSha256"),
            AllowInsecure = Param(p, "allowInsecure") == "1" || Param(p, "insecure") == "1"
        };
        // The user info becomes Id for VLESS and Password for Trojan.
        if (kind == ProtocolKind.VLESS) node.Id = userInfo;
        else node.Password = userInfo;
        // With no sni parameter, the host parameter, if there is one, is used as the SNI.
        if (string.IsNullOrEmpty(node.Sni)) node.Sni = node.Host;
        return true;
    }

    // ---- ss ----
    private static bool ParseSs(string body, out NodeItem? node, out string error)
    {
        node = null; error = "";
        string name = "";
        int hash = body.IndexOf('#');
        if (hash >= 0) { name = System.Uri.UnescapeDataString(body[(hash + 1)..]); body = body[..hash]; }
        // The query is discarded; only the method, password, host and port are read.
        int q = body.IndexOf('?');
        if (q >= 0) body = body[..q];

        string method, password, host; int port;
        // With an '@' in the body, the form is userinfo@host:port, where userinfo is base64 or
        // percent-encoded method:password. Without an '@', the whole body must be base64 of
        // method:password@host:port.
        int at = body.LastIndexOf('@');
        if (at > 0)
        {
            string userInfo = body[..at];
            string decoded = TryBase64(userInfo, out string d) ? d : System.Uri.UnescapeDataString(userInfo);
            // Splitting at the first colon lets the password contain colons, and colon <= 0
            // rejects an empty method.
            int colon = decoded.IndexOf(':');
            if (colon <= 0) { error = "加密信息格式错误"; return false; }
            method = decoded[..colon]; password = decoded[(colon + 1)..];
            if (!SplitHostPort(body[(at + 1)..], out host, out port)) { error = "地址或端口无效"; return false; }
        }
        else
        {
            if (!TryBase64(body, out string whole)) { error = "ss 链接无法解码"; return false; }
            int at2 = whole.LastIndexOf('@');
            if (at2 <= 0) { error = "ss 链接格式错误"; return false; }
            string userInfo = whole[..at2];
            int colon = userInfo.IndexOf(':');
            if (colon <= 0) { error = "加密信息格式错误"; return false; }
            method = userInfo[..colon]; password = userInfo[(colon + 1)..];
            if (!SplitHostPort(whole[(at2 + 1)..], out host, out port)) { error = "地址或端口无效"; return false; }
        }
        if (string.IsNullOrEmpty(name)) name = $"{host}:{port}";
        // Raw holds the body without its query and fragment, and the network is always tcp.
        node = new NodeItem
        {
            Raw = "ss://" + body, Name = name, Address = host, Port = port,
            Protocol = ProtocolKind.SS, Method = method, Password = password, Network = "tcp"
        };
        return true;
    }

    // ---- hysteria2: hysteria2://password@host:port/?peer=..&insecure=1&obfs=salamander&obfs-password=..#name
    private static bool ParseHysteria2(string body, out NodeItem? node, out string error)
    {
        node = null; error = "";
        string name = "";
        int hash = body.IndexOf('#');
        // Here the name goes through DecodeName, which keeps the raw text if unescaping throws.
        if (hash >= 0) { name = DecodeName(body[(hash + 1)..]); body = body[..hash]; }
        string query = "";
        int q = body.IndexOf('?');
        if (q >= 0) { query = body[(q + 1)..]; body = body[..q]; }
        // Trimming the trailing slash handles the "host:port/?query" form, where a slash comes
        // before the query.
        body = body.Trim().TrimEnd('/');
        // userAndHost keeps the password and address text for Raw before body is cut down to the
        // address.
        string userAndHost = body;

        string password = "";
        // A password before '@' takes priority. When there is none, the query's password, auth or
        // pwd value is used further down.
        int at = body.LastIndexOf('@');
        if (at > 0)
        {
            password = SafeUnescape(body[..at]);
            body = body[(at + 1)..];
        }

        string host; int port = 443;
        string hostPorts = "";
        // Port is optional for hysteria2. If it is missing or unparseable the port falls back to
        // 443, and a bare trailing colon is dropped. A port list such as "443,20000-30000" after
        // the host gives the server ports, and its first port is the port.
        if (!SplitHostPort(body, out host, out port))
        {
            // Example: for "h:443,20000-30000", SplitHostPort fails because the text after the
            // last colon is not a number. The list goes to hostPorts, the host becomes "h" and the
            // port becomes 443. Stripping the brackets also lets an IPv6 host given without a port
            // become a plain host.
            int trailingColon = body.LastIndexOf(':');
            if (trailingColon > 0 && body[(trailingColon + 1)..].Length == 0)
                body = body[..trailingColon];
            else if (trailingColon > 0 && body[(trailingColon + 1)..].IndexOfAny([',', '-']) >= 0)
            {
                hostPorts = body[(trailingColon + 1)..];
                body = body[..trailingColon];
            }
            host = body.Trim('[', ']');
            port = int.TryParse(hostPorts.Split(',', '-')[0], out int first) && first > 0 ? first : 443;
        }
        if (string.IsNullOrWhiteSpace(host)) { error = "缺少服务器地址"; return false; }

        var p = ParseQuery(query);
        if (string.IsNullOrEmpty(password)) password = Param(p, "password", "auth", "pwd");
        if (string.IsNullOrEmpty(name)) name = $"{host}:{port}";
        // sni wins over peer. With neither set, the SNI falls back to the host below.
        string sni = Param(p, "sni", "peer");

        // Network and security are fixed to quic and tls, and insecure accepts 1, true or True. An
        // mport or ports query value takes priority over ports written after the host, and either
        // one goes through NormalizePorts.
        var n = new NodeItem
        {
            Raw = "hysteria2://" + userAndHost + (query.Length > 0 ? "?" + query : "") + (hash >= 0 ? "#" + name : ""),
            Name = name, Address = host, Port = port,
            Protocol = ProtocolKind.Hysteria2,
            Password = password, Network = "quic", Security = "tls",
            Sni = string.IsNullOrEmpty(sni) ? host : sni,
            AllowInsecure = Param(p, "insecure") == "1" || Param(p, "insecure") == "true" || Param(p, "insecure") == "True",
            Alpn = Param(p, "alpn"),
            Obfs = Param(p, "obfs"), ObfsPassword = Param(p, "obfs-password", "obfsPassword", "op"),
            ServerPorts = NormalizePorts(Param(p, "mport", "ports") is { Length: > 0 } mport ? mport : hostPorts),
            PinSha256 = Param(p, "pinSHA256", "pinsha256", "pcs"),
        };
        if (!string.IsNullOrEmpty(n.Obfs) && !n.Obfs.Equals("salamander", System.StringComparison.OrdinalIgnoreCase))
        { error = "不支持的混淆方式 " + n.Obfs; return false; }

        // 带宽提示（可选）
        // Missing, non-numeric or non-positive values become 0, which the config builder treats as
        // "not set".
        n.UpMbps = ParseInt(Param(p, "upmbps", "up", "up_mbps"));
        n.DownMbps = ParseInt(Param(p, "downmbps", "down", "down_mbps"));

        node = n;
        return true;
    }

    /// <summary>
    /// Turns a comma list of ports and dash ranges into colon ranges, so "443, 20000-30000,x"
    /// becomes "443:443,20000:30000". A segment containing anything other than digits and
    /// separators is dropped, and a single port p becomes the range p:p.
    /// </summary>
    private static string NormalizePorts(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return "";
        var parts = new List<string>();
        foreach (string seg in raw.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string p = seg.Trim().Replace('-', ':');
            if (p.Length > 0 && System.Linq.Enumerable.All(p, ch => char.IsDigit(ch) || ch == ':'))
            {
                if (!p.Contains(':')) p += ":" + p;
                parts.Add(p);
            }
        }
        return string.Join(",", parts);
    }
    private static int ParseInt(string s) => int.TryParse(s, out int v) && v > 0 ? v : 0;

    // ---------------- helpers ----------------
    private static string SafeUnescape(string s)
    {
        // Returns the input unchanged if unescaping throws.
        try { return System.Uri.UnescapeDataString(s); } catch { return s; }
    }
    /// <summary>
    /// Works like SafeUnescape, but a null or empty name gives an empty string.
    /// </summary>
    private static string DecodeName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        try { return System.Uri.UnescapeDataString(name); } catch { return name; }
    }
    private static Dictionary<string, string> ParseQuery(string query)
    {
        // Keys are matched ignoring case, so SNI and sni are the same parameter, and a repeated
        // key keeps its last value. Uri.UnescapeDataString decodes %XX escapes but leaves '+'
        // unchanged.
        var dict = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
        foreach (string part in query.Split('&', System.StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = part.IndexOf('=');
            // A key without '=' gets an empty value, which Param treats the same as an absent key.
            if (eq < 0) { dict[System.Uri.UnescapeDataString(part)] = ""; continue; }
            string k = System.Uri.UnescapeDataString(part[..eq]);
            string v = System.Uri.UnescapeDataString(part[(eq + 1)..]);
            dict[k] = v;
        }
        return dict;
    }
    private static bool SplitHostPort(string hp, out string host, out int port)
    {
        host = ""; port = 0;
        hp = hp.Trim().TrimEnd('/');
        // A bracketed IPv6 address must be followed by :port. For example, "[::1]:443" gives host
        // "::1" and port 443.
        if (hp.StartsWith('['))
        {
            int rb = hp.IndexOf(']');
            if (rb < 0) return false;
            host = hp[1..rb];
            string rest = hp[(rb + 1)..];
            if (rest.StartsWith(':') && int.TryParse(rest[1..], out port) && port > 0) return true;
            return false;
        }
        // Otherwise the last colon separates host and port, so "h:8443/" gives h and 8443 once the
        // slash is trimmed. A missing colon, an empty host, a non-numeric port or a port of zero
        // or less all return false.
        int c = hp.LastIndexOf(':');
        if (c <= 0) return false;
        host = hp[..c];
        if (!int.TryParse(hp[(c + 1)..], out port) || port <= 0) return false;
        return host.Length > 0;
    }

    public static bool TryBase64(string s, out string result)
    {
        result = "";
        if (string.IsNullOrWhiteSpace(s)) return false;
        // URL-safe base64 is mapped to the standard alphabet and missing padding is restored: a
        // 6-character input gets "==" and a 7-character input gets "=". A length of 4n+1 can never
        // be valid base64.
        s = s.Trim().Replace('-', '+').Replace('_', '/');
        int mod = s.Length % 4;
        if (mod == 2) s += "=="; else if (mod == 3) s += "="; else if (mod == 1) return false;
        try
        {
            // A decode failure returns false. Bytes that are not valid UTF-8 become replacement
            // characters instead of causing a failure.
            var bytes = System.Convert.FromBase64String(s);
            result = System.Text.Encoding.UTF8.GetString(bytes);
            return true;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the first key whose value is a non-empty string or a number. Numbers are returned as
    /// their JSON text, so "port": 443 and "port": "443" both work.
    /// </summary>
    private static string Str(JsonElement r, params string[] keys)
    {
        foreach (string k in keys)
            if (r.TryGetProperty(k, out JsonElement e))
            {
                if (e.ValueKind == JsonValueKind.String && e.GetString() is { Length: > 0 } v) return v;
                if (e.ValueKind == JsonValueKind.Number) return e.ToString();
            }
        return "";
    }
    private static string Param(Dictionary<string, string> p, params string[] keys)
    {
        // Keys are tried in order, so earlier names take priority, and an empty value counts as
        // missing.
        foreach (string k in keys)
            if (p.TryGetValue(k, out string? v) && !string.IsNullOrEmpty(v)) return v;
        return "";
    }
}
