// STAND-IN: the tunnel server is not part of these sources and can't be had here. This plays its
// side of the protocol on loopback, with real sockets, so that TunnelClient can run against it:
// dotnet run --project stubs/TunnelServer -- --port <control port> --token <token> [--tls]
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SimpleTunnel.Shared;

namespace SimpleTunnel.TunnelServer;

public class StandInServer
{
    private readonly int _port;
    private readonly string _token;
    private readonly X509Certificate2? _certificate;
    private readonly ConcurrentDictionary<string, TcpClient> _waitingVisitors = new();

    public StandInServer(int port, string token, bool tls)
    {
        _port = port;
        _token = token;
        _certificate = tls ? CreateSelfSignedCertificate() : null;
    }

    public static async Task<int> Main(string[] args)
    {
        int port = 0;
        string? token = null;
        bool tls = false;
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) int.TryParse(args[++i], out port);
            else if (args[i] == "--token" && i + 1 < args.Length) token = args[++i];
            else if (args[i] == "--tls") tls = true;
        }
        if (port is <= 0 or > 65535 || token == null)
        {
            Console.Error.WriteLine("Usage: TunnelServer --port <control port> --token <token> [--tls]");
            return 1;
        }

        using var cts = new CancellationTokenSource();
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            cts.Cancel();
        };
        await new StandInServer(port, token, tls).RunAsync(cts.Token);
        return 0;
    }

    /// <summary>
    /// Accepts connections until ct is cancelled, then closes every connection and proxy port.
    /// </summary>
    public async Task RunAsync(CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Loopback, _port);
        listener.Start();
        Logger.Info("Server", $"Listening on {IPAddress.Loopback}:{_port}{(_certificate != null ? " with TLS" : "")}");
        try
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync(ct);
                _ = HandleConnectionAsync(client, ct);
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Info("Server", "Stopped");
        }
        finally
        {
            listener.Stop();
        }
    }

    private static X509Certificate2 CreateSelfSignedCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=SimpleTunnel stand-in server", key, HashAlgorithmName.SHA256);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
    }

    /// <summary>
    /// Magic bytes, then TLS when enabled, then the first message says what the connection is.
    /// </summary>
    private async Task HandleConnectionAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                var magic = new byte[ProtocolConstants.MagicBytes.Length];
                await stream.ReadExactlyAsync(magic, ct);
                if (!magic.SequenceEqual(ProtocolConstants.MagicBytes))
                {
                    Logger.Warning("Server", "Connection without magic bytes closed");
                    return;
                }

                if (_certificate != null)
                {
                    var ssl = new SslStream(stream);
                    await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, ct);
                    stream = ssl;
                }

                switch (await Protocol.ReadMessageAsync(stream, ct))
                {
                    case AuthMessage auth:
                        await HandleControlAsync(stream, auth, ct);
                        break;
                    case DataConnectMessage data:
                        await HandleDataAsync(stream, data, ct);
                        break;
                    case var other:
                        Logger.Warning("Server", $"Unexpected first message: {other?.GetType().Name ?? "none"}");
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Debug("Server", $"Connection ended: {ex.Message}");
            }
        }
    }

    private async Task HandleControlAsync(Stream stream, AuthMessage auth, CancellationToken ct)
    {
        if (auth.Token != _token)
        {
            Logger.Warning("Auth", $"Client '{auth.ClientId}' refused: invalid token");
            await Protocol.WriteMessageAsync(stream, new AuthResponseMessage { Error = "Invalid token" }, ct);
            return;
        }
        Logger.Success("Auth", $"Client '{auth.ClientId}' authenticated");
        await Protocol.WriteMessageAsync(stream, new AuthResponseMessage { Success = true }, ct);

        var writeLock = new SemaphoreSlim(1, 1);
        async Task SendAsync(Message message)
        {
            await writeLock.WaitAsync(ct);
            try { await Protocol.WriteMessageAsync(stream, message, ct); }
            finally { writeLock.Release(); }
        }

        var proxyListeners = new List<TcpListener>();
        try
        {
            while (await Protocol.ReadMessageAsync(stream, ct) is { } message)
            {
                switch (message)
                {
                    case RegisterProxyMessage register:
                        var listener = new TcpListener(IPAddress.Loopback, register.RemotePort);
                        try
                        {
                            listener.Start();
                        }
                        catch (SocketException ex)
                        {
                            Logger.Warning("Proxy", $"'{register.ProxyName}' refused: port {register.RemotePort} is taken");
                            await SendAsync(new RegisterProxyResponseMessage
                            {
                                ProxyName = register.ProxyName,
                                Error = $"Port {register.RemotePort} is not available: {ex.Message}"
                            });
                            break;
                        }
                        proxyListeners.Add(listener);
                        _ = AcceptVisitorsAsync(listener, register.ProxyName, SendAsync, ct);
                        Logger.Success("Proxy", $"'{register.ProxyName}' listening on port {register.RemotePort}");
                        await SendAsync(new RegisterProxyResponseMessage { Success = true, ProxyName = register.ProxyName });
                        break;
                    case HeartbeatMessage:
                        await SendAsync(new HeartbeatAckMessage());
                        break;
                    default:
                        Logger.Warning("Server", $"Unexpected message: {message.GetType().Name}");
                        break;
                }
            }
            Logger.Info("Server", $"Client '{auth.ClientId}' disconnected");
        }
        finally
        {
            foreach (var listener in proxyListeners) listener.Stop();
        }
    }

    /// <summary>
    /// Each visitor waits for the client's data channel under a new ConnectionId, for 30s at most.
    /// </summary>
    private async Task AcceptVisitorsAsync(TcpListener listener, string proxyName, Func<Message, Task> sendAsync, CancellationToken ct)
    {
        try
        {
            while (true)
            {
                var visitor = await listener.AcceptTcpClientAsync(ct);
                var connectionId = Guid.NewGuid().ToString("N")[..12];
                _waitingVisitors[connectionId] = visitor;
                Logger.Info("Visitor", $"[{connectionId}] New visitor on '{proxyName}'");
                _ = Task.Delay(TimeSpan.FromSeconds(30), CancellationToken.None).ContinueWith(_ =>
                {
                    if (_waitingVisitors.TryRemove(connectionId, out var stale)) stale.Close();
                });
                await sendAsync(new NewConnectionMessage { ConnectionId = connectionId, ProxyName = proxyName });
            }
        }
        catch (Exception ex)
        {
            // The listener stops when its control connection ends.
            Logger.Debug("Proxy", $"'{proxyName}' no longer accepting: {ex.Message}");
        }
    }

    private async Task HandleDataAsync(Stream stream, DataConnectMessage data, CancellationToken ct)
    {
        if (!_waitingVisitors.TryRemove(data.ConnectionId, out var visitor))
        {
            Logger.Warning("Relay", $"[{data.ConnectionId}] No visitor waiting");
            await Protocol.WriteMessageAsync(stream, new DataConnectResponseMessage(), ct);
            return;
        }

        using (visitor)
        {
            await Protocol.WriteMessageAsync(stream, new DataConnectResponseMessage { Success = true, UseCompression = data.UseCompression }, ct);
            var dataStream = data.UseCompression ? new LZ4BidirectionalStream(stream, createAsServer: true) : stream;
            Logger.Success("Relay", $"[{data.ConnectionId}] Data channel from '{data.ClientId}'{(data.UseCompression ? " (LZ4)" : "")}");
            var stopwatch = Stopwatch.StartNew();
            var stats = await TcpRelay.RelayWithStatsAsync(visitor.GetStream(), dataStream, ct);
            Logger.ConnectionStats(data.ConnectionId, stats.BytesFromAToB, stats.BytesFromBToA, stopwatch.Elapsed);
        }
    }
}
