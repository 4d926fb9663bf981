/*
 * Tests the lease counting around raw frame buffers. RawFrameList and RawFrameWindow hold leases
 * from a RawOwnershipScope, and RawBufferPool reuses returned buffers within a total and an idle
 * byte budget. Owned creates frames under the Reader owner, lets the callee take its own leases,
 * then drops the creator's. Whatever the callee holds is then all that stays live, and
 * scope.Capture counts those owners.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

public class RawOwnershipTests
{
    private static readonly Y4mHeader Header = Y4mHeader.Parse("YUV4MPEG2 W4 H2 F25:1 C420jpeg");

    /// <summary>Makes owned frames, hands them to take, then drops the creator's leases.</summary>
    private static Y4mFrame[] Owned(RawOwnershipScope scope, int count, Action<Y4mFrame[]> take)
    {
        // Each frame is 12 bytes: a 4×2 luma plane plus two 2×1 chroma planes for 4:2:0.
        var leases = Enumerable.Range(0, count)
            .Select(_ => scope.Create(Header, null, null, new byte[Header.FrameBytes], 1, "Reader")).ToArray();
        var frames = leases.Select(lease => lease.Frame).ToArray();
        take(frames);
        foreach (var lease in leases) lease.Dispose();
        return frames;
    }

    [Fact]
    public void FrameListReleasesItsLeases()
    {
        var scope = new RawOwnershipScope();
        var released = new List<IDisposable>();
        var list = new RawFrameList("Cache", released.Add);
        var frames = Owned(scope, 4, list.AddRange);
        // After Owned returns, the list's four leases are the only live ones, all under Cache.
        Assert.Equal(4, scope.Capture().OwnerKinds["Cache"]);

        // With a release callback, a removed frame's lease is handed on, not disposed.
        list.RemoveAt(1);
        Assert.Equal([frames[0], frames[2], frames[3]], list);
        // The handed-on lease stays live until its receiver disposes it, so the count goes from 4
        // to 3 only then.
        Assert.Single(released);
        Assert.Equal(4, scope.Capture().LiveOwners);
        released[0].Dispose();
        Assert.Equal(3, scope.Capture().LiveOwners);

        list.Clear();
        Assert.Empty(list);
        // Clear hands on the remaining three leases, four in all, and disposing them empties the
        // scope.
        Assert.Equal(4, released.Count);
        foreach (var lease in released.Skip(1)) lease.Dispose();
        Assert.True(scope.Capture().IsEmpty);

        // Without one, RemoveAt frees at once; Dispose frees the rest, callback or not.
        var plain = new RawFrameList("Finite", null);
        Owned(scope, 2, plain.AddRange);
        plain.RemoveAt(0);
        // Without a callback, RemoveAt frees at once, leaving one of the two frames live.
        Assert.Equal(1, scope.Capture().LiveOwners);
        var deferred = new RawFrameList("Cache", released.Add);
        Owned(scope, 2, deferred.AddRange);
        plain.Dispose();
        deferred.Dispose();
        Assert.Equal(4, released.Count);
        Assert.True(scope.Capture().IsEmpty);
    }

    [Fact]
    public void ReaderReusesAReturnedBuffer()
    {
        var directory = TestMedia.NewDirectory();
        // Both budgets of 1 MiB far exceed one 12-byte frame, so the returned buffer is kept.
        var scope = new RawOwnershipScope(new RawBufferPool(1 << 20, 1 << 20));
        using var stream = File.OpenRead(TestMedia.WriteY4m(directory, 3, 4, 2));
        var reader = new Y4mReader(stream);

        var first = reader.ReadOwnedFrame(scope, 1)!;
        var buffer = first.Frame.RawPixels;
        Assert.Equal(TestMedia.Frame(0, 4, 2), buffer);
        first.Dispose();
        // After disposal the pool is open with 0 bytes rented and 12 idle bytes in one buffer. The
        // next read takes that same buffer back, giving 12 rented and none idle.
        Assert.Equal(new RawBufferPool.Snapshot(true, 0, 12, 1), scope.CapturePool());

        using var second = reader.ReadOwnedFrame(scope, 1)!;
        Assert.Same(buffer, second.Frame.RawPixels);
        Assert.Equal(TestMedia.Frame(1, 4, 2), second.Frame.RawPixels);
        Assert.Equal(new RawBufferPool.Snapshot(true, 12, 0, 0), scope.CapturePool());
        // Data throws InvalidOperationException for this pooled frame, while RawPixels reads its
        // bytes.
        Assert.Throws<InvalidOperationException>(() => second.Frame.Data);
        Directory.Delete(directory, true);
    }

    [Fact]
    public void PoolDropsBuffersPastItsBudgets()
    {
        // Idle budget: the second returned buffer would make 200 idle bytes of 150.
        var idle = new RawBufferPool(1000, 150);
        byte[] a = idle.Rent(100), b = idle.Rent(100);
        idle.Return(a);
        idle.Return(b);
        Assert.Equal(new RawBufferPool.Snapshot(true, 0, 100, 1), idle.Capture());
        // a was kept and is handed back for the next 100-byte rent. b was dropped, so that rent
        // gets a new array.
        Assert.Same(a, idle.Rent(100));
        Assert.NotSame(b, idle.Rent(100));
        // A buffer of another length is kept but never handed out for this one.
        idle.Return(idle.Rent(50));
        Assert.Equal(100, idle.Rent(100).Length);
        // The 50-byte buffer is the single idle buffer left.
        Assert.Equal(1, idle.Capture().IdleBuffers);

        // Total budget: while b is still rented, keeping a would hold 200 bytes of 150.
        var total = new RawBufferPool(150, 1000);
        a = total.Rent(100);
        b = total.Rent(100);
        total.Return(a);
        total.Return(b);
        // Only b was kept, because keeping a while b was still rented would have held 200 bytes. b
        // is reused, and the other rent gets a new array.
        Assert.Same(b, total.Rent(100));
        Assert.NotSame(a, total.Rent(100));

        // A closed pool drops its idle buffers and keeps none returned later.
        idle.Close();
        idle.Return(b);
        // RentedBytes is zeroed in the comparison because buffers rented earlier are still out.
        Assert.Equal(new RawBufferPool.Snapshot(false, 0, 0, 0), idle.Capture() with { RentedBytes = 0 });
    }

    [Fact]
    public void WindowHoldsFramesUntilItsLastShareIsDisposed()
    {
        var scope = new RawOwnershipScope();
        RawFrameWindow window = null!;
        // Capture takes its own leases inside Owned, so after the creator's leases drop, the
        // window alone keeps both frames alive.
        Owned(scope, 2, frames => window = RawFrameWindow.Capture(frames, "Window"));
        var share = window.Share();
        window.Dispose();
        // A second Dispose is tolerated. Neither call frees frames while a share is alive, so the
        // count stays 2.
        window.Dispose();
        Assert.Equal(2, scope.Capture().LiveOwners);
        // Sharing a disposed window throws, yet the earlier share holds the frames until its own
        // disposal empties the scope.
        Assert.Throws<ObjectDisposedException>(() => window.Share());
        share.Dispose();
        Assert.True(scope.Capture().IsEmpty);
    }
}
