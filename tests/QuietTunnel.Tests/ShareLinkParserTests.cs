/*
 * Tests ShareLinkParser.TryParse across the five protocols and its failure messages. Each test
 * builds a share link and parses it through the Parse helper, which fails the test with the
 * parser's error text if parsing fails. It then compares fields of the resulting NodeItem, often
 * as tuples so one assertion covers several fields. The failing cases check that node is null and
 * that the error contains an expected text.
 */
using System;
using System.Text;
using QuietTunnel.Core;
using Xunit;

namespace QuietTunnel.Tests;

public class ShareLinkParserTests
{
    /// <summary>
    /// Encodes UTF-8 into standard base64 with padding. The SS test trims the padding to check that
    /// unpadded user info still parses.
    /// </summary>
    private static string Base64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    private static NodeItem Parse(string link)
    {
        Assert.True(ShareLinkParser.TryParse(link, out NodeItem? node, out string error), error);
        return node!;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Vmess_IsBase64OrPlainJson_WithNumericOrStringPort(bool base64)
    {
        // The base64 run writes the port as a JSON number and the plain run as a string, so both
        // forms are covered. The aid "2" must still become the int 2.
        string json = "{\"ps\":\"Tokyo\",\"add\":\"vm.example.com\",\"port\":" + (base64 ? "443" : "\"443\"")
                      + ",\"id\":\"uuid-1\",\"aid\":\"2\",\"net\":\"ws\",\"tls\":\"tls\",\"host\":\"cdn.example.com\",\"path\":\"/ws\"}";
        NodeItem n = Parse("vmess://" + (base64 ? Base64(json) : json));

        Assert.Equal(ProtocolKind.VMess, n.Protocol);
        Assert.Equal(("Tokyo", "vm.example.com", 443, "uuid-1", 2), (n.Name, n.Address, n.Port, n.Id, n.AlterId));
        Assert.Equal(("ws", "tls", "cdn.example.com", "/ws"), (n.Network, n.Security, n.Host, n.Path));
    }

    [Fact]
    public void Vless_TakesTheIdAndQuery_AndSniFallsBackToHost()
    {
        // The link has host but no sni, so Sni is expected to be filled from host, and the
        // percent-encoded fragment becomes the name "My Node".
        NodeItem n = Parse("vless://uuid-2@vl.example.com:8443?type=grpc&security=reality&pbk=KEY&sid=ab"
                           + "&flow=xtls-rprx-vision&serviceName=svc&host=front.example.com#My%20Node");

        Assert.Equal(ProtocolKind.VLESS, n.Protocol);
        Assert.Equal(("My Node", "vl.example.com", 8443, "uuid-2", ""), (n.Name, n.Address, n.Port, n.Id, n.Password));
        Assert.Equal(("grpc", "reality", "KEY", "ab", "svc"), (n.Network, n.Security, n.PublicKey, n.ShortId, n.ServiceName));
        Assert.Equal("front.example.com", n.Sni);
        Assert.StartsWith("vless://uuid-2@vl.example.com:8443?type=grpc", n.Raw);
    }

    [Fact]
    public void Trojan_TakesThePassword_AndKeepsItsOwnSni()
    {
        // Here sni wins over host, %40 decodes to @ in the password, and a link with no fragment
        // is named host:port. Network defaults to tcp.
        NodeItem n = Parse("trojan://p%40ss@tr.example.com:443?sni=sni.example.com&host=front.example.com&allowInsecure=1");

        Assert.Equal(ProtocolKind.Trojan, n.Protocol);
        Assert.Equal(("tr.example.com:443", "p@ss", "", "tcp"), (n.Name, n.Password, n.Id, n.Network));
        Assert.Equal("sni.example.com", n.Sni);
        Assert.True(n.AllowInsecure);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Ss_IsBase64UserInfoAtHost_OrAWholeBase64Link(bool userInfoOnly)
    {
        // The first form encodes only method:password before @, unpadded and followed by a plugin
        // query. The second encodes the whole method:password@host:port. The password pa:ss
        // contains a colon, so only the first colon may split the method from the password.
        string link = userInfoOnly
            ? "ss://" + Base64("aes-256-gcm:pa:ss").TrimEnd('=') + "@ss.example.com:8388?plugin=x#Home"
            : "ss://" + Base64("aes-256-gcm:pa:ss@ss.example.com:8388") + "#Home";
        NodeItem n = Parse(link);

        Assert.Equal(ProtocolKind.SS, n.Protocol);
        Assert.Equal(("Home", "ss.example.com", 8388), (n.Name, n.Address, n.Port));
        Assert.Equal(("aes-256-gcm", "pa:ss"), (n.Method, n.Password));
        // The plugin parameter is expected to be dropped from Raw.
        Assert.DoesNotContain("plugin", n.Raw);
    }

    [Fact]
    public void Hysteria2_DefaultsToPort443_AndReadsRangesObfsAndBandwidth()
    {
        // With no port after the host, 443 is expected. In mport, the bad entry x1 is dropped and
        // a single port p becomes p:p. The value downmbps=abc does not parse and leaves 0.
        NodeItem n = Parse("hysteria2://secret@hy.example.com/?obfs=salamander&obfs-password=op"
                           + "&mport=443,20000-30000,x1&upmbps=50&downmbps=abc&sni=s.example.com#HY");

        Assert.Equal(ProtocolKind.Hysteria2, n.Protocol);
        Assert.Equal(("HY", "hy.example.com", 443, "secret"), (n.Name, n.Address, n.Port, n.Password));
        Assert.Equal("443:443,20000:30000", n.ServerPorts);
        Assert.Equal(("salamander", "op"), (n.Obfs, n.ObfsPassword));
        Assert.Equal((50, 0), (n.UpMbps, n.DownMbps));
        Assert.Equal("s.example.com", n.Sni);
    }

    [Fact]
    public void Hysteria2_PortListAfterTheHost_GivesThePortAndTheRanges()
    {
        // Here the port list follows the host: its first entry, 8443, becomes the port, and the
        // whole list becomes ServerPorts.
        NodeItem n = Parse("hysteria2://secret@hy.example.com:8443,20000-30000/?sni=s.example.com");

        Assert.Equal(("hy.example.com", 8443, "8443:8443,20000:30000"), (n.Address, n.Port, n.ServerPorts));
    }

    [Fact]
    public void Hysteria2_TakesThePasswordFromTheQuery_WhenTheLinkHasNoUser()
    {
        // The scheme hy2 is accepted. With no user part, the password comes from auth and Sni
        // falls back to the address.
        NodeItem n = Parse("hy2://hy.example.com:8443?auth=token");

        Assert.Equal(("token", 8443, "hy.example.com"), (n.Password, n.Port, n.Sni));
    }

    [Fact]
    public void Hysteria2_RawReadBack_KeepsThePassword()
    {
        // Parsing Raw again must give the same Raw and password, so a stored link survives being
        // loaded back.
        NodeItem first = Parse("hysteria2://secret@hy.example.com:8443?insecure=1#HY");
        NodeItem again = Parse(first.Raw);

        Assert.Equal("secret", again.Password);
        Assert.Equal(first.Raw, again.Raw);
    }

    [Theory]
    [InlineData("  ", "内容为空")]
    [InlineData("vm.example.com:443", "不是有效的分享链接")]
    [InlineData("hysteria://hy.example.com:443", "暂不支持 Hysteria v1")]
    [InlineData("TUIC://uuid@tu.example.com:443", "暂不支持 tuic 协议")]
    [InlineData("foo://x", "未知协议 foo")]
    [InlineData("vless://uuid@vl.example.com:http", "地址或端口无效")]
    [InlineData("hysteria2://secret@hy.example.com:443?obfs=gost", "不支持的混淆方式 gost")]
    public void BadLinks_FailWithAMessage(string link, string message)
    {
        Assert.False(ShareLinkParser.TryParse(link, out NodeItem? node, out string error));
        Assert.Null(node);
        Assert.Contains(message, error);
    }

    [Fact]
    public void BadVmessJson_FailsWithTheParseError()
    {
        Assert.False(ShareLinkParser.TryParse("vmess://{\"add\":", out NodeItem? node, out string error));
        Assert.Null(node);
        Assert.NotEmpty(error);
    }
}
