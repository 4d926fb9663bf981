namespace HWEncVppPreview.Core;

/// <summary>
/// Reuses raw frame buffers of the same length. A returned buffer is kept only while the rented
/// and idle bytes stay within the total budget and the idle bytes within the idle budget;
/// otherwise it is dropped.
/// </summary>
internal sealed class RawBufferPool(long maximumBytes, long maximumIdleBytes)
{
    private readonly object _sync = new();
    private readonly Dictionary<int, Stack<byte[]>> _idle = [];
    private long _rentedBytes, _idleBytes;
    private int _idleBuffers;
    private bool _closed;
    private byte? _poison;

    internal static Snapshot Disabled { get; } = new(false, 0, 0, 0);

    internal byte[] Rent(int length)
    {
        lock (_sync)
        {
            _rentedBytes += length;
            if (_idle.TryGetValue(length, out var stack) && stack.TryPop(out var reused))
            {
                _idleBytes -= length;
                _idleBuffers--;
                return reused;
            }
        }
        // Exactly the requested length, since the cache counts buffer.Length.
        return new byte[length];
    }

    internal void Return(byte[] buffer)
    {
        lock (_sync)
        {
            _rentedBytes -= buffer.Length;
            // Poison marks a returned buffer, so a reader that kept it past release sees it.
            if (_poison is { } poison) buffer.AsSpan().Fill(poison);
            if (_closed || _idleBytes + buffer.Length > maximumIdleBytes
                || _rentedBytes + _idleBytes + buffer.Length > maximumBytes)
                return;
            if (!_idle.TryGetValue(buffer.Length, out var stack)) _idle.Add(buffer.Length, stack = new());
            stack.Push(buffer);
            _idleBytes += buffer.Length;
            _idleBuffers++;
        }
    }

    internal void ClearFreeBuffers()
    {
        lock (_sync)
        {
            _idle.Clear();
            _idleBytes = 0;
            _idleBuffers = 0;
        }
    }

    // 閉じた後に返されたbufferは保持せず捨てる。
    internal void Close()
    {
        lock (_sync) _closed = true;
        ClearFreeBuffers();
    }

    internal void SetReturnedBufferPoisonForTesting(byte value)
    {
        lock (_sync) _poison = value;
    }

    internal Snapshot Capture()
    {
        lock (_sync) return new(!_closed, _rentedBytes, _idleBytes, _idleBuffers);
    }

    internal sealed record Snapshot(bool Enabled, long RentedBytes, long IdleBytes, int IdleBuffers);
}
