namespace SimpleTunnel.Shared;

/// <summary>
/// What the client runs with: the [common] section of frpc.ini plus defaults for what the file
/// does not carry.
/// </summary>
public class ClientConfig
{
    public string ServerAddress { get; set; } = "";
    public int ServerPort { get; set; }
    public string Token { get; set; } = "";
    public bool TlsEnable { get; set; }
    public bool TlsSkipVerify { get; set; }
    public string ClientId { get; set; } = "";
    public bool UseCompression { get; set; }
    public int ReconnectDelaySeconds { get; set; } = 5;
    public int ReconnectMaxDelaySeconds { get; set; } = 60;
    public int HeartbeatIntervalSeconds { get; set; } = 30;
    public List<ProxyConfig> Proxies { get; set; } = new();
}

/// <summary>
/// One tcp proxy: a section of frpc.ini.
/// </summary>
public class ProxyConfig
{
    public string Name { get; set; } = "";
    public string LocalIp { get; set; } = "127.0.0.1";
    public int LocalPort { get; set; }
    public int RemotePort { get; set; }
}
