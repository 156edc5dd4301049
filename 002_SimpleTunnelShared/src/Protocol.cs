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

    public static Task WriteMessageAsync(Stream stream, Message message, CancellationToken ct = default) =>
        WriteFrameAsync(stream, JsonSerializer.SerializeToUtf8Bytes(message), ct);

    /// <summary>
    /// Returns null when the peer closed the stream before a new frame began.
    /// </summary>
    public static async Task<Message?> ReadMessageAsync(Stream stream, CancellationToken ct = default)
    {
        var body = await ReadFrameAsync(stream, MaxMessageSize, ct);
        if (body == null)
            return null;

        try
        {
            return JsonSerializer.Deserialize<Message>(body)
                ?? throw new InvalidDataException("Empty message");
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException)
        {
            throw new InvalidDataException($"Invalid message: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Writes the payload behind its 4-byte big-endian length, in one write, and flushes.
    /// </summary>
    internal static async Task WriteFrameAsync(Stream stream, byte[] payload, CancellationToken ct)
    {
        var frame = new byte[4 + payload.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, payload.Length);
        payload.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct);
        await stream.FlushAsync(ct);
    }

    /// <summary>
    /// Reads one length-prefixed payload; null when the stream ends before the frame begins,
    /// EndOfStreamException when it ends inside it, InvalidDataException for a length outside
    /// 1..maxSize.
    /// </summary>
    internal static async Task<byte[]?> ReadFrameAsync(Stream stream, int maxSize, CancellationToken ct)
    {
        var header = new byte[4];
        var read = await stream.ReadAtLeastAsync(header, header.Length, throwOnEndOfStream: false, ct);
        if (read == 0)
            return null;
        if (read < header.Length)
            throw new EndOfStreamException("Stream ended inside a frame header");

        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        if (length <= 0 || length > maxSize)
            throw new InvalidDataException($"Invalid frame length {length}");

        var payload = new byte[length];
        if (await stream.ReadAtLeastAsync(payload, length, throwOnEndOfStream: false, ct) < length)
            throw new EndOfStreamException("Stream ended inside a frame");
        return payload;
    }
}
