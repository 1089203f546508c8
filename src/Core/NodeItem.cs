/*
 * Describes one server that has been read from a share link, plus the enums for its protocol and
 * for the route mode. Its string fields start empty rather than null.
 */
namespace QuietTunnel.Core;

public enum ProtocolKind { VMess, VLESS, Trojan, SS, Hysteria2 }

/// <summary>
/// The numbers are explicit because MainWindow stores the mode in AppState as an int and casts it
/// back. Renumbering would change what saved state means.
/// </summary>
public enum RouteMode { Global = 0, Smart = 1 }

/// <summary>
/// One server, as ShareLinkParser reads it from a share link. Raw is the link it was read from.
/// </summary>
public sealed class NodeItem
{
    /// <summary>
    /// MainWindow treats Raw as the node's identity: state stores it, and imports and the selection
    /// are matched against it. The tests show Raw can differ from the input link, for example when
    /// an ss plugin is dropped.
    /// </summary>
    public string Raw { get; set; } = "";
    public string Name { get; set; } = "";
    public string Address { get; set; } = "";
    public int Port { get; set; }
    public ProtocolKind Protocol { get; set; }
    public string Id { get; set; } = "";
    public int AlterId { get; set; }
    public string Network { get; set; } = "";
    public string Security { get; set; } = "";
    public string Sni { get; set; } = "";
    public string Host { get; set; } = "";
    public string Path { get; set; } = "";
    public string ServiceName { get; set; } = "";
    public string Flow { get; set; } = "";
    public string Fingerprint { get; set; } = "";
    public string PublicKey { get; set; } = "";
    public string ShortId { get; set; } = "";
    public string Alpn { get; set; } = "";
    public string PinnedCert { get; set; } = "";
    public bool AllowInsecure { get; set; }
    public string Password { get; set; } = "";
    public string Method { get; set; } = "";
    public string Obfs { get; set; } = "";
    public string ObfsPassword { get; set; } = "";
    /// <summary>
    /// Hysteria2 port ranges, held as comma-separated start:end pairs. In the tests,
    /// 443,20000-30000 becomes 443:443,20000:30000.
    /// </summary>
    public string ServerPorts { get; set; } = "";
    public string PinSha256 { get; set; } = "";
    public int UpMbps { get; set; }
    public int DownMbps { get; set; }
}
