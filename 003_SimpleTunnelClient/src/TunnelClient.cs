/*
 * Keeps a reverse tunnel open from this machine to a tunnel server and carries visitor traffic to
 * local services. RunAsync loops over ConnectAndRunAsync and waits with jittered, doubling backoff
 * between attempts. Each attempt resolves the host, connects, sends the magic bytes, optionally
 * wraps the stream in TLS, authenticates, registers every configured proxy, and then starts the
 * heartbeat and watchdog tasks next to the message loop. All three share one per-session
 * cancellation source, so any of them can end the session and send control back to RunAsync. For
 * each NewConnectionMessage a separate task opens a local socket and a new data channel to the
 * server, then relays bytes between the two.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using SimpleTunnel.Shared;

namespace SimpleTunnel.Client;

/// <summary>
/// Client-side tunnel manager with TLS and connection watchdog support
/// </summary>
public class TunnelClient
{
    /// <summary>
    /// Read-only settings; ServerAddress and ServerPort are used for both the control connection
    /// and every data channel.
    /// </summary>
    private readonly ClientConfig _config;
    /// <summary>
    /// Control-connection objects for the current session. CloseControlConnection closes them and
    /// sets them to null before the next attempt opens new ones.
    /// </summary>
    private TcpClient? _controlClient;
    private Stream? _controlStream;
    /// <summary>
    /// When TLS is on, this is the same object as _controlStream.
    /// </summary>
    private SslStream? _sslStream;
    /// <summary>
    /// Linked to the token passed to RunAsync so Stop can cancel the whole client. Each session
    /// token is in turn linked to this token.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// A fresh source is created for each authenticated session. The heartbeat and watchdog cancel
    /// it to end the current message loop without stopping the client.
    /// </summary>
    private CancellationTokenSource? _sessionCts;  // Per-session cancellation for reconnects
    /// <summary>
    /// Allows one writer at a time on the control stream. The heartbeat writes through
    /// SendMessageAsync while the message loop reads.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);
    /// <summary>
    /// Current backoff in seconds. It doubles after each wait up to ReconnectMaxDelaySeconds and is
    /// reset to ReconnectDelaySeconds after a successful authentication.
    /// </summary>
    private int _reconnectDelay;
    /// <summary>
    /// Supplies the ±20% spread added to each reconnect delay.
    /// </summary>
    private readonly Random _jitterRandom = new();

    // Performance tracking
    private int _connectionAttempt;
    /// <summary>
    /// Set at each successful authentication. Stop uses the default value to tell whether any
    /// session ever started.
    /// </summary>
    private DateTime _connectedSince;
    /// <summary>
    /// Starts at authentication time, so the first heartbeat check measures from login rather than
    /// from the last ack.
    /// </summary>
    private DateTime _lastHeartbeatAck;
    private long _totalBytesSent;
    private long _totalBytesReceived;
    /// <summary>
    /// Changed with Interlocked because relay tasks update it concurrently. It is raised in the
    /// message loop and lowered when each relay task ends.
    /// </summary>
    private int _activeConnections;
    private int _totalConnections;
    private int _failedConnections;
    /// <summary>
    /// Shared stop flag read by the message, heartbeat and watchdog loops. Heartbeat failures and
    /// Stop set it to false.
    /// </summary>
    private bool _isConnected;

    public TunnelClient(ClientConfig config)
    {
        _config = config;
        // Backoff starts from the configured initial delay.
        _reconnectDelay = config.ReconnectDelaySeconds;
    }

    #region TLS Methods

    /// <summary>
    /// Validate server certificate - accepts self-signed certs when skipVerify is true
    /// </summary>
    private bool ValidateServerCertificate(
        object sender,
        X509Certificate? certificate,
        X509Chain? chain,
        SslPolicyErrors sslPolicyErrors)
    {
        // Log certificate details for debugging
        if (certificate != null)
        {
            // The callback may receive a plain X509Certificate. Converting it to X509Certificate2
            // gives access to NotBefore, NotAfter and Thumbprint for logging.
            var cert2 = certificate as X509Certificate2 ?? new X509Certificate2(certificate);
            Logger.Debug("TLS", $"Server certificate: Subject={cert2.Subject}");
            Logger.Debug("TLS", $"Server certificate: Issuer={cert2.Issuer}");
            Logger.Debug("TLS", $"Server certificate: Valid from {cert2.NotBefore:yyyy-MM-dd} to {cert2.NotAfter:yyyy-MM-dd}");
            Logger.Debug("TLS", $"Server certificate: Thumbprint={cert2.Thumbprint}");
        }

        // Problems are always logged as a warning first, even when TlsSkipVerify will accept the
        // certificate anyway.
        if (sslPolicyErrors != SslPolicyErrors.None)
        {
            Logger.Warning("TLS", $"Certificate validation issues: {sslPolicyErrors}");
        }

        // If skip verify is enabled, accept any certificate
        if (_config.TlsSkipVerify)
        {
            if (sslPolicyErrors != SslPolicyErrors.None)
            {
                Logger.Info("TLS", "Certificate validation skipped (tls_skip_verify=true)");
            }
            // With TlsSkipVerify set, the handshake accepts any certificate, including one with
            // name or chain errors.
            return true;
        }

        // Otherwise, enforce strict validation
        if (sslPolicyErrors != SslPolicyErrors.None)
        {
            Logger.Error("TLS", "Certificate validation failed. Set tls_skip_verify=true to bypass.");
        }

        // Otherwise the handshake passes only when the platform found no policy errors at all.
        return sslPolicyErrors == SslPolicyErrors.None;
    }

    /// <summary>
    /// Wrap a TCP client with TLS if enabled in config
    /// </summary>
    private async Task<Stream> WrapWithTlsAsync(TcpClient client, CancellationToken ct, bool isDataChannel = false)
    {
        // Used as-is for plaintext connections, or as the inner stream of the SslStream when TLS
        // is on.
        var networkStream = client.GetStream();

        if (!_config.TlsEnable)
        {
            return networkStream;
        }

        // Data channels skip the per-handshake info logging, so each visitor connection does not
        // repeat the TLS details.
        if (!isDataChannel)
        {
            Logger.Info("TLS", $"Initiating TLS handshake with {Logger.MaskIp(_config.ServerAddress)}...");
        }

        // leaveInnerStreamOpen false means disposing the SslStream also closes the network stream
        // underneath it.
        var sslStream = new SslStream(
            networkStream,
            leaveInnerStreamOpen: false,
            userCertificateValidationCallback: ValidateServerCertificate);

        try
        {
            var sw = Stopwatch.StartNew();

            // TargetHost is the configured server address. The certificate name is checked against
            // it unless skip-verify accepts the mismatch.
            var sslOptions = new SslClientAuthenticationOptions
            {
                TargetHost = _config.ServerAddress,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
            };

            // Passing ct lets Stop or the session token abort a stalled handshake.
            await sslStream.AuthenticateAsClientAsync(sslOptions, ct);

            sw.Stop();

            if (!isDataChannel)
            {
                Logger.Success("TLS", $"TLS handshake completed in {sw.ElapsedMilliseconds}ms");
                Logger.Info("TLS", $"Protocol: {sslStream.SslProtocol}");
                Logger.Info("TLS", $"Cipher: {sslStream.CipherAlgorithm} ({sslStream.CipherStrength}-bit)");
                Logger.Info("TLS", $"Hash: {sslStream.HashAlgorithm} ({sslStream.HashStrength}-bit)");
                Logger.Info("TLS", $"Key exchange: {sslStream.KeyExchangeAlgorithm} ({sslStream.KeyExchangeStrength}-bit)");
            }

            return sslStream;
        }
        catch (AuthenticationException ex)
        {
            Logger.Error("TLS", $"TLS handshake failed: {ex.Message}");
            // The half-built SslStream is disposed before rethrowing, which also closes the inner
            // network stream. RunAsync or the relay handler then reports the error.
            sslStream.Dispose();
            throw;
        }
        catch (IOException ex)
        {
            Logger.Error("TLS", $"TLS connection error: {ex.Message}");
            sslStream.Dispose();
            throw;
        }
    }
    #endregion

    /// <summary>
    /// Resolve hostname to IP addresses with retry and clear error messages
    /// </summary>
    private async Task<IPAddress[]> ResolveDnsAsync(string hostname, CancellationToken ct)
    {
        // Check if it's already an IP address
        if (IPAddress.TryParse(hostname, out var ip))
        {
            // An address literal skips DNS entirely and never retries.
            return new[] { ip };
        }

        // Up to five lookups with 2 s between failures, so an unresolvable name is given up after
        // about 8 s of waiting plus lookup time.
        const int maxRetries = 5;
        const int retryDelayMs = 2000;

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                Logger.Debug("DNS", $"Resolving {hostname} (attempt {attempt}/{maxRetries})...");

                // Cancellation of ct stops the lookup with OperationCanceledException, which is
                // not caught here and ends the whole attempt.
                var addresses = await Dns.GetHostAddressesAsync(hostname, ct);

                // An empty result is retried at once without a delay, since only the
                // SocketException path waits.
                if (addresses.Length > 0)
                {
                    Logger.Debug("DNS", $"Resolved {hostname} to {string.Join(", ", addresses.Select(a => a.ToString()))}");
                    return addresses;
                }
            }
            catch (SocketException ex)
            {
                Logger.Warning("DNS", $"DNS resolution failed: {ex.Message}");

                if (attempt < maxRetries)
                {
                    Logger.Info("DNS", $"Retrying in {retryDelayMs}ms...");
                    // No wait follows the last attempt; the loop ends and the method throws.
                    await Task.Delay(retryDelayMs, ct);
                }
            }
        }

        // Running out of attempts is always reported as HostNotFound, whatever the underlying
        // lookup errors were.
        throw new SocketException((int)SocketError.HostNotFound);
    }

    /// <summary>
    /// Run the client (connects to server and maintains tunnel)
    /// </summary>
    public async Task RunAsync(CancellationToken ct = default)
    {
        // Linking lets either the caller's token or Stop end the reconnect loop.
        _cts = CancellationTokenSource.CreateLinkedTokenSource(ct);

        Logger.Info("Client", $"TunnelClient v{Shared.Version.FullVersion} starting");
        Logger.Info("Config", $"Server: {Logger.MaskIp(_config.ServerAddress)}");
        Logger.Info("Config", $"Control port: {Logger.MaskPort(_config.ServerPort)}");
        Logger.Info("TLS", _config.TlsEnable ? $"ENABLED (skip_verify={_config.TlsSkipVerify})" : "DISABLED");
        Logger.Info("Config", "Proxies:");
        foreach (var proxy in _config.Proxies)
        {
            // When the config was encrypted, remote ports are shown as xxxx in every log line,
            // here and in RegisterProxyAsync.
            var remotePort = Logger.ConfigWasEncrypted ? "xxxx" : proxy.RemotePort.ToString();
            Logger.Info("Config", $"  {proxy.Name}: {proxy.LocalIp}:{proxy.LocalPort} -> server:{remotePort}");
        }

        // Each pass is one connection attempt. ConnectAndRunAsync returns normally when the
        // session ends or auth/registration fails, and throws on network errors.
        while (!_cts.Token.IsCancellationRequested)
        {
            try
            {
                // Any return, whether a clean disconnect, failed auth or a watchdog cancel, falls
                // through to CloseControlConnection and the backoff wait below.
                await ConnectAndRunAsync(_cts.Token);
            }
            catch (OperationCanceledException) when (_cts.Token.IsCancellationRequested)
            {
                Logger.Info("Client", "Shutdown requested");
                break;
            }
            catch (Exception ex)
            {
                // Only thrown errors count as failed connections. Auth rejection returns normally
                // and is not counted here.
                _isConnected = false;
                _failedConnections++;

                // Provide clear, friendly error messages without stack traces
                string errorMessage;

                switch (ex)
                {
                    // HostNotFound also covers every DNS failure, because ConnectAndRunAsync turns
                    // any SocketException from ResolveDnsAsync into this code.
                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.HostNotFound:
                        errorMessage = $"Server not found: {Logger.MaskIp(_config.ServerAddress)}";
                        break;

                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.HostUnreachable:
                        errorMessage = $"Server unreachable: {Logger.MaskIp(_config.ServerAddress)}";
                        break;

                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.NetworkUnreachable:
                        errorMessage = $"Network is unreachable - check your internet connection";
                        break;

                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.ConnectionRefused:
                        errorMessage = $"Connection refused by {Logger.MaskServer(_config.ServerAddress, _config.ServerPort)} - is the server running?";
                        break;

                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.ConnectionReset:
                        errorMessage = $"Connection was reset by the server";
                        break;

                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.ConnectionAborted:
                        errorMessage = $"Connection was aborted";
                        break;

                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.TimedOut:
                        errorMessage = $"Connection timed out";
                        break;

                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.NetworkDown:
                        errorMessage = $"Network is down - check your network connection";
                        break;

                    case SocketException socketEx when socketEx.SocketErrorCode == SocketError.AddressNotAvailable:
                        errorMessage = $"Address not available";
                        break;

                    case SocketException socketEx:
                        errorMessage = $"Socket error ({socketEx.SocketErrorCode}): {socketEx.Message}";
                        break;

                    // TimeoutException comes from the 30 s connect timeout in ConnectAndRunAsync,
                    // whose message already names the masked server.
                    case TimeoutException:
                        errorMessage = ex.Message; // Already has friendly message
                        break;

                    // Stream errors often wrap a SocketException. Its message text is matched
                    // against a few phrases to choose a shorter message, and anything else falls
                    // back to the raw text.
                    case IOException ioEx when ioEx.InnerException is SocketException:
                        // IOException wrapping SocketException - dig deeper
                        errorMessage = ioEx.InnerException.Message switch
                        {
                            var m when m.Contains("actively refused") => $"Connection refused by {Logger.MaskServer(_config.ServerAddress, _config.ServerPort)} - is the server running?",
                            var m when m.Contains("Connection reset") => "Connection was reset by the server",
                            var m when m.Contains("host") => $"Cannot reach server: {Logger.MaskIp(_config.ServerAddress)}",
                            _ => $"Network error: {ioEx.InnerException.Message}"
                        };
                        break;

                    case IOException ioEx:
                        errorMessage = $"I/O error: {ioEx.Message}";
                        break;

                    case InvalidDataException:
                        errorMessage = $"Protocol error: {ex.Message}";
                        break;

                    default:
                        errorMessage = $"Connection failed: {ex.Message}";
                        break;
                }

                Logger.Error("Network", errorMessage);
            }

            // Runs after every attempt, successful or not, so the next attempt always starts with
            // null control fields.
            CloseControlConnection();

            // On shutdown the wait and the backoff update are skipped, and the while condition
            // ends the loop.
            if (!_cts.Token.IsCancellationRequested)
            {
                // Calculate backoff with jitter
                var baseDelay = _reconnectDelay * 1000;
                // Example: a 5 s delay gives baseDelay 5000 and a jitter in [-1000, 1000), so the
                // wait is 4.0–6.0 s. Afterwards the delay doubles to 10, then 20, and so on up to
                // ReconnectMaxDelaySeconds.
                var jitter = (int)(baseDelay * 0.2 * (_jitterRandom.NextDouble() * 2 - 1)); // +/- 20%
                var totalDelay = baseDelay + jitter;

                Logger.Info("Client", $"Reconnecting in {totalDelay / 1000.0:F1}s (attempt #{_connectionAttempt})...");
                // A Stop during the wait ends it quietly; the loop condition then leaves.
                await Task.Delay(totalDelay, _cts.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);

                // Exponential backoff up to max
                _reconnectDelay = Math.Min(_reconnectDelay * 2, _config.ReconnectMaxDelaySeconds);
            }
        }
    }

    /// <summary>
    /// Stop the client
    /// </summary>
    public void Stop()
    {
        Logger.Info("Client", "Stopping tunnel client...");
        _isConnected = false;  // Stop heartbeat and watchdog loops
        // Cancelling _cts also cancels the linked session token, so the message loop, heartbeat,
        // watchdog and relay tasks all stop.
        _cts?.Cancel();
        // Closing the streams here also breaks any read still pending on the control stream.
        CloseControlConnection();

        // Log final stats
        if (_connectedSince != default)
        {
            // Uptime is measured from the most recent successful authentication, not from the
            // first one.
            var uptime = DateTime.Now - _connectedSince;
            Logger.Info("Stats", $"Final stats: uptime={uptime.TotalMinutes:F1}min, " +
                               $"connections={_totalConnections}, failed={_failedConnections}");
        }
        // Traffic totals are logged on every Stop, even if no session was ever established.
        Logger.Info("Stats", $"Total traffic: sent={FormatBytes(_totalBytesSent)}, received={FormatBytes(_totalBytesReceived)}");
    }

    private static string FormatBytes(long bytes)
    {
        // Binary units. Example: 1536 gives "1.5 KB" and 1048576 gives "1.0 MB"; anything from
        // 1024³ up is shown in GB.
        return bytes switch
        {
            < 1024 => $"{bytes} B",
            < 1024 * 1024 => $"{bytes / 1024.0:F1} KB",
            < 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024.0):F1} MB",
            _ => $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB"
        };
    }

    /// <summary>
    /// Log detailed socket error information
    /// </summary>
    private void LogSocketException(SocketException ex)
    {
        // Gives the same wording as the SocketException cases in RunAsync, keyed only on
        // SocketErrorCode.
        var message = ex.SocketErrorCode switch
        {
            SocketError.HostNotFound => $"Server not found: {Logger.MaskIp(_config.ServerAddress)}",
            SocketError.HostUnreachable => $"Server unreachable: {Logger.MaskIp(_config.ServerAddress)}",
            SocketError.NetworkUnreachable => "Network is unreachable - check your internet connection",
            SocketError.ConnectionRefused => $"Connection refused by {Logger.MaskServer(_config.ServerAddress, _config.ServerPort)} - is the server running?",
            SocketError.ConnectionReset => "Connection was reset by the server",
            SocketError.ConnectionAborted => "Connection was aborted",
            SocketError.TimedOut => "Connection timed out",
            SocketError.NetworkDown => "Network is down - check your network connection",
            SocketError.AddressNotAvailable => "Address not available",
            _ => $"Socket error ({ex.SocketErrorCode}): {ex.Message}"
        };

        Logger.Error("Network", message);
    }

    private void CloseControlConnection()
    {
        // Each close has its own try, so a failure on one still lets the others run.
        try { _sslStream?.Close(); } catch { }
        try { _controlStream?.Close(); } catch { }
        try { _controlClient?.Close(); } catch { }
        // Nulling the fields makes a second call, such as Stop after the loop has already cleaned
        // up, do nothing.
        _sslStream = null;
        _controlStream = null;
        _controlClient = null;
    }

    /// <summary>
    /// Configure TCP client with production-ready settings
    /// </summary>
    private static void ConfigureTcpClient(TcpClient client)
    {
        // Socket options for reliability
        client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
        
        // TCP keepalive settings (if supported by OS)
        try
        {
            // Probes start after 30 s idle, repeat every 5 s and give up after 3 misses. A
            // platform that rejects these options keeps the plain SO_KEEPALIVE set above.
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);    // Start after 30s idle
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 5); // Keepalive interval
            client.Client.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3 );
        }
        catch { /* Platform may not support these options */ }

        // Optimize for real-time traffic
        client.SendTimeout = 30000;
        // A receive timeout of 0 means reads wait indefinitely; liveness is left to keepalive,
        // heartbeat and the watchdog.
        client.ReceiveTimeout = 0;  // No timeout for receive (keep-alive)
        // Turning off Nagle's algorithm sends small control messages and interactive traffic
        // without batching delay.
        client.NoDelay = true;      // Disable Nagle's algorithm
        client.ReceiveBufferSize = 65536;
        client.SendBufferSize = 65536;
    }

    /// <summary>
    /// Runs one full session and returns only when it ends. Network failures during setup are
    /// thrown to RunAsync.
    /// </summary>
    private async Task ConnectAndRunAsync(CancellationToken ct)
    {
        // Reset to 0 after authentication succeeds, so the number shown counts attempts since the
        // last good session.
        _connectionAttempt++;
        Logger.Info("Client", $"Connecting to {Logger.MaskServer(_config.ServerAddress, _config.ServerPort)}... (attempt #{_connectionAttempt})");

        // Step 1: DNS Resolution
        IPAddress[] addresses;
        try
        {
            // ResolveDnsAsync already retries; here any remaining SocketException is reduced to
            // HostNotFound.
            addresses = await ResolveDnsAsync(_config.ServerAddress, ct);
        }
        catch (SocketException)
        {
            // The original error code is dropped so RunAsync shows "Server not found".
            throw new SocketException((int)SocketError.HostNotFound);
        }

        // The client is stored in the field before connecting, so CloseControlConnection disposes
        // it even if the connect fails.
        _controlClient = new TcpClient();
        ConfigureTcpClient(_controlClient);

        // Step 2: Connect to server control port with timeout and IP fallback
        using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        try
        {
            // Link cancellation tokens
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, connectCts.Token);

            var stopwatch = Stopwatch.StartNew();

            // Try each resolved IP address until one succeeds
            Exception? lastException = null;

            // Addresses are tried in resolver order. The single 30 s timeout covers all of them
            // together, not each one.
            foreach (var addr in addresses)
            {
                try
                {
                    Logger.Debug("Client", $"Trying {Logger.MaskIp(addr.ToString())}:{Logger.MaskPort(_config.ServerPort)}...");
                    // A timeout or shutdown raises OperationCanceledException, which the filter
                    // below lets through. That ends the loop instead of moving on to the next
                    // address.
                    await _controlClient.ConnectAsync(addr, _config.ServerPort, linkedCts.Token);
                    lastException = null; // Success!
                    break;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    lastException = ex;
                    Logger.Debug("Client", $"Failed to connect to {Logger.MaskIp(addr.ToString())}: {ex.Message}");
                    // Continue to next IP
                }
            }

            // If all IPs failed, throw the last exception
            if (!_controlClient.Connected)
            {
                // Connected is false only if every address failed. The last address's error is
                // rethrown.
                throw lastException ?? new SocketException((int)SocketError.HostNotFound);
            }

            stopwatch.Stop();

            Logger.Success("Client", $"TCP connection established in {stopwatch.ElapsedMilliseconds}ms");
        }
        catch (OperationCanceledException) when (connectCts.IsCancellationRequested)
        {
            // Only the 30 s timer is turned into TimeoutException. Cancellation from ct passes
            // through and RunAsync treats it as shutdown.
            throw new TimeoutException($"Connection to {Logger.MaskServer(_config.ServerAddress, _config.ServerPort)} timed out after 30s");
        }

        // The magic bytes go over the raw network stream before any TLS handshake, so they are
        // always sent in plaintext.
        var stream = _controlClient.GetStream();

        // Step 3: Send magic bytes
        await stream.WriteAsync(ProtocolConstants.MagicBytes, ct);
        // Flushing ensures the prefix has left before the handshake bytes follow.
        await stream.FlushAsync(ct);

        // Step 4: Wrap with TLS if enabled
        _controlStream = await WrapWithTlsAsync(_controlClient, ct);
        
        // Keep SslStream reference for cleanup
        if (_controlStream is SslStream ssl)
            _sslStream = ssl;

        // Step 5: Authenticate
        Logger.Info("Auth", $"Authenticating as client '{_config.ClientId}'...");
        // From here on every control message goes over TLS when it is enabled.
        await Protocol.WriteMessageAsync(_controlStream, new AuthMessage
        {
            Token = _config.Token,
            ClientId = _config.ClientId
        }, ct);

        // Registration, like this reply, reads the control stream directly. The heartbeat and
        // message loop start later, so nothing else uses the stream yet.
        var authResponse = await Protocol.ReadMessageAsync(_controlStream, ct);

        // A null reply means the server closed the stream. It is reported like any other wrong
        // type and thrown, which counts as a failed connection.
        if (authResponse is not AuthResponseMessage authResult)
        {
            throw new Exception($"Unexpected response type: {authResponse?.GetType().Name ?? "null"}");
        }

        // A rejected login returns normally. RunAsync then closes the connection and retries after
        // the usual backoff; _failedConnections is not increased.
        if (!authResult.Success)
        {
            Logger.Error("Auth", "Authentication FAILED");
            if (!string.IsNullOrEmpty(authResult.Error))
            {
                Logger.ServerMessage(authResult.Error);
            }
            Logger.Warning("Auth", "Will retry authentication on next connection attempt...");
            return;
        }

        Logger.Success("Auth", "Authentication successful");

        // Reset backoff on successful connection
        _connectedSince = DateTime.Now;
        // Heartbeat staleness is measured from this point until the first ack arrives.
        _lastHeartbeatAck = DateTime.Now;
        _isConnected = true;
        // Backoff is reset only after authentication succeeds. A TCP connect that ends in
        // rejection keeps doubling the delay.
        _reconnectDelay = _config.ReconnectDelaySeconds;  // Reset to initial delay
        _connectionAttempt = 0;  // Reset attempt counter

        // Step 6: Register proxies
        Logger.Info("Proxy", $"Registering {_config.Proxies.Count} proxy(s)...");
        var registeredCount = 0;

        foreach (var proxy in _config.Proxies)
        {
            // Proxies are registered one at a time, each waiting for its own reply. A failed proxy
            // is skipped, while an IOException or cancellation from RegisterProxyAsync ends the
            // whole attempt.
            var success = await RegisterProxyAsync(proxy, ct);
            if (success) registeredCount++;
        }

        // Zero registered proxies ends the session; with at least one registered, the tunnel runs
        // even if others failed.
        if (registeredCount == 0)
        {
            Logger.Error("Proxy", "No proxies were registered successfully!");
            Logger.Warning("Proxy", "Will retry proxy registration on next connection attempt...");
            // The session is already authenticated and _isConnected is true here. Returning drops
            // into the same reconnect path, which closes this connection before the next
            // ConnectAndRunAsync opens a new _controlClient.
            return;
        }

        // Step 7: Start heartbeat and watchdog
        Logger.Info("Heartbeat", $"Starting heartbeat (interval={_config.HeartbeatIntervalSeconds}s)");

        // Create session-specific cancellation that can be triggered by watchdog
        _sessionCts?.Dispose();
        // Linking to ct means Stop still reaches the session, while a cancel from heartbeat or
        // watchdog stays inside it.
        _sessionCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sessionCt = _sessionCts.Token;

        // Start background tasks
        _ = HeartbeatLoopAsync(sessionCt);
        // Both tasks run without being awaited. They end when the session token is cancelled or
        // _isConnected turns false.
        _ = ConnectionWatchdogAsync(sessionCt);

        Logger.Success("Client", $"Tunnel established - {registeredCount} proxy(s) active");
        Logger.Info("Client", "Press Ctrl+C to stop");

        // Step 8: Message loop
        try
        {
            // Relay tasks started by the loop also get sessionCt, so ending the session cancels
            // their transfers too.
            await MessageLoopAsync(sessionCt);
        }
        finally
        {
            // Runs on every exit from the loop, including a server disconnect, so the background
            // tasks never outlive the session.
            _sessionCts?.Cancel(); // Stop heartbeat and watchdog when message loop exits
        }
    }

    /// <summary>
    /// Monitor TCP connection health
    /// </summary>
    private async Task ConnectionWatchdogAsync(CancellationToken ct)
    {
        try
        {
            // Checks once a minute, so a dead socket can go unnoticed for up to 60 s plus
            // keepalive time.
            while (!ct.IsCancellationRequested && _isConnected)
            {
                await Task.Delay(TimeSpan.FromSeconds(60), ct);

                try
                {
                    if (!_isConnected) break;

                    var uptime = DateTime.Now - _connectedSince;
                    Logger.Debug("Watchdog", $"Connection healthy: uptime={uptime.TotalMinutes:F1}min, " +
                                            $"active={_activeConnections}, total={_totalConnections}, failed={_failedConnections}");

                    // Check if connection is still alive
                    if (_controlClient != null && !IsSocketConnected(_controlClient.Client))
                    {
                        // Cancelling the session ends the message loop, and ConnectAndRunAsync
                        // returns to RunAsync for a reconnect.
                        Logger.Warning("Watchdog", "Socket connection appears dead, triggering reconnect...");
                        _sessionCts?.Cancel();
                        break;
                    }
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Debug("Watchdog", $"Watchdog error: {ex.Message}");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Poll with a 1 µs timeout reports readable when data is waiting or when the peer has closed.
    /// Readable with zero bytes Available therefore means closed, and this returns false.
    /// </summary>
    private static bool IsSocketConnected(Socket socket)
    {
        try
        {
            // Example: peer sent FIN → Poll true, Available 0 → false. Data pending → Available >
            // 0 → true. Idle open socket → Poll false → true.
            return !(socket.Poll(1, SelectMode.SelectRead) && socket.Available == 0);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Main message processing loop
    /// </summary>
    private async Task MessageLoopAsync(CancellationToken ct)
    {
        try
        {
            // The loop also stops when the heartbeat sets _isConnected to false, though a pending
            // read ends only through the session token.
            while (!ct.IsCancellationRequested && _isConnected)
            {
                try
                {
                    // The null-forgiving operator relies on ConnectAndRunAsync having set
                    // _controlStream before the loop starts.
                    var message = await Protocol.ReadMessageAsync(_controlStream!, ct);

                    // A null message is the server's end of stream. Breaking returns to
                    // ConnectAndRunAsync, which cancels the session.
                    if (message == null)
                    {
                        var uptime = DateTime.Now - _connectedSince;
                        Logger.Warning("Client", $"Server disconnected (was connected for {uptime.TotalMinutes:F1} minutes)");
                        Logger.Info("Stats", $"Session: total_connections={_totalConnections}, failed={_failedConnections}, active={_activeConnections}");
                        break;
                    }

                    switch (message)
                    {
                        case NewConnectionMessage newConn:
                            // Counted here, before the handler starts. HandleNewConnectionAsync
                            // does the matching decrement on every path.
                            Interlocked.Increment(ref _activeConnections);
                            Interlocked.Increment(ref _totalConnections);

                            Logger.Info("Relay", $"New visitor connection: id={newConn.ConnectionId}, proxy={newConn.ProxyName}");

                            // Fire and forget - handle connection in background
                            _ = HandleNewConnectionAsync(newConn, ct);
                            // The handler is not awaited, so the loop goes on reading while many
                            // visitor connections relay at once.
                            break;

                        case HeartbeatAckMessage:
                            // Any ack updates the timestamp. The heartbeat loop does not match
                            // acks to the heartbeats it sent.
                            _lastHeartbeatAck = DateTime.Now;
                            if (Logger.VerboseHeartbeat)
                            {
                                Logger.Debug("Heartbeat", "Heartbeat acknowledged by server");
                            }
                            break;

                        default:
                            // Unknown types are logged and skipped; the session continues.
                            Logger.Warning("Client", $"Received unexpected message type: {message.GetType().Name}");
                            break;
                    }
                }
                catch (IOException ex)
                {
                    // A broken control stream ends the loop, and with it the session.
                    Logger.Error("Client", $"Connection error: {ex.Message}");
                    break;
                }
                catch (OperationCanceledException)
                {
                    // Raised when the session token is cancelled by heartbeat, watchdog or Stop.
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Handle a new visitor connection
    /// </summary>
    private async Task HandleNewConnectionAsync(NewConnectionMessage newConn, CancellationToken ct)
    {
        // Times the whole visitor connection, setup included, for the ConnectionStats log line.
        var stopwatch = Stopwatch.StartNew();

        // Find the proxy config
        var proxy = _config.Proxies.FirstOrDefault(p => p.Name == newConn.ProxyName);
        // Matched by exact name against the local config. Names that were never registered end up
        // here.
        if (proxy == null)
        {
            Logger.Error("Relay", $"Unknown proxy '{newConn.ProxyName}' for connection {newConn.ConnectionId}");
            // This return is before the try, so the finally never runs; the active count is
            // lowered here instead.
            Interlocked.Decrement(ref _activeConnections);
            Interlocked.Increment(ref _failedConnections);
            return;
        }

        Logger.Info("Relay", $"[{newConn.ConnectionId}] Connecting to local service {proxy.LocalIp}:{proxy.LocalPort}...");

        TcpClient? localClient = null;
        TcpClient? dataClient = null;

        var bytesFromVisitor = 0L;  // Data from visitor -> local service
        var bytesToVisitor = 0L;    // Data from local service -> visitor
        var success = false;

        try
        {
            // Connect to local service
            localClient = await ConnectToLocalServiceAsync(proxy, newConn.ConnectionId, ct);

            // ConnectToLocalServiceAsync returns null only after all its retries failed. The
            // finally still closes resources and lowers the active count.
            if (localClient == null)
            {
                Interlocked.Increment(ref _failedConnections);
                return;
            }

            // Open data channel to server
            Logger.Debug("Relay", $"[{newConn.ConnectionId}] Opening data channel to server...");
            // Each visitor gets a new TCP connection to the server's control port, told apart from
            // the control channel by the DataConnectMessage below.
            dataClient = await ConnectDataChannelAsync(newConn.ConnectionId, ct);

            if (dataClient == null)
            {
                Interlocked.Increment(ref _failedConnections);
                return;
            }

            // Send data connection magic
            var dataStream = dataClient.GetStream();
            // Same order as the control channel: plaintext magic bytes first, then the optional
            // TLS handshake on the same socket.
            await dataStream.WriteAsync(ProtocolConstants.MagicBytes, ct);
            await dataStream.FlushAsync(ct);

            // Data channels use the same TLS settings and certificate rules as the control
            // channel.
            var baseStream = await WrapWithTlsAsync(dataClient, ct, isDataChannel: true);

            // Send connect request with proper format
            await Protocol.WriteMessageAsync(baseStream, new DataConnectMessage
            {
                ClientId = _config.ClientId,
                ConnectionId = newConn.ConnectionId,
                UseCompression = _config.UseCompression  // Request compression if enabled in config
            }, ct);

            // Wait for response
            var response = await Protocol.ReadMessageAsync(baseStream, ct);

            // A refused or null reply counts as failed. The finally closes both sockets, so the
            // local connection opened above is dropped.
            if (response is not DataConnectResponseMessage connResponse || !connResponse.Success)
            {
                Logger.Error("Relay", $"[{newConn.ConnectionId}] Data channel rejected by server");
                Interlocked.Increment(ref _failedConnections);
                return;
            }

            // Only use compression if both sides agreed (server confirms in response)
            var stream = baseStream;
            // The server's reply decides. Compression is used only if the server set
            // UseCompression, whatever was requested.
            if (connResponse.UseCompression)
            {
                Logger.Debug("Relay", $"[{newConn.ConnectionId}] Using LZ4 compression");
                // createAsServer false selects the client role of the LZ4 wrapper, which the
                // server side is expected to pair with.
                stream = new LZ4BidirectionalStream(baseStream, createAsServer: false);
            }

            var wasCompressed = connResponse.UseCompression ? " (LZ4)" : "";
            Logger.Success("Relay", $"[{newConn.ConnectionId}] Data channel established{wasCompressed}, relaying traffic...");

            // Set before relaying, so errors during the relay do not count as failed connections,
            // only errors during setup.
            success = true;

            // Relay traffic in both directions with statistics
            var relayStats = await TcpRelay.RelayWithStatsAsync(localClient.GetStream(), stream, ct);

            // A is the local service stream and B the tunnel stream. B→A bytes go to
            // bytesFromVisitor and A→B bytes to bytesToVisitor.
            bytesFromVisitor = relayStats.BytesFromBToA;
            bytesToVisitor = relayStats.BytesFromAToB;

            // Update global traffic counters
            Interlocked.Add(ref _totalBytesSent, bytesFromVisitor);
            // bytesFromVisitor is added to _totalBytesSent and bytesToVisitor to
            // _totalBytesReceived.
            Interlocked.Add(ref _totalBytesReceived, bytesToVisitor);
        }
        catch (OperationCanceledException)
        {
            Logger.Debug("Relay", $"[{newConn.ConnectionId}] Connection cancelled");
        }
        catch (IOException ex)
        {
            Logger.Warning("Relay", $"[{newConn.ConnectionId}] Connection closed: {ex.Message}");
        }
        catch (SocketException ex)
        {
            Logger.Warning("Relay", $"[{newConn.ConnectionId}] Socket error: {ex.Message}");
            // Cancellation and IOException never count as failed. Socket and other errors count
            // only before the relay began.
            if (!success) Interlocked.Increment(ref _failedConnections);
        }
        catch (Exception ex)
        {
            Logger.Error("Relay", $"[{newConn.ConnectionId}] Relay error: {ex.Message}");
            if (!success) Interlocked.Increment(ref _failedConnections);
        }
        finally
        {
            stopwatch.Stop();
            // Matches the increment made in the message loop, for every path that reaches the try.
            Interlocked.Decrement(ref _activeConnections);

            // Clean up connections
            try { localClient?.Close(); } catch { }
            // Closing the TcpClient clears up the data channel socket. Any TLS or LZ4 wrapper
            // above it is not closed on its own.
            try { dataClient?.Close(); } catch { }

            // Log final stats
            Logger.ConnectionStats(newConn.ConnectionId, bytesFromVisitor, bytesToVisitor, stopwatch.Elapsed);
        }
    }

    /// <summary>
    /// Connect to local service with retry
    /// </summary>
    private async Task<TcpClient?> ConnectToLocalServiceAsync(ProxyConfig proxy, string connectionId, CancellationToken ct)
    {
        // Two tries at most, each limited to 10 s, with 500 ms between, so a dead local port fails
        // within about 20.5 s.
        const int maxRetries = 2;
        const int retryDelayMs = 500;

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            var client = new TcpClient();
            ConfigureTcpClient(client);

            try
            {
                using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, connectCts.Token);

                // LocalIp is passed as a string, so ConnectAsync also accepts a hostname here.
                await client.ConnectAsync(proxy.LocalIp, proxy.LocalPort, linkedCts.Token);
                Logger.Debug("Relay", $"[{connectionId}] Local connection established");
                return client;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Client shutdown is passed up to the caller; only timeouts and socket errors are
                // retried.
                client.Close();
                throw;
            }
            catch (OperationCanceledException)
            {
                // Reached only when the 10 s timer fired, since the earlier filter caught outer
                // cancellation.
                client.Close();
                Logger.Error("Relay", $"[{connectionId}] Local connection timeout (attempt {attempt}/{maxRetries})");
            }
            catch (SocketException ex)
            {
                client.Close();
                Logger.Error("Relay", $"[{connectionId}] Local connection failed: {ex.Message} (attempt {attempt}/{maxRetries})");
            }

            // The delay still watches ct, so a shutdown during the pause ends the method with
            // OperationCanceledException.
            if (attempt < maxRetries)
            {
                await Task.Delay(retryDelayMs, ct);
            }
        }

        Logger.Warning("Relay", $"[{connectionId}] Could not connect to {proxy.LocalIp}:{proxy.LocalPort} - is the service running?");
        // Null tells HandleNewConnectionAsync to count a failure and give up on this visitor.
        return null;
    }

    /// <summary>
    /// Connect data channel to server with retry
    /// </summary>
    private async Task<TcpClient?> ConnectDataChannelAsync(string connectionId, CancellationToken ct)
    {
        // Three tries of up to 15 s each with 500 ms pauses, at most about 46 s before giving up.
        const int maxRetries = 3;

        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            var client = new TcpClient();
            ConfigureTcpClient(client);

            try
            {
                using var connectCts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(ct, connectCts.Token);

                // Connects by host name, so the address is resolved again for each data channel
                // instead of reusing the control connection's addresses.
                await client.ConnectAsync(_config.ServerAddress, _config.ServerPort, linkedCts.Token);

                if (attempt > 1)
                {
                    Logger.Info("Relay", $"[{connectionId}] Data channel connected after {attempt} attempts");
                }
                return client;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // The socket from this try is closed before the cancellation is rethrown, so no
                // half-open client is left.
                client.Close();
                throw;
            }
            catch (OperationCanceledException)
            {
                client.Close();
                Logger.Warning("Relay", $"[{connectionId}] Data channel timeout (attempt {attempt}/{maxRetries})");
            }
            catch (SocketException ex)
            {
                client.Close();
                Logger.Warning("Relay", $"[{connectionId}] Data channel failed: {ex.Message} (attempt {attempt}/{maxRetries})");
            }

            if (attempt < maxRetries)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
            }
        }

        Logger.Error("Relay", $"[{connectionId}] Could not establish data channel after {maxRetries} attempts");
        // The caller counts this as a failed connection.
        return null;
    }

    /// <summary>
    /// Send heartbeat messages
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        // missedAcks counts consecutive stale checks. Any check with a fresh ack sets it back to
        // zero.
        var heartbeatCount = 0;
        var missedAcks = 0;

        try
        {
            while (!ct.IsCancellationRequested && _isConnected)
            {
                // The first heartbeat is sent one full interval after the session starts, not at
                // once.
                await Task.Delay(TimeSpan.FromSeconds(_config.HeartbeatIntervalSeconds), ct);

                try
                {
                    if (!_isConnected) break;

                    heartbeatCount++;

                    // Check for missed heartbeat ack
                    var sinceLastAck = DateTime.Now - _lastHeartbeatAck;
                    // An ack is stale after twice the interval. With a 30 s interval, no ack for
                    // over 60 s counts as one miss.
                    if (sinceLastAck.TotalSeconds > _config.HeartbeatIntervalSeconds * 2)
                    {
                        missedAcks++;
                        Logger.Warning("Heartbeat", $"No heartbeat ack for {sinceLastAck.TotalSeconds:F0}s (missed: {missedAcks})");

                        // After 5 missed heartbeats, give up and reconnect
                        if (missedAcks >= 5)
                        {
                            // Five stale checks in a row, about five intervals after staleness
                            // began, end the session.
                            Logger.Error("Heartbeat", $"Missed {missedAcks} heartbeat acks - connection appears dead, triggering reconnect...");
                            _isConnected = false;
                            _sessionCts?.Cancel();
                            break;
                        }
                    }
                    else
                    {
                        // A fresh ack clears earlier misses, so only an unbroken run of stale
                        // checks causes a reconnect.
                        missedAcks = 0;
                    }

                    if (Logger.VerboseHeartbeat)
                    {
                        Logger.Debug("Heartbeat", $"Sending heartbeat #{heartbeatCount}...");
                    }

                    // The heartbeat is sent even after a missed ack, to give the server a chance
                    // to answer.
                    await SendMessageAsync(new HeartbeatMessage(), ct);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (IOException ex)
                {
                    Logger.Error("Heartbeat", $"Failed to send heartbeat: {ex.Message}");
                    Logger.Info("Heartbeat", "Connection lost, triggering reconnect...");
                    // Any send failure is treated as a dead link. The flag and the cancel both
                    // stop the other loops.
                    _isConnected = false;
                    _sessionCts?.Cancel();
                    break;
                }
                catch (Exception ex)
                {
                    Logger.Error("Heartbeat", $"Heartbeat error: {ex.Message}");
                    Logger.Info("Heartbeat", "Triggering reconnect...");
                    _isConnected = false;
                    _sessionCts?.Cancel();
                    break;
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Register a proxy with the server
    /// </summary>
    private async Task<bool> RegisterProxyAsync(ProxyConfig proxy, CancellationToken ct)
    {
        // Remote port is masked in logs the same way as in RunAsync's startup listing.
        var remotePort = Logger.ConfigWasEncrypted ? "xxxx" : proxy.RemotePort.ToString();
        Logger.Info("Proxy", $"Registering '{proxy.Name}': {proxy.LocalIp}:{proxy.LocalPort} -> server:{remotePort}");

        try
        {
            // Writes without _writeLock. This runs only during setup, before the heartbeat task
            // exists, so no other writer is active.
            await Protocol.WriteMessageAsync(_controlStream!, new RegisterProxyMessage
            {
                ProxyName = proxy.Name,
                LocalPort = proxy.LocalPort,
                RemotePort = proxy.RemotePort
            }, ct);

            // Expects the reply straight after the request. A message of any other type here
            // counts as a failed registration.
            var response = await Protocol.ReadMessageAsync(_controlStream!, ct);

            // Only a RegisterProxyResponseMessage with Success counts. A null reply from a closed
            // stream goes to the unexpected-type branch.
            if (response is RegisterProxyResponseMessage result)
            {
                if (result.Success)
                {
                    Logger.Success("Proxy", $"'{proxy.Name}' registered - listening on server port {remotePort}");
                    return true;
                }
                else
                {
                    Logger.Error("Proxy", $"'{proxy.Name}' registration FAILED");
                    if (!string.IsNullOrEmpty(result.Error))
                    {
                        Logger.ServerMessage(result.Error);
                    }
                    return false;
                }
            }
            else
            {
                // Returns false without closing the stream. Registration of the other proxies
                // continues.
                Logger.Error("Proxy", $"Unexpected response type: {response?.GetType().Name ?? "null"}");
                return false;
            }
        }
        // A broken stream or a shutdown ends the attempt in RunAsync instead of failing one proxy.
        catch (Exception ex) when (ex is not (OperationCanceledException or IOException))
        {
            // Parsing or other non-I/O errors fail only this proxy. The caller moves on to the
            // next one.
            Logger.Error("Proxy", $"Failed to register '{proxy.Name}': {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Thread-safe message sending
    /// </summary>
    private async Task SendMessageAsync(Message message, CancellationToken ct)
    {
        // Waiting honours ct, so a cancelled session does not block behind a stuck writer.
        await _writeLock.WaitAsync(ct);
        try
        {
            await Protocol.WriteMessageAsync(_controlStream!, message, ct);
        }
        finally
        {
            // Released in finally, so a failed write cannot leave the lock held and block later
            // heartbeats.
            _writeLock.Release();
        }
    }
}
