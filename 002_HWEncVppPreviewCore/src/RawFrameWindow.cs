using System.Diagnostics.CodeAnalysis;

namespace HWEncVppPreview.Core;

/// <summary>
/// A share-counted hold on a fixed list of frames. Each Share is a handle of its own; the hold is
/// released when the last handle is disposed.
/// </summary>
internal sealed class RawFrameWindow : IDisposable
{
    /// <summary>
    /// All handles of one window share one Hold. Shares counts undisposed handles, and locking on
    /// the Hold guards that count.
    /// </summary>
    private sealed class Hold(IDisposable? ownership)
    {
        internal readonly IDisposable? Ownership = ownership;
        internal int Shares = 1;
    }

    private sealed class LeaseSet(List<RawFrameLease> leases) : IDisposable
    {
        public void Dispose() { foreach (var lease in leases) lease.Dispose(); }
    }

    private readonly Hold _hold;
    private int _disposed;

    private RawFrameWindow(IReadOnlyList<Y4mFrame> frames, Hold hold)
    {
        Frames = frames;
        _hold = hold;
    }

    internal IReadOnlyList<Y4mFrame> Frames { get; }

    // 解放済みのframeがあればthrowする。
    internal static RawFrameWindow Capture(IReadOnlyList<Y4mFrame> frames, string kind)
    {
        var lease = RawFrameSetLease.Capture(frames, kind);
        // Frames come from the lease set, not from the caller's list.
        return new(lease.Frames, new(lease));
    }

    internal static bool TryCapture(IReadOnlyList<Y4mFrame> frames, string kind,
        [NotNullWhen(true)] out RawFrameWindow? window)
    {
        window = null;
        // The copy keeps later changes to the caller's list out of the window. Frames with no
        // RawOwner are kept without a lease.
        var copy = frames.ToArray();
        var leases = new List<RawFrameLease>();
        foreach (var frame in copy)
        {
            if (frame.RawOwner is null) continue;
            if (!RawFrameLease.TryCapture(frame, kind, out var lease))
            {
                // On any failure the leases already taken are released, so a false result holds
                // nothing.
                foreach (var taken in leases) taken.Dispose();
                return false;
            }
            leases.Add(lease);
        }
        window = new(Array.AsReadOnly(copy), new(new LeaseSet(leases)));
        return true;
    }

    /// <summary>
    /// Adopt takes no leases. It takes over ownership, which may be null, and disposes it with the
    /// last handle.
    /// </summary>
    internal static RawFrameWindow Adopt(IReadOnlyList<Y4mFrame> frames, IDisposable? ownership)
        => new(Array.AsReadOnly(frames.ToArray()), new(ownership));

    internal RawFrameWindow Share()
    {
        lock (_hold)
        {
            // Shares at zero means ownership is already disposed, so a released hold cannot be
            // revived.
            if (Volatile.Read(ref _disposed) != 0 || _hold.Shares == 0)
                throw new ObjectDisposedException(nameof(RawFrameWindow));
            _hold.Shares++;
        }
        return new(Frames, _hold);
    }

    internal RawFrameWindow? ShareIfSame(IReadOnlyList<Y4mFrame> frames)
    {
        // Frames must be the same objects in the same order. Equal content in different frame
        // objects gives null.
        if (frames.Count != Frames.Count) return null;
        for (int i = 0; i < frames.Count; i++)
            if (!ReferenceEquals(frames[i], Frames[i])) return null;
        return Share();
    }

    public void Dispose()
    {
        // The exchange makes Dispose run once per handle, so a repeated Dispose never decrements
        // Shares twice.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        bool last;
        lock (_hold) last = --_hold.Shares == 0;
        // Ownership is disposed outside the lock, and only by the handle that brought Shares to
        // zero.
        if (last) _hold.Ownership?.Dispose();
    }
}
