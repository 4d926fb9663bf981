/*
 * Tracks reference-counted ownership of raw frame buffers. Each created frame gets an owner that
 * starts with one token, and each lease adds a token counted under its kind string. The final
 * Release removes the owner from the live table and hands its buffer back to the pool it was
 * rented from, if any. One lock guards every counter and the live table, and the pool return
 * happens after that lock is left. Capture takes a consistent snapshot of the counters, live
 * owners and per-caller TryRetain statistics.
 */
using System.Collections.ObjectModel;

namespace HWEncVppPreview.Core;

/// raw frameの所有scope。frameごとにtokenを数え、
/// 最終tokenの解放で所属rawを解放する。
internal sealed class RawOwnershipScope
{
    private readonly RawBufferPool? _pool;
    /// <summary>
    /// Both ids start at zero and are pre-incremented, so the first frame and run ids are 1.
    /// </summary>
    private long _nextFrame, _nextRun;
    /// <summary>
    /// _liveBytes rises on every create and falls on every final release; _peak keeps the largest
    /// value it reached.
    /// </summary>
    private long _newOwners, _newBytes, _released, _releasedBytes, _liveBytes, _peak;
    private long _retains, _tokenReleases;
    private long _tryAttempts, _trySuccesses, _tryFailures;
    private sealed class TryRetainCounts { internal long Attempts, Successes, Failures; }
    internal sealed record TryRetainCallerState(
        long Attempts,
        long Successes,
        long Failures);
    private readonly Object _gate = new();
    private readonly Dictionary<long, RawFrameOwner> _live = [];
    /// <summary>
    /// TryRetain attempt, success and failure counts, keyed ordinally by the kind string passed as
    /// the caller.
    /// </summary>
    private readonly Dictionary<string, TryRetainCounts> _tryByCaller = new(StringComparer.Ordinal);
    internal RawOwnershipScope(RawBufferPool? pool = null) => _pool = pool;
    internal void ClearFreeBuffers() => _pool?.ClearFreeBuffers();
    internal void ClosePool() => _pool?.Close();
    internal void SetReturnedBufferPoisonForTesting(byte value) =>
        _pool?.SetReturnedBufferPoisonForTesting(value);
    internal RawBufferPool.Snapshot CapturePool() => _pool?.Capture() ?? RawBufferPool.Disabled;
    /// <summary>
    /// With no pool, a fresh array is allocated and never returned anywhere. With a pool, the
    /// rented buffer is tied to that pool, and it goes back at once if building the lease throws.
    /// </summary>
    internal RawFrameLease RentReader(Y4mHeader header, double? xts,
        double? xdur, long runId)
    {
        if (_pool == null) return Create(header, xts, xdur, new byte[header.FrameBytes], runId, "Reader");
        byte[] b = _pool.Rent(header.FrameBytes);
        try { return CreateCore(header, xts, xdur, b, runId, "Reader", _pool); }
        catch { _pool.Return(b); throw; }
    }
    internal long NewRunId() { lock (_gate) return ++_nextRun; }
    /// <summary>
    /// A null return pool means this caller-supplied buffer is only dropped on final release, never
    /// pooled.
    /// </summary>
    internal RawFrameLease Create(Y4mHeader header, double? xts, double? xdur,
        byte[] buffer, long runId, string kind)
        => CreateCore(header, xts, xdur, buffer, runId, kind, null);
    private RawFrameLease CreateCore(Y4mHeader header, double? xts, double? xdur,
        byte[] buffer, long runId, string kind, RawBufferPool? returnPool)
    {
        lock (_gate)
        {
            var owner = new RawFrameOwner(this, ++_nextFrame, runId, buffer, returnPool);
            // The header is copied so that later edits to the caller's header cannot change this
            // frame.
            var frame = new Y4mFrame(Freeze(header), xts, xdur, owner, true);
            owner.Frame = frame;
            var lease = new RawFrameLease(frame, owner, kind);
            // The creating lease counts as the first token under its kind.
            owner.Kinds.Add(kind, 1); owner.Tokens = 1;
            _live.Add(owner.FrameId, owner); _retains++; _newOwners++;
            _newBytes += buffer.Length; _liveBytes += buffer.Length;
            // Example: live frames of 100 and 200 bytes give _peak 300, and it stays 300 after one
            // of them is released.
            _peak = Math.Max(_peak, _liveBytes);
            return lease;
        }
    }
    /// <summary>
    /// Callers must hold _gate and have already checked that the owner is alive.
    /// </summary>
    private RawFrameLease RetainCore(RawFrameOwner owner, string kind)
    {
        var lease = new RawFrameLease(owner.Frame, owner, kind);
        owner.Kinds[kind] = owner.Kinds.GetValueOrDefault(kind) + 1;
        _retains++; owner.Tokens++;
        return lease;
    }
    internal RawFrameLease Retain(RawFrameOwner owner, string kind)
    {
        lock (_gate)
        {
            // Unlike TryRetain, this does not check the owner's scope and does not count attempts.
            if (!_live.ContainsKey(owner.FrameId) || owner.Buffer == null)
                throw new ObjectDisposedException(nameof(RawFrameLease));
            return RetainCore(owner, kind);
        }
    }
    /// scope所属かつ生存する時だけtokenを作る。所属確認をlockより前に行う。
    internal bool TryRetain(RawFrameOwner owner, string kind,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out RawFrameLease? lease)
    {
        ArgumentNullException.ThrowIfNull(kind);
        // This check runs before the lock, so a wrong-scope call is not counted as an attempt.
        if (!ReferenceEquals(owner.Scope, this))
        {
            throw new ArgumentException("別の所有scopeのframeは取得できません。",
                nameof(owner));
        }
        lock (_gate)
        {
            _tryAttempts++;
            if (!_tryByCaller.TryGetValue(kind, out var caller))
                _tryByCaller.Add(kind, caller = new());
            caller.Attempts++;
            // The retain fails if the id is no longer live, a different owner holds that id, the
            // buffer was cleared, or no tokens remain.
            if (!_live.TryGetValue(owner.FrameId, out var current) ||
                !ReferenceEquals(current, owner) || owner.Buffer == null ||
                owner.Tokens <= 0)
            {
                _tryFailures++; caller.Failures++;
                lease = null; return false;
            }
            lease = RetainCore(owner, kind);
            _trySuccesses++; caller.Successes++;
            return true;
        }
    }
    internal void Release(RawFrameOwner owner, string kind)
    {
        byte[]? free = null; RawBufferPool? returnPool = null;
        lock (_gate)
        {
            if (owner.Tokens <= 0)
                throw new InvalidOperationException("raw所有権の二重解放です。");
            _tokenReleases++;
            // Kind counts are removed at zero, so Kinds holds only the kinds still outstanding.
            long left = --owner.Kinds[kind];
            if (left == 0) owner.Kinds.Remove(kind);
            // Example: Tokens 2→1 returns here. Tokens 1→0 falls through and frees the owner.
            if (--owner.Tokens != 0) return;
            free = owner.Buffer; owner.Buffer = null; _live.Remove(owner.FrameId);
            _released++; _releasedBytes += owner.Bytes; _liveBytes -= owner.Bytes;
            returnPool = owner.ReturnPool;
        }
        // The buffer is returned outside the lock, and owners with no pool simply drop it.
        if (free != null) returnPool?.Return(free);
    }
    internal State Capture()
    {
        lock (_gate)
        {
            var kinds = new Dictionary<string, long>(StringComparer.Ordinal);
            // Sums kind counts over all live owners. Example: two owners each holding one "Reader"
            // token give Reader=2.
            foreach (var o in _live.Values) foreach (var kv in o.Kinds)
                kinds[kv.Key] = kinds.GetValueOrDefault(kv.Key) + kv.Value;
            // Copies the mutable counters into records so the snapshot no longer changes.
            ReadOnlyDictionary<string, TryRetainCallerState> tryByCaller = new(
                _tryByCaller.ToDictionary(
                    pair => pair.Key,
                    pair => new TryRetainCallerState(
                        pair.Value.Attempts,
                        pair.Value.Successes,
                        pair.Value.Failures),
                    StringComparer.Ordinal));
            // LiveTokens totals the owners' tokens, and each owner's Kinds is copied so later
            // retains do not show through.
            return new State(true, _newOwners, _newBytes, _released, _releasedBytes,
                _live.Count, _liveBytes, _peak, _live.Values.Sum(x => x.Tokens),
                kinds, [.. _live.Values.Select(x => new OwnerState(
                    x.FrameId, x.RawRunId, x.Bytes, x.Tokens,
                    new Dictionary<string, long>(x.Kinds)))],
                _retains, _tokenReleases, _tryAttempts, _trySuccesses,
                _tryFailures, tryByCaller)
            { Pool = _pool?.Capture() };
        }
    }
    /// <summary>
    /// ExtTags is copied into a new dictionary and wrapped read-only, so the frozen header shares
    /// no mutable map with the source.
    /// </summary>
    private static Y4mHeader Freeze(Y4mHeader h) => new()
    {
        Width = h.Width, Height = h.Height, FpsNum = h.FpsNum, FpsDen = h.FpsDen,
        Interlace = h.Interlace, SarNum = h.SarNum, SarDen = h.SarDen,
        Chroma = h.Chroma, BitDepth = h.BitDepth, ColorSpaceTag = h.ColorSpaceTag,
        ExtTags = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>(h.ExtTags))
    };

    internal sealed record OwnerState(long FrameId, long RawRunId, long Bytes, long Tokens,
        IReadOnlyDictionary<string, long> Kinds);
    internal sealed record State(bool Owned, long NewOwners, long NewBytes,
        long FinalReleases, long FinalReleasedBytes, long LiveOwners,
        long LiveBytes, long PeakBytes, long LiveTokens,
        IReadOnlyDictionary<string, long> OwnerKinds,
        IReadOnlyList<OwnerState> Live, long TotalRetains,
        long TotalTokenReleases, long TryRetainAttempts, long TryRetainSuccesses,
        long TryRetainFailures,
        IReadOnlyDictionary<string, TryRetainCallerState> TryRetainsByCaller)
    { public bool IsEmpty => LiveOwners == 0 && LiveTokens == 0; public RawBufferPool.Snapshot Pool { get; init; }
    }
}
