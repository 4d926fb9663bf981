/*
 * Keeps raw Y4M frame buffers retained while other code holds them. Each owned frame carries a
 * RawFrameOwner, and its RawOwnershipScope hands out and takes back retentions. RawFrameLease
 * wraps one such retention, and RawFrameSetLease holds one lease per owned frame in a snapshot
 * list. OwnedPreviewEnvelope and OwnedNavigationLease tie those retentions to notification
 * payloads and navigation references. Frames with no RawOwner are wrapped but never retained, and
 * every lease returned by a Capture or Retain call must be disposed on its own.
 */
using System.Diagnostics.CodeAnalysis;

namespace HWEncVppPreview.Core;

internal sealed class RawFrameOwner(
    RawOwnershipScope scope,
    long frameId,
    long rawRunId,
    byte[] buffer,
    RawBufferPool? returnPool = null)
{
    internal readonly RawOwnershipScope Scope = scope;
    internal readonly long FrameId = frameId;
    internal readonly long RawRunId = rawRunId;
    /// <summary>
    /// Bytes is captured at construction, so it stays readable after Buffer has been set to null.
    /// </summary>
    internal readonly long Bytes = buffer.Length;
    internal byte[]? Buffer = buffer;
    internal readonly RawBufferPool? ReturnPool = returnPool;
    internal Y4mFrame? Frame;
    internal long Tokens;
    internal readonly Dictionary<string, long> Kinds = new(StringComparer.Ordinal);
    /// <summary>
    /// The volatile read lets a caller on another thread see a Buffer that was set to null; a null
    /// Buffer throws ObjectDisposedException instead of returning null.
    /// </summary>
    internal byte[] ReadBuffer() => Volatile.Read(ref Buffer)
        ?? throw new ObjectDisposedException(nameof(RawFrameLease));
}

internal sealed class RawFrameLease : IDisposable
{
    private readonly object _gate = new();
    private Y4mFrame? _frame;
    private RawFrameOwner? _owner;
    private readonly string _kind;
    internal RawFrameLease(Y4mFrame frame, RawFrameOwner? owner, string kind)
    { _frame = frame; _owner = owner; _kind = kind; }
    internal Y4mFrame Frame { get { lock (_gate)
        return _frame ?? throw new ObjectDisposedException(nameof(RawFrameLease)); } }
    internal Y4mHeader Header => Frame.Header;
    internal double? Xts => Frame.Xts;
    internal double? Xdur => Frame.Xdur;
    internal long FrameId => Frame.FrameId;
    internal long RawRunId => Frame.RawRunId;
    internal ReadOnlyMemory<byte> Pixels => Frame.RawPixels;
    internal bool Owned => _owner != null;
    internal static RawFrameLease Capture(Y4mFrame frame, string ownerKind)
    {
        // A frame without an owner gets a lease that retains nothing, and disposing that lease
        // only clears its frame reference.
        if (frame.RawOwner is not { } owner) return new(frame, null, ownerKind);
        return owner.Scope.Retain(owner, ownerKind);
    }
    /// <summary>
    /// Returns false only when the frame has an owner and its scope refuses the retention; a frame
    /// without an owner always succeeds.
    /// </summary>
    internal static bool TryCapture(Y4mFrame frame, string ownerKind,
        [NotNullWhen(true)] out RawFrameLease? lease)
    {
        if (frame.RawOwner is not { } owner)
        {
            lease = new(frame, null, ownerKind);
            return true;
        }
        if (owner.Scope.TryRetain(owner, ownerKind, out lease))
            return true;
        if (PerfTrace.Enabled) PerfTrace.Write("raw.try_retain_failed",
            new { frame = frame.FrameId, raw_run = frame.RawRunId, owner = ownerKind });
        return false;
    }
    /// <summary>
    /// Gives a separate lease on the same frame with its own kind. The lock stops a Dispose running
    /// at the same time from clearing _frame partway through.
    /// </summary>
    internal RawFrameLease Retain(string ownerKind)
    { lock (_gate) return Capture(_frame ?? throw new ObjectDisposedException(nameof(RawFrameLease)), ownerKind); }
    /// <summary>
    /// A null _frame marks the lease as disposed, so a second Dispose does nothing and each lease
    /// releases its owner at most once. Release runs after the lock is left, so the scope's work
    /// never runs while _gate is held.
    /// </summary>
    public void Dispose()
    {
        RawFrameOwner? owner;
        lock (_gate)
        {
            if (_frame is null) return;
            _frame = null;
            owner = _owner;
            _owner = null;
        }
        if (owner is not null) owner.Scope.Release(owner, _kind);
    }
}

