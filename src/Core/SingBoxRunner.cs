/*
 * Runs sing-box as a KernelRunner, supplying the base class with the executable, config and log
 * paths from Paths, the command-line arguments, the config text built by SingBoxConfigBuilder and
 * a ready timeout. TranslateError maps known kernel error text to a user message and returns null
 * otherwise.
 */
namespace QuietTunnel.Core;

public sealed class SingBoxRunner : KernelRunner
{
    public override string DisplayName => "sing-box";
    protected override string ExePath => Paths.SingBoxExe;
    protected override string ConfigPath => Paths.SingBoxConfigFile;
    protected override string LogPath => Paths.SingBoxLogFile;
    /// <summary>
    /// The config path is quoted so that a path containing spaces stays one argument.
    /// </summary>
    protected override string BuildArguments() => $"run -c \"{Paths.SingBoxConfigFile}\"";
    protected override string BuildConfig(NodeItem node, RouteMode mode, int socksPort, int httpPort) =>
        SingBoxConfigBuilder.Build(node, mode, socksPort, httpPort);
    protected override int ReadyTimeoutMs => 9000;
    /// <summary>
    /// The checks are case-sensitive substring tests made in this order, and the first match wins.
    /// </summary>
    protected override string? TranslateError(string raw)
    {
        if (raw.Contains("certificate") && raw.Contains("x509"))
            return "节点证书校验失败：服务器证书不受信任。请在链接中保留 insecure=1 或 pinSHA256 指纹后重试。";
        if (raw.Contains("password") && raw.Contains("incorrect"))
            return "认证失败：密码或用户信息不正确。";
        if (raw.Contains("decode config") || raw.Contains("unknown field"))
            return "节点参数无法被内核识别，请检查链接格式。";
        return null;
    }
}
