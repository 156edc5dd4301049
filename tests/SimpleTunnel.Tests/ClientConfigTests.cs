using SimpleTunnel.Client;
using SimpleTunnel.Shared;

namespace SimpleTunnel.Tests;

public class ClientConfigTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own temp file.
    /// </summary>
    private readonly string _path = Path.GetTempFileName();

    public void Dispose() => File.Delete(_path);

    private static string Ini(string addr, string port, string token, string remotePort) => $"""
        # written by get_ports
        [common]
        server_addr = {addr}
        server_port = {port}
        token = {token}
        tls_enable = true
        tls_skip_verify = false
        use_compression = true

        [plc-1]
        type = tcp
        local_ip = 192.168.1.10
        local_port = 502
        remote_port = {remotePort}
        """;

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void LoadsEncryptedAndPlainFiles(bool encrypted)
    {
        // Every value is encrypted on its own, ports included, to show that decryption comes
        // before port parsing.
        Func<string, string> value = v => encrypted ? ConfigCrypto.Encrypt(v) : v;
        File.WriteAllText(_path, Ini(value("tunnel.example"), value("7000"), value("secret"), value("7001")));

        var config = Program.LoadConfig(_path);

        Assert.Equal(encrypted, Logger.ConfigWasEncrypted);
        Assert.Equal(("tunnel.example", 7000, "secret"), (config.ServerAddress, config.ServerPort, config.Token));
        Assert.True(config.TlsEnable && !config.TlsSkipVerify && config.UseCompression);
        Assert.Equal(Environment.MachineName, config.ClientId);
        var proxy = Assert.Single(config.Proxies);
        Assert.Equal(("plc-1", "192.168.1.10", 502, 7001), (proxy.Name, proxy.LocalIp, proxy.LocalPort, proxy.RemotePort));
    }

    [Fact]
    public async Task StartEndsWithErrorCodeOnMissingFileOrBadValue()
    {
        // A missing file is an IOException, so Main returns 1.
        Assert.Equal(1, await Program.Main(new[] { _path + ".missing" }));

        File.WriteAllText(_path, Ini("tunnel.example", "seventy", "secret", "7001"));
        Assert.Equal(1, await Program.Main(new[] { _path }));

        // The altered tail must make loading fail, which Main reports as exit code 1.
        var tampered = ConfigCrypto.Encrypt("secret")[..^4] + "AAA=";
        File.WriteAllText(_path, Ini("tunnel.example", "7000", tampered, "7001"));
        Assert.Equal(1, await Program.Main(new[] { _path }));
    }
}
