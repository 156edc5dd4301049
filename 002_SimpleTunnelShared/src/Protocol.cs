using System.Buffers.Binary;
using System.Text.Json;

namespace SimpleTunnel.Shared;

/// <summary>
/// Wire framing: a 4-byte big-endian length, then that many bytes of UTF-8 JSON written as
/// Message, so the "$type" discriminator travels with it.
/// </summary>
public static class Protocol
{
    public const int MaxMessageSize = 1024 * 1024;

    public static async Task WriteMessageAsync(Stream stream, Message message, CancellationToken ct = default)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(message);
        var frame = new byte[4 + json.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, json.Length);
        json.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// Returns null when the peer closed the stream before a new frame began.
    /// </summary>
    public static async Task<Message?> ReadMessageAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[4];
        if (!await ReadFrameAsync(stream, header, ct))
            return null;

        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > MaxMessageSize)
            throw new InvalidDataException($"Invalid message length {length}");

        var body = new byte[length];
        if (!await ReadFrameAsync(stream, body, ct))
            throw new EndOfStreamException("Stream ended inside a message");

        try
        {
            return JsonSerializer.Deserialize<Message>(body)
                ?? throw new InvalidDataException("Empty message");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"Invalid message: {ex.Message}", ex);
        }
        catch (NotSupportedException ex)
        {
            throw new InvalidDataException($"Invalid message: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Fills the buffer; false when the stream ends before its first byte, EndOfStreamException
    /// when it ends part-way.
    /// </summary>
    internal static async Task<bool> ReadFrameAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = await stream.ReadAtLeastAsync(buffer, buffer.Length, throwOnEndOfStream: false, ct);
        if (read == 0)
            return false;
        if (read < buffer.Length)
            throw new EndOfStreamException("Stream ended inside a frame");
        return true;
    }
}
