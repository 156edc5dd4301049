namespace SimpleTunnel.Shared;

/// <summary>
/// One member per message class, numbered as its JsonDerivedType discriminator in Messages.cs.
/// </summary>
public enum MessageType
{
    Auth = 1,
    AuthResponse = 2,
    RegisterProxy = 3,
    RegisterProxyResponse = 4,
    NewConnection = 5,
    Heartbeat = 6,
    HeartbeatAck = 7,
    DataConnect = 8,
    DataConnectResponse = 9
}