internal sealed class RawFrameSetLease : IDisposable
{
    private readonly object _gate = new();
    private RawFrameLease[]? _leases;
    private IReadOnlyList<Y4mFrame> _frames;
    private PreviewSegmentSnapshot? _segment;
    /// <summary>
    /// The input is copied to an array first, so it is enumerated only once. Frames without an
    /// owner stay in the list but get no lease. If a Capture throws partway, the leases already
    /// taken are disposed before the exception is rethrown, so no retention is left behind.
    /// </summary>
    private RawFrameSetLease(IEnumerable<Y4mFrame> frames, string kind, PreviewSegmentSnapshot? segment)
    {
        var retained = new List<RawFrameLease>();
        var copy = frames.ToArray();
        try { foreach (var f in copy) if (f.RawOwner is not null) retained.Add(RawFrameLease.Capture(f, kind)); }
        catch { foreach (var lease in retained) lease.Dispose(); throw; }
        // _leases is non-null even when it is empty; Check relies on this to tell a live set from
        // a disposed one.
        _leases = [.. retained];
        _frames = Array.AsReadOnly(copy);
        // The segment copy points at the snapshot, so Segment.Frames always matches the frames
        // this set retained.
        _segment = segment is null ? null : segment with { Frames = _frames };
    }
    internal static RawFrameSetLease Capture(IEnumerable<Y4mFrame> frames, string kind)
        => new(frames, kind, null);
    internal static RawFrameSetLease Capture(PreviewSegmentSnapshot segment, string kind)
        => new(segment.Frames, kind, segment);
    private void Check()
    {
        if (_leases is null) throw new ObjectDisposedException(nameof(RawFrameSetLease));
    }
    internal IReadOnlyList<Y4mFrame> Frames { get
    { lock (_gate) { Check(); return _frames; } } }
    internal PreviewSegmentSnapshot? Segment { get
    { lock (_gate) { Check(); return _segment; } } }
    /// <summary>
    /// Retains every owned frame again into a new set that is disposed on its own.
    /// </summary>
    internal RawFrameSetLease Retain(string kind)
    { lock (_gate) { Check(); return new(_frames, kind, _segment); } }
    internal RawFrameLease RetainOne(int index, string kind)
    { lock (_gate) { Check(); return RawFrameLease.Capture(_frames[index], kind); } }
    /// <summary>
    /// The indices are turned into frames inside the lock. An out-of-range index throws from the
    /// indexer before anything is retained. The subset carries no segment.
    /// </summary>
    internal RawFrameSetLease RetainSubset(IEnumerable<int> indices, string kind)
    { lock (_gate) { Check(); return new(indices.Select(i => _frames[i]).ToArray(), kind, null); } }
    public void Dispose()
    {
        RawFrameLease[]? leases;
        // Swapping the fields under the lock makes Dispose idempotent. Frames becomes empty, and
        // the leases are released outside the lock.
        lock (_gate) { leases = _leases; _leases = null; _frames = Array.Empty<Y4mFrame>(); _segment = null; }
        if (leases is not null) foreach (var l in leases) l.Dispose();
    }
}

internal sealed class OwnedPreviewEnvelope : IDisposable
{
    private const string CompletionWindowKind = "NotificationCompletionWindow";
    private const string Id0WindowKind = "NotificationId0Window";

