namespace SimpleTunnel.Shared;

public static class TcpRelay
{
    public record RelayStats(long BytesFromAToB, long BytesFromBToA);

    /// <summary>
    /// Copies both ways until either side ends or fails, then stops the other direction and
    /// returns the bytes copied each way.
    /// </summary>
    public static async Task<RelayStats> RelayWithStatsAsync(Stream a, Stream b, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var aToB = CopyAsync(a, b, cts.Token);
        var bToA = CopyAsync(b, a, cts.Token);
        await Task.WhenAny(aToB, bToA);
        cts.Cancel();
        return new RelayStats(await aToB, await bToA);
    }

    private static async Task<long> CopyAsync(Stream from, Stream to, CancellationToken ct)
    {
        var buffer = new byte[81920];
        long total = 0;
        try
        {
            int read;
            while ((read = await from.ReadAsync(buffer, ct)) > 0)
            {
                await to.WriteAsync(buffer.AsMemory(0, read), ct);
                await to.FlushAsync(ct);
                total += read;
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
        {
            // Either side closing or failing ends this direction.
        }
        return total;
    }
}
