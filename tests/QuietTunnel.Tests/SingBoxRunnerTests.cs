/*
 * Integration tests that run SingBoxRunner against a real kernel process and probe its ports from
 * outside. Free ports are found by binding a listener to port 0 and then releasing it. One test
 * starts the kernel, checks the written config and the SOCKS port, and checks that Stop closes it.
 * The other test holds the HTTP port so the start fails.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using QuietTunnel.Core;
using Xunit;

namespace QuietTunnel.Tests;

/// <summary>
/// Runs the sing-box stand-in that the build puts beside the tests, where Paths.SingBoxExe points.
/// </summary>
[Collection("Output folder")]
public class SingBoxRunnerTests
{
    private static NodeItem Node()
    {
        Assert.True(ShareLinkParser.TryParse("hysteria2://secret@hy.example.com:8443?obfs=salamander&obfs-password=op#HY", out NodeItem? node, out _));
        return node!;
    }

    private static TcpListener Hold()
    {
        // Port 0 lets the system pick a free loopback port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return listener;
    }

    private static int Port(TcpListener listener) => ((IPEndPoint)listener.LocalEndpoint).Port;

    private static async Task AssertRefused(int port)
    {
        using var client = new TcpClient();
        await Assert.ThrowsAnyAsync<SocketException>(() => client.ConnectAsync(IPAddress.Loopback, port));
    }

    [Fact]
    public async Task StartAsync_RunsTheKernelOnTheNodesConfig_AndStopEndsIt()
    {
        TcpListener a = Hold(), b = Hold();
        int socks = Port(a), http = Port(b);
        // Both listeners are released before the start so the kernel can bind these ports.
        a.Stop(); b.Stop();
        NodeItem node = Node();
        var runner = new SingBoxRunner();
        try
        {
            await runner.StartAsync(node, RouteMode.Smart, socks, http);

            Assert.True(runner.IsRunning);
            // The file on disk must equal a fresh Build with the same arguments, so Build output
            // must not vary between calls.
            Assert.Equal(SingBoxConfigBuilder.Build(node, RouteMode.Smart, socks, http), File.ReadAllText(Paths.SingBoxConfigFile));
            using (var client = new TcpClient()) await client.ConnectAsync(IPAddress.Loopback, socks);
        }
        finally { runner.Stop(); }

        Assert.False(runner.IsRunning);
        // A refused connection after Stop shows that the kernel's listener is gone, not just that
        // the runner's flag changed.
        await AssertRefused(socks);
    }

    [Fact]
    public async Task StartAsync_WithTheHttpPortTaken_FailsWithTheKernelsMessage()
    {
        TcpListener free = Hold();
        int socks = Port(free);
        free.Stop();
        using TcpListener held = Hold();
        int http = Port(held);
        var runner = new SingBoxRunner();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => runner.StartAsync(Node(), RouteMode.Global, socks, http));

        // The message is expected to start with sing-box and to name the taken address, which
        // appears in the kernel's failure line.
        Assert.StartsWith("sing-box", ex.Message);
        Assert.Contains($"127.0.0.1:{http}", ex.Message);
        Assert.False(runner.IsRunning);
        // SOCKS is refused too: the kernel binds every port before listening on any, and the
        // runner has stopped it.
        await AssertRefused(socks);
    }
}
