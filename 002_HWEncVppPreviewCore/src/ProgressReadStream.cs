namespace HWEncVppPreview.Core;

/// <summary>
/// Read-only pass-through that calls onRead after each read that returned data, so the server's
/// stdout reports progress to the current sink.
/// </summary>
internal sealed class ProgressReadStream(Stream inner, Action onRead) : Stream
{
    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    /// <summary>
    /// Array reads go through the span overload, so every read path reaches Notify exactly once.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer) => Notify(inner.Read(buffer));

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        Notify(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    private int Notify(int read)
    {
        // A read of zero bytes is end of stream or an empty buffer, so it reports no progress.
        if (read > 0) onRead();
        return read;
    }

    /// <summary>
    /// Flush does nothing because nothing is ever written.
    /// </summary>
    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        // This stream owns inner, so disposing it disposes inner too.
        if (disposing) inner.Dispose();
        base.Dispose(disposing);
    }
}
