using System.Net;
using System.Net.Sockets;
using SimpleTunnel.Client;
using SimpleTunnel.TunnelServer;

namespace SimpleTunnel.Tests;

/// <summary>
/// The client as its start builds it (frpc.ini through Program.LoadConfig, then TunnelClient)
/// against the stand-in server, on loopback ports picked free for each test.
/// </summary>
public class TunnelTests : IDisposable
{
    private readonly CancellationTokenSource _cts = new(TimeSpan.FromSeconds(60));
    private readonly StringWriter _log = new();
    private readonly TextWriter _syncLog;
    private readonly TextWriter _console = Console.Out;
    private readonly string _ini = Path.GetTempFileName();
    private readonly int _serverPort = FreePort();
    private readonly int _remotePort = FreePort();

    public TunnelTests()
    {
        // The client logs from several tasks, so writes go through a synchronized wrapper, and Log
        // locks the same wrapper to read.
        _syncLog = TextWriter.Synchronized(_log);
        Console.SetOut(_syncLog);
    }

    public void Dispose()
    {
        _cts.Cancel();
        Console.SetOut(_console);
        File.Delete(_ini);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private (TunnelClient Client, Task Run) StartTunnel(string serverToken, string clientToken, int localPort, bool secure)
    {
        // The server is not awaited; it runs until _cts is cancelled.
        _ = new StandInServer(_serverPort, serverToken, tls: secure).RunAsync(_cts.Token);
        // One flag turns on both TLS and LZ4, so the secure test covers both layers.
        File.WriteAllText(_ini, $"""
            [common]
            server_addr = 127.0.0.1
            server_port = {_serverPort}
            token = {clientToken}
            tls_enable = {(secure ? "true" : "false")}
            tls_skip_verify = true
            use_compression = {(secure ? "true" : "false")}

            [echo]
            type = tcp
            local_ip = 127.0.0.1
            local_port = {localPort}
            remote_port = {_remotePort}
            """);
        var config = Program.LoadConfig(_ini);
        // A one-second retry lets repeated attempts appear well within the 60-second cap.
        config.ReconnectDelaySeconds = 1;
        var client = new TunnelClient(config);
        return (client, client.RunAsync(_cts.Token));
    }

    private string Log()
    {
        lock (_syncLog) return _log.ToString();
    }

    private async Task WaitForLogAsync(string text, int times = 1)
    {
        // Split yields one more piece than there are matches; "a X b X" split on "X" gives 3
        // pieces, so 2 matches.
        while (Log().Split(text).Length - 1 < times)
            await Task.Delay(50, _cts.Token);
    }

    private static async Task EchoAsync(TcpListener listener, CancellationToken ct)
    {
        while (true)
        {
            var client = await listener.AcceptTcpClientAsync(ct);
            // Not awaited, so the loop can accept the next connection while this one echoes.
            _ = client.GetStream().CopyToAsync(client.GetStream(), ct);
        }
    }

    [Fact]
    public async Task VisitorBytesAreEchoedThroughTlsAndLz4_AndStopEndsRun()
    {
        var echo = new TcpListener(IPAddress.Loopback, 0);
        echo.Start();
        _ = EchoAsync(echo, _cts.Token);
        var (client, run) = StartTunnel("secret", "secret", ((IPEndPoint)echo.LocalEndpoint).Port, secure: true);
        // The remote port only listens after registration, so the visitor must wait for it.
        await WaitForLogAsync("'echo' registered");

        using (var visitor = new TcpClient())
        {
            await visitor.ConnectAsync(IPAddress.Loopback, _remotePort, _cts.Token);
            var sent = Enumerable.Range(0, 3000).Select(i => (byte)(i % 7)).ToArray();
            await visitor.GetStream().WriteAsync(sent, _cts.Token);
            var received = new byte[sent.Length];
            await visitor.GetStream().ReadExactlyAsync(received, _cts.Token);
            Assert.Equal(sent, received);
        }
        // This log line shows the data channel went through LZ4, not only the plain path.
        Assert.Contains("Data channel established (LZ4)", Log());

        client.Stop();
        // Throws a TimeoutException if Stop does not end RunAsync within five seconds.
        await run.WaitAsync(TimeSpan.FromSeconds(5));
        echo.Stop();
    }

    [Fact]
    public async Task RefusedTokenRegistersNothingAndIsRetried()
    {
        StartTunnel("secret", "wrong", FreePort(), secure: false);

        // A second failure shows the client retries after being refused.
        await WaitForLogAsync("Authentication FAILED", times: 2);
        Assert.Contains("Invalid token", Log());
        Assert.DoesNotContain("registered", Log());
        // Nothing was registered, so the remote port must refuse connections.
        await Assert.ThrowsAsync<SocketException>(() => new TcpClient().ConnectAsync(IPAddress.Loopback, _remotePort));
    }

    [Fact]
    public async Task RefusedRegistrationShowsServerError()
    {
        // Holding the remote port makes the server refuse the registration.
        var taken = new TcpListener(IPAddress.Loopback, _remotePort);
        taken.Start();
        StartTunnel("secret", "secret", FreePort(), secure: false);

        await WaitForLogAsync("No proxies were registered successfully!");
        Assert.Contains($"Port {_remotePort} is not available", Log());
        // The refused session's control connection is closed before the next attempt.
        await WaitForLogAsync("disconnected");
        taken.Stop();
    }
}