    internal PreviewFrameResult? FrameReady { get; }
    internal PreviewCompletion? Completed { get; }
    internal PreviewSegmentUpdate? SegmentUpdated { get; }
    private RawFrameSetLease? _raw;
    private RawFrameWindow? _finiteWindow;
    private readonly bool _hasFiniteWindow;
    internal OwnedPreviewEnvelope(
        PreviewFrameResult? frame = null,
        PreviewCompletion? completed = null,
        PreviewSegmentUpdate? update = null,
        string ownerKind = "Notification")
    {
        if (completed is not null)
        {
            // The completed frame list is copied into a read-only array, so later changes to the
            // caller's list cannot change what is retained.
            completed = completed with
            {
                Frames = Array.AsReadOnly(completed.Frames.ToArray())
            };
        }
        FrameReady = frame;
        Completed = completed;
        SegmentUpdated = update;
        IEnumerable<Y4mFrame> frames = frame is null ? [] : [frame.Frame];
        // A completion window exists when Completed has no segment or its SegmentId is 0 or less.
        // For example, a null Segment gives a window and SegmentId 3 does not. Without a window,
        // the completed frames are not added to the retained set.
        var hasCompletionWindow = completed is not null && completed.Segment is not { SegmentId: > 0 };
        if (hasCompletionWindow) frames = frames.Concat(completed!.Frames)
            .Concat(completed.Segment?.Frames ?? []);
        if (update is not null && update.Segment.SegmentId <= 0)
            frames = frames.Concat(update.Segment.Frames);
        _hasFiniteWindow = hasCompletionWindow || (update is not null && update.Segment.SegmentId <= 0);
        // Deduplicating by reference retains a frame only once when it appears both as FrameReady
        // and in a completion or segment list.
        var raw = frames.Distinct<Y4mFrame>(ReferenceEqualityComparer.Instance).ToArray();
        // Envelopes with a window retain through RawFrameWindow under a fixed kind; ownerKind is
        // used only for the RawFrameSetLease path.
        if (_hasFiniteWindow)
        {
            _finiteWindow = RawFrameWindow.Capture(raw,
                hasCompletionWindow ? CompletionWindowKind : Id0WindowKind);
            return;
        }
        _raw = RawFrameSetLease.Capture(raw, ownerKind);
    }
    private OwnedPreviewEnvelope(PreviewFrameResult? frame,
        PreviewCompletion? completed, PreviewSegmentUpdate? update,
        RawFrameSetLease? raw, RawFrameWindow? finiteWindow)
    {
        FrameReady = frame;
        Completed = completed;
        SegmentUpdated = update;
        _raw = raw;
        _finiteWindow = finiteWindow;
        _hasFiniteWindow = finiteWindow is not null;
    }
    /// <summary>
    /// A single frame still goes into a RawFrameWindow, so the envelope takes the window path.
    /// Returns false when the window cannot be captured. If construction fails, the window is
    /// disposed before the exception is rethrown.
    /// </summary>
    internal static bool TryCreateFrame(PreviewFrameResult value,
        [NotNullWhen(true)] out OwnedPreviewEnvelope? envelope)
    {
        ArgumentNullException.ThrowIfNull(value);
        envelope = null;
        if (!RawFrameWindow.TryCapture([value.Frame], "Notification", out var window)) return false;
        try
        {
            envelope = new(value, null, null, null, window);
            return true;
        }
        catch { window.Dispose(); throw; }
    }
    /// <summary>
    /// The new envelope shares the same payload objects but holds its own shared window or retained
    /// set. Either of them is disposed if construction throws, and a disposed envelope throws.
    /// </summary>
    internal OwnedPreviewEnvelope Retain(string ownerKind)
    {
        ArgumentNullException.ThrowIfNull(ownerKind);
        if (_hasFiniteWindow)
        {
            var window = (Volatile.Read(ref _finiteWindow)
                ?? throw new ObjectDisposedException(nameof(OwnedPreviewEnvelope))).Share();
            try { return new(FrameReady, Completed, SegmentUpdated, null, window); }
            catch { window.Dispose(); throw; }
        }
        var raw = (Volatile.Read(ref _raw)
            ?? throw new ObjectDisposedException(nameof(OwnedPreviewEnvelope))).Retain(ownerKind);
        try { return new(FrameReady, Completed, SegmentUpdated, raw, null); }
        catch { raw.Dispose(); throw; }
    }
    /// <summary>
    /// Returns a window share that the caller must dispose, or null for an envelope without a
    /// window. Either kind throws once disposed.
    /// </summary>
    internal RawFrameWindow? ShareFiniteWindow()
    {
        if (_hasFiniteWindow) return (Volatile.Read(ref _finiteWindow)
            ?? throw new ObjectDisposedException(nameof(OwnedPreviewEnvelope))).Share();
        if (Volatile.Read(ref _raw) is null)
            throw new ObjectDisposedException(nameof(OwnedPreviewEnvelope));
        return null;
    }
    /// <summary>
    /// Interlocked.Exchange makes sure each held lease or window is disposed only once, even when
    /// Dispose is called at the same time from several threads.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _raw, null)?.Dispose();
        Interlocked.Exchange(ref _finiteWindow, null)?.Dispose();
    }
}

internal sealed class OwnedNavigationLease : IDisposable
{
    internal IReadOnlyList<PreviewFrameReference> References { get; }
    private RawFrameSetLease? _raw;
    /// <summary>
    /// Retains every frame of every referenced segment once, deduplicated by reference. References
    /// is kept as the list the caller passed in.
    /// </summary>
    internal OwnedNavigationLease(IReadOnlyList<PreviewFrameReference> references, string kind)
    {
        References = references;
        _raw = RawFrameSetLease.Capture(references.SelectMany(x => x.Segment.Frames)
            .Distinct<Y4mFrame>(ReferenceEqualityComparer.Instance), kind);
    }
    public void Dispose() { Interlocked.Exchange(ref _raw, null)?.Dispose(); }
}
