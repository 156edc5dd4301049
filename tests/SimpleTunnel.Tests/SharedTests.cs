using System.Net;
using System.Net.Sockets;
using SimpleTunnel.Shared;

// Logger.ConfigWasEncrypted and the console are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SimpleTunnel.Tests;

public class SharedTests
{
    [Fact]
    public async Task Framing_ReturnsEachMessageAsItsOwnType_ThenNullAtEndOfStream()
    {
        var stream = new MemoryStream();
        await Protocol.WriteMessageAsync(stream, new RegisterProxyMessage { ProxyName = "web", LocalPort = 80, RemotePort = 7001 });
        await Protocol.WriteMessageAsync(stream, new HeartbeatMessage());
        // Rewind so the reads start at the first frame; the stream then holds exactly two frames,
        // and the third read must return null.
        stream.Position = 0;

        var register = Assert.IsType<RegisterProxyMessage>(await Protocol.ReadMessageAsync(stream));
        Assert.Equal(("web", 80, 7001), (register.ProxyName, register.LocalPort, register.RemotePort));
        Assert.IsType<HeartbeatMessage>(await Protocol.ReadMessageAsync(stream));
        Assert.Null(await Protocol.ReadMessageAsync(stream));
    }

    [Fact]
    public async Task Framing_RejectsTruncatedAndMalformedFrames()
    {
        var full = new MemoryStream();
        await Protocol.WriteMessageAsync(full, new HeartbeatMessage());
        // Dropping the last two bytes leaves the body shorter than its length prefix says, which
        // must throw rather than return a partial message.
        var truncated = new MemoryStream(full.ToArray()[..^2]);
        await Assert.ThrowsAsync<EndOfStreamException>(() => Protocol.ReadMessageAsync(truncated));

        var unknownType = "{\"$type\":99}"u8.ToArray();
        // The frame is a four-byte big-endian length prefix followed by the JSON body.
        var frame = new MemoryStream(new byte[] { 0, 0, 0, (byte)unknownType.Length }.Concat(unknownType).ToArray());
        await Assert.ThrowsAsync<InvalidDataException>(() => Protocol.ReadMessageAsync(frame));

        // A prefix of 0x7f000000 (about 2.1 billion bytes) with no body must be rejected as
        // invalid data, not as end of stream, so the length is checked before any body read.
        var hugeLength = new MemoryStream(new byte[] { 0x7f, 0, 0, 0 });
        await Assert.ThrowsAsync<InvalidDataException>(() => Protocol.ReadMessageAsync(hugeLength));
    }

    [Fact]
    public async Task Lz4Stream_SmallWriteReachesPeerWhileWriterStaysOpen()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        using var client = new TcpClient();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        using var server = await listener.AcceptTcpClientAsync();
        listener.Stop();

        var clientSide = new LZ4BidirectionalStream(client.GetStream(), createAsServer: false);
        var serverSide = new LZ4BidirectionalStream(server.GetStream(), createAsServer: true);
        // Bounds both reads so a frame held back by the compressor fails the test instead of
        // hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));

        // Neither writer is ever disposed, so this passes only if each write reaches the peer on
        // its own.
        await clientSide.WriteAsync("ping"u8.ToArray(), timeout.Token);
        var buffer = new byte[16];
        var read = await serverSide.ReadAsync(buffer, timeout.Token);
        Assert.Equal("ping"u8.ToArray(), buffer[..read]);

        // 5000 bytes is far more than the 16-byte buffer above and needs several reads to arrive.
        var reply = Enumerable.Repeat((byte)'x', 5000).ToArray();
        await serverSide.WriteAsync(reply, timeout.Token);
        var received = new byte[reply.Length];
        await clientSide.ReadExactlyAsync(received, timeout.Token);
        Assert.Equal(reply, received);
    }
}
