using K4os.Compression.LZ4;

namespace SimpleTunnel.Shared;

/// <summary>
/// LZ4 both ways over one stream. Each write goes out at once as its own block, a 4-byte
/// big-endian length then an LZ4 pickle of the data, so the peer can read it while the writer
/// stays open. Both ends frame alike, so createAsServer changes nothing on the wire.
/// </summary>
public class LZ4BidirectionalStream : Stream
{
    /// <summary>
    /// Largest frame read from the peer, 16 MiB.
    /// </summary>
    private const int MaxBlockSize = 16 * 1024 * 1024;
    private readonly Stream _inner;
    private byte[] _pending = Array.Empty<byte>();
    private int _pendingOffset;

    public LZ4BidirectionalStream(Stream inner, bool createAsServer)
    {
        _inner = inner;
    }

    public override bool CanRead => true;
    public override bool CanWrite => true;
    public override bool CanSeek => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken ct = default)
    {
        // An empty block would unpickle to nothing, and ReadAsync would then return 0, which
        // readers take as end of stream.
        if (buffer.IsEmpty) return;
        await Protocol.WriteFrameAsync(_inner, LZ4Pickler.Pickle(buffer.Span), ct);
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
    {
        // A new block is read only after the last one is fully handed out, so a block larger than
        // the caller's buffer is spread over several reads.
        if (_pendingOffset == _pending.Length)
        {
            var block = await Protocol.ReadFrameAsync(_inner, MaxBlockSize, ct);
            // A null frame is passed on as end of stream.
            if (block == null)
                return 0;
            _pending = LZ4Pickler.Unpickle(block);
            _pendingOffset = 0;
        }

        var count = Math.Min(buffer.Length, _pending.Length - _pendingOffset);
        _pending.AsMemory(_pendingOffset, count).CopyTo(buffer);
        _pendingOffset += count;
        return count;
    }

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        WriteAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
        ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer, offset, count).GetAwaiter().GetResult();

    public override Task FlushAsync(CancellationToken ct) => _inner.FlushAsync(ct);
    public override void Flush() => _inner.Flush();
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // This stream owns the inner stream and disposes it too.
        if (disposing) _inner.Dispose();
        base.Dispose(disposing);
    }
}
