namespace Dorvidex.RemoteBridge;

internal static class BoundedBytes
{
    /// <summary>
    /// Reads the whole stream, throwing PayloadTooLargeException as soon as it passes maximum
    /// bytes; a maximum of 0 accepts only an empty stream.
    /// </summary>
    public static async Task<byte[]> ReadAsync(Stream source, int maximum, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[Math.Min(maximum, 81920) + 1];
        int count;
        while ((count = await source.ReadAsync(chunk, cancellationToken)) != 0)
        {
            if (buffer.Length + count > maximum) throw new PayloadTooLargeException();
            buffer.Write(chunk, 0, count);
        }
        return buffer.ToArray();
    }
}
