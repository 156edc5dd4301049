/*
 * Defines the message types exchanged by the tunnel protocol, each a small property bag deriving
 * from Message. System.Text.Json uses the attributes on Message to serialize them polymorphically
 * and to rebuild the right subclass when reading. Each subclass reports its MessageType through a
 * fixed Type override. Requests pair with response types: auth, proxy registration, heartbeat and
 * data-connect.
 */
using System.Text.Json.Serialization;

namespace SimpleTunnel.Shared;

/// <summary>
/// Serializing through Message writes a "$type" property holding these integers, and deserializing
/// as Message uses it to pick the subclass, so renumbering breaks exchange with peers that use the
/// old values.
/// </summary>
[JsonDerivedType(typeof(AuthMessage), 1)]
[JsonDerivedType(typeof(AuthResponseMessage), 2)]
[JsonDerivedType(typeof(RegisterProxyMessage), 3)]
[JsonDerivedType(typeof(RegisterProxyResponseMessage), 4)]
[JsonDerivedType(typeof(NewConnectionMessage), 5)]
[JsonDerivedType(typeof(HeartbeatMessage), 6)]
[JsonDerivedType(typeof(HeartbeatAckMessage), 7)]
[JsonDerivedType(typeof(DataConnectMessage), 8)]
[JsonDerivedType(typeof(DataConnectResponseMessage), 9)]
public abstract class Message
{
    /// <summary>
    /// Being get-only, Type is written out but not read back; the subclass chosen by the
    /// discriminator fixes it.
    /// </summary>
    public abstract MessageType Type { get; }
}

public class AuthMessage : Message
{
    public override MessageType Type => MessageType.Auth;
    /// <summary>
    /// The empty-string defaults keep properties missing from the JSON from being null.
    /// </summary>
    public string Token { get; set; } = "";
    public string ClientId { get; set; } = "";
}

public class AuthResponseMessage : Message
{
    public override MessageType Type => MessageType.AuthResponse;
    public bool Success { get; set; }
    public string Error { get; set; } = "";
}

public class RegisterProxyMessage : Message
{
    public override MessageType Type => MessageType.RegisterProxy;
    public string ProxyName { get; set; } = "";
    public int LocalPort { get; set; }
    public int RemotePort { get; set; }
}

public class RegisterProxyResponseMessage : Message
{
    public override MessageType Type => MessageType.RegisterProxyResponse;
    public bool Success { get; set; }
    public string ProxyName { get; set; } = "";
    public string Error { get; set; } = "";
}

public class NewConnectionMessage : Message
{
    public override MessageType Type => MessageType.NewConnection;
    public string ConnectionId { get; set; } = "";
    public string ProxyName { get; set; } = "";
}

public class HeartbeatMessage : Message
{
    public override MessageType Type => MessageType.Heartbeat;
}

public class HeartbeatAckMessage : Message
{
    public override MessageType Type => MessageType.HeartbeatAck;
}

public class DataConnectMessage : Message
{
    public override MessageType Type => MessageType.DataConnect;
    public string ClientId { get; set; } = "";
    public string ConnectionId { get; set; } = "";
    public bool UseCompression { get; set; }
}

public class DataConnectResponseMessage : Message
{
    public override MessageType Type => MessageType.DataConnectResponse;
    public bool Success { get; set; }
    public bool UseCompression { get; set; }
}
