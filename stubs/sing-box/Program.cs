// Stand-in for the sing-box proxy kernel, which no package registry here serves. It is not a
// proxy: it reads the config that QuietTunnel writes, binds every inbound's loopback port, logs
// and closes each connection it accepts, and runs until it is ended. It carries no traffic.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;

if (args.Length != 3 || args[0] != "run" || args[1] != "-c")
{
    Console.Error.WriteLine("usage: sing-box run -c <file>");
    return 1;
}

JsonDocument config;
try { config = JsonDocument.Parse(File.ReadAllText(args[2])); }
catch (JsonException ex)
{
    Console.Error.WriteLine($"FATAL decode config at {args[2]}: {ex.Message}");
    return 1;
}

// Every port is bound before any listens, so a kernel that fails never accepts on one of them.
var listeners = new List<Socket>();
foreach (JsonElement inbound in config.RootElement.GetProperty("inbounds").EnumerateArray())
{
    var endPoint = new IPEndPoint(IPAddress.Parse(inbound.GetProperty("listen").GetString() ?? ""),
                                  inbound.GetProperty("listen_port").GetInt32());
    var socket = new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
    try { socket.Bind(endPoint); }
    catch (SocketException ex)
    {
        Console.Error.WriteLine($"FATAL start inbound {inbound.GetProperty("tag")}: listen tcp {endPoint}: {ex.Message}");
        return 1;
    }
    listeners.Add(socket);
}
foreach (Socket socket in listeners) socket.Listen();
Console.WriteLine("INFO sing-box started");
await Task.WhenAll(listeners.Select(AcceptAsync));
return 0;

static async Task AcceptAsync(Socket listener)
{
    while (true)
    {
        using Socket client = await listener.AcceptAsync();
        Console.WriteLine($"INFO inbound connection from {client.RemoteEndPoint} to {listener.LocalEndPoint}");
    }
}
