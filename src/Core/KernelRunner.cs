using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace QuietTunnel.Core;

/// <summary>
/// Runs one proxy kernel process: writes its config, starts it with its output in the log file,
/// and waits until it accepts connections on the SOCKS port.
/// </summary>
public abstract class KernelRunner
{
    private Process? _process;
    private StreamWriter? _log;

    public abstract string DisplayName { get; }
    protected abstract string ExePath { get; }
    protected abstract string ConfigPath { get; }
    protected abstract string LogPath { get; }
    protected abstract string BuildArguments();
    protected abstract string BuildConfig(NodeItem node, RouteMode mode, int socksPort, int httpPort);
    protected virtual int ReadyTimeoutMs => 5000;
    protected virtual string? TranslateError(string raw) => null;

    public bool IsRunning => _process is { HasExited: false };

    public async Task StartAsync(NodeItem node, RouteMode mode, int socksPort, int httpPort)
    {
        Stop();
        if (!File.Exists(ExePath)) throw new InvalidOperationException($"找不到内核程序 {ExePath}");
        File.WriteAllText(ConfigPath, BuildConfig(node, mode, socksPort, httpPort));

        var log = new StreamWriter(LogPath, false) { AutoFlush = true };
        var process = new Process
        {
            StartInfo = new ProcessStartInfo(ExePath, BuildArguments())
            {
                UseShellExecute = false, CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(ExePath) ?? "",
                RedirectStandardOutput = true, RedirectStandardError = true
            }
        };
        DataReceivedEventHandler write = (_, e) => { if (e.Data != null) lock (log) log.WriteLine(e.Data); };
        process.OutputDataReceived += write;
        process.ErrorDataReceived += write;
        _log = log;
        process.Start();
        _process = process;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        long deadline = Environment.TickCount64 + ReadyTimeoutMs;
        while (!process.HasExited && Environment.TickCount64 < deadline)
        {
            if (await AcceptsAsync(socksPort)) return;
            await Task.Delay(100);
        }
        Stop();
        string text = File.ReadAllText(LogPath);
        string[] lines = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        string last = lines.Length > 0 ? lines[^1] : "";
        throw new InvalidOperationException(TranslateError(text) ?? $"{DisplayName} 启动失败：{last}");
    }

    /// <summary>
    /// Ends the kernel and its child processes. Does nothing when no kernel runs.
    /// </summary>
    public void Stop()
    {
        if (_process != null)
        {
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            // Waiting without a timeout also waits for the last output lines to reach the log.
            _process.WaitForExit();
            _process.Dispose();
            _process = null;
        }
        // The log is closed even when the kernel failed to start, so the next start can open it.
        _log?.Dispose();
        _log = null;
    }

    private static async Task<bool> AcceptsAsync(int port)
    {
        try
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException) { return false; }
    }
}
