/*
 * Exposes the UTF-8 bytes of "STUN" as a shared protocol marker.
 */
namespace SimpleTunnel.Shared;

public static class ProtocolConstants
{
    public static readonly byte[] MagicBytes = "STUN"u8.ToArray();
}
