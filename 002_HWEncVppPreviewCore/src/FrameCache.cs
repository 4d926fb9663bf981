/*
 * Keeps decoded preview frames in memory under a byte budget, in two forms: whole-request entries
 * found by an exact key and kept in LRU order, and time-mapped segments that are filled frame by
 * frame and joined ("stitched") with overlapping segments of the same content. A single lock
 * guards all mutable state. Overlap validation matches frames by timestamp and spot-checks pixels
 * before it records a validated edge; a mismatch turns stitching off for that content and discards
 * its other segments. Room is made by evicting the least recently used entry or unprotected
 * segment, then by trimming frames before the cursor, then by shrinking or dropping the
 * displayed-before segment. Raw releases triggered under the lock are queued and disposed after it
 * is released.
 */
using System.Collections.Concurrent;

namespace HWEncVppPreview.Core;

public sealed class FrameCache
{
    /// <summary>
    /// Divides the capacity to bound the frames kept around the displayed-before frame when that
    /// segment is shrunk. With a 1 GiB capacity the window may hold up to 128 MiB, or one frame if
    /// a single frame is larger.
    /// </summary>
    private const int BeforeWindowCapacityDivisor = 8;
    /// <summary>
    /// Fewest timestamp-matched frame pairs a closed segment needs to count as connected to an
    /// earlier one. A direct peer must also keep this many matches for reverse trimming, and for
    /// its edge to survive a before-window trim.
    /// </summary>
    private const int MinimumConnectedSafeFrameCount = 2;
    /// <summary>
    /// Guards every mutable field below. Monitor locks are re-entrant, so the internal *Owned
    /// methods can call the public methods while already holding it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Whole-request entries keyed by CacheKey; each value is the entry's node in _lru, so a lookup
    /// can move or drop it without searching the list.
    /// </summary>
    private readonly Dictionary<CacheKey, LinkedListNode<Entry>> _entries = new();
    /// <summary>
    /// The front holds the most recently used entry, and Last is the legacy eviction candidate.
    /// </summary>
    private readonly LinkedList<Entry> _lru = new();
    /// <summary>
    /// Time-mapped segments by id; ids only grow from one and Clear does not reset them, so a
    /// higher id always means a later segment.
    /// </summary>
    private readonly Dictionary<long, SegmentEntry> _segments = [];
    /// <summary>
    /// Segments still being filled. They are excluded from eviction, and an earlier active peer
    /// keeps overlap validation pending instead of rejecting it.
    /// </summary>
    private readonly HashSet<long> _activeSegments = [];
    /// <summary>
    /// Requests whose content had stitching rejected, matched by SameContent; every add checks
    /// first, so each content appears at most once.
    /// </summary>
    private readonly List<PreviewRequest> _stitchDisabled = [];
    /// <summary>
    /// Sources registered by BeginPendingSource. While a matching one is registered, segment
    /// lookups for that content report nothing.
    /// </summary>
    private readonly Dictionary<long, PreviewRequest> _pendingSources = [];
    private readonly long _capacityBytes;
    /// <summary>
    /// Sum of the bytes of all legacy entries and segments; every add or removal of frames adjusts
    /// it in the same step.
    /// </summary>
    private long _sizeBytes;
    private long _nextSegmentId;
    /// <summary>
    /// One recency counter shared by entries and segments, which lets EvictOne compare their
    /// LastUse values directly.
    /// </summary>
    private long _useSequence;
    /// <summary>
    /// Segment on the cursor. EvictOne never evicts it, and MakeRoom may only trim its frames that
    /// lie before _currentSeconds.
    /// </summary>
    private long? _currentSegmentId;
    /// <summary>
    /// Segment whose displayed frame is kept as long as possible. It is exempt from ordinary
    /// eviction and is only shrunk or dropped as a last resort through TryReclaimDisplayedBefore.
    /// </summary>
    private long? _displayedBeforeSegmentId;
    private long _displayedBeforeFrameId;
    /// <summary>
    /// -1, 0 or 1: the side toward which the displayed-before window may grow; 0 lets it grow both
    /// ways.
    /// </summary>
    private int _displayedBeforeDirection;
    private double _currentSeconds;
    private long _nextPendingId;
    /// <summary>
    /// Releases queued while _gate is held. RawReleaseGuard swaps in a new list and disposes the
    /// old one after the lock is released.
    /// </summary>
    private List<IDisposable> _rawReleases = new List<IDisposable>();

    /// <summary>
    /// The default capacity is 2^30 bytes (1 GiB). Zero is allowed and makes Store and every
    /// MakeRoom call refuse all frames; a negative value throws.
    /// </summary>
    public FrameCache(long capacityBytes = 1_073_741_824)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(capacityBytes);
        _capacityBytes = capacityBytes;
    }

    /// <summary>
    /// Counts legacy entries plus segments, not frames.
    /// </summary>
    public int Count
    {
        get
        {
            lock (_gate)
            {
                return _entries.Count + _segments.Count;
            }
        }
    }

    public long SizeBytes
    {
        get
        {
            lock (_gate)
            {
                return _sizeBytes;
            }
        }
    }

    public long CapacityBytes => _capacityBytes;

    /// <summary>
    /// Discards the physical request that produced the cached frames.
    /// </summary>
    public bool TryGet(PreviewRequest request, out IReadOnlyList<Y4mFrame> frames)
        => TryGet(request, out frames, out _);

    /// <summary>
    /// Exact-key lookup. On a hit the entry moves to the front of _lru and takes a fresh LastUse,
    /// so it becomes the last legacy candidate for eviction. On a miss, frames is empty and
    /// physicalRequest is null.
    /// </summary>
    public bool TryGet(
        PreviewRequest request,
        out IReadOnlyList<Y4mFrame> frames,
        out PreviewRequest physicalRequest)
    {
        // CacheKey runs CommandBuilder.Plan before the lock, so two requests with different
        // targets that plan to the same seek and frame count hit the same entry.
        var key = new CacheKey(request);
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var node))
            {
                frames = Array.Empty<Y4mFrame>();
                physicalRequest = null!;
                return false;
            }

            _lru.Remove(node);
            _lru.AddFirst(node);
            node.Value.LastUse = ++_useSequence;
            frames = node.Value.Frames;
            physicalRequest = node.Value.PhysicalRequest;
            return true;
        }
    }

    /// <summary>
    /// Replaces any entry with the same key, then evicts until the new bytes fit. When they cannot
    /// fit, the old entry stays removed and nothing is stored, without an error.
    /// </summary>
    public void Store(
        PreviewRequest request,
        IReadOnlyList<Y4mFrame> frames,
        PreviewRequest? physicalRequest = null)
    {
        ArgumentNullException.ThrowIfNull(frames);
        var key = new CacheKey(request);
        // The frames are copied into a private array first, so later changes to the caller's list
        // do not affect the entry or its byte count.
        var list = Array.AsReadOnly(frames.ToArray());
        long bytes = 0;
        foreach (var frame in list)
        {
            ValidateRawScope(frame);
            // checked makes a total that overflows long throw OverflowException before any cache
            // state changes.
            bytes = checked(bytes + frame.RawByteLength);
        }

        // Declared before the lock, so its Dispose, which flushes queued raw releases, runs after
        // the lock is exited.
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var existing))
            {
                Remove(existing);
            }

            if (_capacityBytes == 0 || bytes > _capacityBytes)
            {
                return;
            }
            // Written as size > capacity - bytes rather than size + bytes > capacity, so the
            // comparison cannot overflow; bytes ≤ capacity holds here. Example: capacity 100, size
            // 70, bytes 40 gives 70 > 60, so one eviction round runs.
            while (_sizeBytes > _capacityBytes - bytes)
            {
                // EvictOne drops whichever is less recently used, the oldest entry or the oldest
                // unprotected segment. When neither exists, the displayed-before segment is shrunk
                // or dropped, and if that also frees nothing the store is abandoned.
                if (!EvictOne())
                {
                    if (!TryReclaimDisplayedBefore(bytes, null, null, "legacy_capacity_after_other_entries"))
                    {
                        return;
                    }
                }
            }

            var storedPhysical = physicalRequest ?? request;
            // Fresh argument collections are stored with the physical request, so the stored copy
            // is not shared with the caller.
            storedPhysical = storedPhysical with
            {
                InputArgs = [.. storedPhysical.InputArgs],
                VppArgs = [.. storedPhysical.VppArgs]
            };
            // A raw lease is taken only when some frame has a raw owner; Remove and Clear hand it
            // back through DeferRawRelease.
            var entry = new Entry(key, list, bytes, storedPhysical)
            {
                LastUse = ++_useSequence,
                RawLease = list.Any(static frame => frame.RawOwner is not null)
                    ? RawFrameSetLease.Capture(list, "Cache")
                    : null
            };
            _entries.Add(key, _lru.AddFirst(entry));
            _sizeBytes += bytes;
        }
    }

    /// <summary>
    /// Releases every segment frame list and entry lease, then resets all state, including the
    /// stitch-disabled list, pending sources, cursor and displayed-before protection. Segment ids
    /// and the use counter keep counting.
    /// </summary>
    public void Clear()
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            foreach (var segment in _segments.Values)
            {
                DeferRawRelease(segment.Frames);
            }
            foreach (var node in _entries.Values)
            {
                if (node.Value.RawLease is not null)
                {
                    DeferRawRelease(node.Value.RawLease);
                }
            }
            _entries.Clear();
            _lru.Clear();
            _segments.Clear();
            _activeSegments.Clear();
            _stitchDisabled.Clear();
            _pendingSources.Clear();
            _currentSegmentId = null;
            ClearBeforeProtectionCore();
            _sizeBytes = 0;
        }
    }

    public bool TryGetAt(PreviewRequest request, double targetSeconds, out PreviewSegmentSnapshot? segment)
    {
        lock (_gate)
        {
            // A source for this content is still being produced, so no existing segment is
            // offered.
            if (_pendingSources.Values.Any(source => SameContent(source, request)))
            {
                segment = null;
                return false;
            }
            // When the cursor's segment for this content is marked unstitchable, no other segment
            // is returned for it.
            if (_currentSegmentId is { } currentId
                && _segments.TryGetValue(currentId, out var currentEntry)
                && SameContent(currentEntry.Request, request)
                && !currentEntry.CanStitch)
            {
                segment = null;
                return false;
            }
            // An eligible segment has a trusted clock, stitching allowed and at least one frame.
            // Its safe range must cover the target, or the target must be at a known input end,
            // and FrameSelector must pick a frame for it. The most recently used eligible segment
            // wins.
            var candidate = _segments.Values
                .Where(x => x.Clock.TrustedAbsolute
                    && x.CanStitch
                    && SameContent(x.Request, request)
                    && x.Frames.Count > 0
                    && (PreviewSafeRange.Contains(targetSeconds, x.SafeStart, x.SafeEnd)
                        || PreviewSafeRange.IsKnownInputEnd(request, Snapshot(x), targetSeconds))
                    && FrameSelector.Select(Snapshot(x), targetSeconds, request.Fps) >= 0)
                .OrderByDescending(x => x.LastUse)
                .FirstOrDefault();
            if (candidate is null)
            {
                segment = null;
                return false;
            }
            // Using a segment refreshes its LastUse, which pushes it to the back of the eviction
            // order.
            candidate.LastUse = ++_useSequence;
            segment = Snapshot(candidate);
            return true;
        }
    }

    /// <summary>
    /// Returns a token that starts at 1 and rises by one per call. EndPendingSource takes it back
    /// and ignores unknown or already-ended tokens.
    /// </summary>
    public long BeginPendingSource(PreviewRequest request)
    {
        lock (_gate)
        {
            long token = ++_nextPendingId;
            _pendingSources.Add(token, request);
            return token;
        }
    }

    public void EndPendingSource(long token)
    {
        lock (_gate)
        {
            _pendingSources.Remove(token);
        }
    }

    /// <summary>
    /// Clears the stitch-disabled marker for this content. If a marker was removed, or discard is
    /// true, every segment and legacy entry of the source is dropped as well; otherwise nothing
    /// changes.
    /// </summary>
    public void ResetSourceDiagnosis(PreviewRequest request, bool discard = false)
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            if (_stitchDisabled.RemoveAll(source => SameContent(source, request)) <= 0 && !discard)
            {
                return;
            }
            foreach (var segmentId in _segments.Values.Where(entry => SameContent(entry.Request, request))
                .Select(entry => entry.Id).ToArray())
            {
                RemoveSegmentCore(segmentId);
            }
            // MatchesSource ignores the planned seek and frame count, so entries for every time
            // range of the source are removed.
            foreach (var node in _entries.Where(pair => pair.Key.MatchesSource(request))
                .Select(pair => pair.Value).ToArray())
            {
                Remove(node);
            }
        }
    }

    /// <summary>
    /// Disables stitching for this content (one marker per content) and drops all its segments and
    /// legacy entries. CanStitch reports false until ResetSourceDiagnosis removes the marker.
    /// </summary>
    public void InvalidateSource(PreviewRequest request)
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            if (!_stitchDisabled.Any(source => SameContent(source, request)))
            {
                _stitchDisabled.Add(request);
            }
            foreach (var segmentId in _segments.Values.Where(entry => SameContent(entry.Request, request))
                .Select(entry => entry.Id).ToArray())
            {
                RemoveSegmentCore(segmentId);
            }
            foreach (var node in _entries.Where(pair => pair.Key.MatchesSource(request))
                .Select(pair => pair.Value).ToArray())
            {
                Remove(node);
            }
        }
    }

    public bool CanStitch(PreviewRequest request)
    {
        lock (_gate)
        {
            return !_stitchDisabled.Any(source => SameContent(source, request));
        }
    }

    public IReadOnlyList<PreviewFrameReference> GetNavigationFrames(PreviewRequest request)
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            // While a matching source is pending, no navigation frames are offered.
            if (_pendingSources.Values.Any(source => SameContent(source, request)))
            {
                return Array.Empty<PreviewFrameReference>();
            }
            // With an unstitchable current segment of this content, navigation is limited to that
            // segment's safe frames that have a trusted clock.
            if (_currentSegmentId is { } currentId
                && _segments.TryGetValue(currentId, out var currentEntry)
                && SameContent(currentEntry.Request, request)
                && !currentEntry.CanStitch)
            {
                var current = Snapshot(currentEntry);
                return Array.AsReadOnly(Enumerable.Range(0, current.Frames.Count)
                    .Select(index => new PreviewFrameReference(current, index))
                    .Where(frame => frame.IsSafe && frame.Clock.TrustedAbsolute)
                    .ToArray());
            }
            // Snapshots of all stitchable, trusted segments of this content are merged. ToArray
            // takes the snapshots before SelectMany, so each segment's frames are copied once.
            var stitchedMatches = FrameSelector.MergeNavigationFrames(
                _segments.Values
                    .Where(entry => entry.Clock.TrustedAbsolute
                        && entry.CanStitch
                        && SameContent(entry.Request, request))
                    .Select(Snapshot)
                    .ToArray()
                    .SelectMany(segment => Enumerable.Range(0, segment.Frames.Count)
                        .Select(index => new PreviewFrameReference(segment, index))));
            // If the merged result starts with a reference whose snapshot is not stitchable,
            // stitching is rejected as ambiguous. Only the newest segment of the content remains,
            // and only its safe frames are returned.
            if (stitchedMatches.Count > 0 && !stitchedMatches[0].Segment.CanStitch
                && _segments.TryGetValue(stitchedMatches[0].SegmentId, out var source))
            {
                var rejected = RejectStitch(source, "ambiguous_navigation");
                var survivor = Snapshot(rejected);
                return Array.AsReadOnly(Enumerable.Range(0, survivor.Frames.Count)
                    .Select(index => new PreviewFrameReference(survivor, index))
                    .Where(frame => frame.IsSafe).ToArray());
            }
            return stitchedMatches;
        }
    }

    /// <summary>
    /// Returns the run of connected safe ranges that contains request.TargetSeconds. The result is
    /// null while a matching source is pending, when the current segment of this content is
    /// unstitchable, or when no stitchable trusted segment covers the target.
    /// </summary>
    public (double Start, double End)? GetConnectedSafeRange(PreviewRequest request)
    {
        lock (_gate)
        {
            if (_pendingSources.Values.Any(source => SameContent(source, request)))
            {
                return null;
            }
            if (_currentSegmentId is { } currentId
                && _segments.TryGetValue(currentId, out var currentEntry)
                && SameContent(currentEntry.Request, request)
                && !currentEntry.CanStitch)
            {
                return null;
            }
            var containing = _segments.Values
                .Where(entry => SameContent(entry.Request, request)
                    && entry.Clock.TrustedAbsolute
                    && entry.CanStitch
                    && PreviewSafeRange.Contains(request.TargetSeconds, entry.SafeStart, entry.SafeEnd));
            if (!containing.Any())
            {
                return null;
            }
            // Only nonempty segments with a nonempty safe range take part; sorting by start lets
            // one pass merge overlapping or touching ranges.
            var ranges = _segments.Values
                .Where(entry => SameContent(entry.Request, request)
                    && entry.Clock.TrustedAbsolute
                    && entry.CanStitch
                    && entry.SafeEnd >= entry.SafeStart
                    && entry.Frames.Count > 0)
                .OrderBy(entry => entry.SafeStart)
                .ToArray();
            double mergedStart = double.NaN;
            double mergedEnd = double.NaN;
            foreach (var entry in ranges)
            {
                // A new run starts when PreviewSafeRange.IsAfter reports a gap after the running
                // end, and the finished run is returned at once if it covers the target. Example:
                // [0,2], [1.5,4], [5,6] with target 3 merge to [0,4]; if IsAfter reports the gap
                // at [5,6], (0,4) is returned.
                if (double.IsNaN(mergedStart) || PreviewSafeRange.IsAfter(entry.SafeStart, mergedEnd))
                {
                    if (!double.IsNaN(mergedStart)
                        && PreviewSafeRange.Contains(request.TargetSeconds, mergedStart, mergedEnd))
                    {
                        return (mergedStart, mergedEnd);
                    }
                    mergedStart = entry.SafeStart;
                    mergedEnd = entry.SafeEnd;
                }
                else
                {
                    mergedEnd = Math.Max(mergedEnd, entry.SafeEnd);
                }
            }
            return !double.IsNaN(mergedStart)
                && PreviewSafeRange.Contains(request.TargetSeconds, mergedStart, mergedEnd)
                ? (mergedStart, mergedEnd)
                : null;
        }
    }

    /// <summary>
    /// Creates an empty segment that Append fills and CompleteSegment closes. Its safe end starts
    /// at negative infinity, so it covers no time until the first frame arrives. Stitching starts
    /// allowed only with a trusted clock, and an active segment stays exempt from eviction until it
    /// is completed.
    /// </summary>
    public long BeginSegment(
        PreviewRequest request,
        PreviewClockMap clock,
        double safeStartSeconds,
        bool active = true)
    {
        long id;
        lock (_gate)
        {
            id = ++_nextSegmentId;
            // DeferRawRelease is passed as the frame list's release callback, so its releases
            // follow the same queue-or-dispose rule as the rest of the cache.
            var entry = new SegmentEntry(
                id,
                request,
                clock,
                safeStartSeconds,
                DeferRawRelease)
            {
                LastUse = ++_useSequence,
                CanStitch = clock.TrustedAbsolute
            };
            _segments.Add(id, entry);
            if (active)
            {
                _activeSegments.Add(id);
            }
        }
        return id;
    }

    // カーソル行の存命cacheを置き換え候補から外す。これはそのtargetをhit扱いする予告ではない。
    public void PinCurrent(long? segmentId, double currentSeconds)
    {
        lock (_gate)
        {
            // Also sets the time MakeRoom uses to decide which of the current segment's frames lie
            // before the cursor.
            _currentSegmentId = segmentId;
            _currentSeconds = currentSeconds;
        }
    }

    /// <summary>
    /// Records the segment, frame id and direction of the displayed-before frame; a null or unknown
    /// id clears the protection instead. A frameId of 0 marks no frame, which makes a later reclaim
    /// drop the whole segment.
    /// </summary>
    public void ProtectDisplayedBeforeSegment(
        long? id,
        long frameId = 0,
        int direction = 0)
    {
        lock (_gate)
        {
            if (id is { } segmentId && _segments.ContainsKey(segmentId))
            {
                _displayedBeforeSegmentId = segmentId;
                _displayedBeforeFrameId = frameId;
                // Only the sign is kept: any negative direction becomes -1 and any positive one
                // +1.
                _displayedBeforeDirection = Math.Sign(direction);
            }
            else
            {
                ClearBeforeProtectionCore();
            }
        }
    }

    /// <summary>
    /// Not a pure check: making room may already evict entries and segments or trim the current
    /// segment, even when it then reports false.
    /// </summary>
    public bool CanAppend(long segmentId, long bytes)
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            return _segments.ContainsKey(segmentId) && MakeRoom(bytes, segmentId, trimCurrent: true);
        }
    }

    /// <summary>
    /// Validation runs before the lock and throws for a frame from another ownership scope.
    /// </summary>
    public bool Append(long segmentId, Y4mFrame frame)
    {
        ValidateRawScope(frame);
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            // The appending segment is protected from eviction while room is made.
            if (!_segments.TryGetValue(segmentId, out var entry)
                || !MakeRoom(frame.RawByteLength, segmentId, trimCurrent: true))
            {
                return false;
            }

            // The first frame may map to a later input time than planned, so SafeStart is raised
            // to it; SafeStartIncludingFirst never lowers it.
            if (entry.Frames.Count == 0)
            {
                entry.SafeStart = SafeStartIncludingFirst(
                    entry.SafeStart,
                    entry.Clock,
                    frame,
                    entry.Request.Fps);
            }
            entry.Frames.Add(frame);
            entry.Bytes += frame.RawByteLength;
            _sizeBytes += frame.RawByteLength;
            // SafeEnd becomes the last frame's input time plus its duration. For example, a frame
            // at 2.0 s lasting 0.04 s gives 2.04.
            entry.SafeEnd = entry.Clock.ToInputSeconds(frame, entry.Frames.Count - 1, entry.Request.Fps)
                + FrameSelector.Duration(frame, entry.Request.Fps);
            entry.LastUse = ++_useSequence;
            // Open validation needs three matches and stops matching once it has three.
            ValidateAfterChange(entry, closed: false);
            // Validation may have discarded this segment as a non-surviving window of rejected
            // content. In that case the frame was still added, but false is returned.
            return _segments.ContainsKey(segmentId);
        }
    }

    /// <summary>
    /// Replaces the clock, raises SafeStart to the first frame's mapped time, and sets CanStitch
    /// from the new clock's trust. Overlap is not revalidated until the next Append or
    /// CompleteSegment.
    /// </summary>
    public void SetClock(long segmentId, PreviewClockMap clock)
    {
        lock (_gate)
        {
            if (_segments.TryGetValue(segmentId, out var entry))
            {
                entry.Clock = clock;
                entry.SafeStart = SafeStartIncludingFirst(
                    entry.SafeStart,
                    clock,
                    entry.Frames.FirstOrDefault(),
                    entry.Request.Fps);
                entry.CanStitch = clock.TrustedAbsolute;
            }
        }
    }

    /// <summary>
    /// Removes the id from the active set even when the segment is gone, then closes it. A closed
    /// segment needs only two matches per overlapping earlier peer, but fails outright with fewer.
    /// </summary>
    public void CompleteSegment(
        long segmentId,
        bool reachedInputEnd,
        double tailGuardSeconds = 0)
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            _activeSegments.Remove(segmentId);
            if (!_segments.TryGetValue(segmentId, out var entry))
            {
                return;
            }
            entry.ReachedInputEnd = reachedInputEnd;
            if (!reachedInputEnd)
            {
                // Without the input end, the last tailGuardSeconds are excluded; for example,
                // SafeEnd 10.0 with a 0.5 guard becomes 9.5.
                entry.SafeEnd -= tailGuardSeconds;
            }
            ValidateAfterChange(entry, closed: true);
        }
    }

    internal bool ContainsSegment(long segmentId)
    {
        lock (_gate)
        {
            return _segments.ContainsKey(segmentId);
        }
    }

    /// <summary>
    /// Returns a copy of the frame list, so later appends or trims do not change it.
    /// </summary>
    public PreviewSegmentSnapshot? GetSegment(long segmentId)
    {
        lock (_gate)
        {
            return _segments.TryGetValue(segmentId, out var entry) ? Snapshot(entry) : null;
        }
    }

    public void RemoveSegment(long segmentId)
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            RemoveSegmentCore(segmentId);
        }
    }

    /// <summary>
    /// Stores a finished segment in one step. Returns its snapshot, or null when overlap validation
    /// discards it, room cannot be made, or the reverse-window chain is missing.
    /// </summary>
    public PreviewSegmentSnapshot? StoreSegment(
        PreviewRequest request,
        IReadOnlyList<Y4mFrame> frames,
        PreviewClockMap clock,
        double safeStartSeconds,
        double safeEndSeconds,
        bool reachedInputEnd = false,
        bool reverseWindow = false,
        double? firstOutputInputSeconds = null,
        bool pinCurrent = false)
    {
        // Scopes are checked before the lock, so a frame from another scope throws before any
        // state changes.
        foreach (var frame in frames)
        {
            ValidateRawScope(frame);
        }
        long bytes = frames.Sum(x => x.RawByteLength);
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            // Unpinning first lets the old current segment be evicted while room is made. The new
            // id is pinned only once the segment is stored, so on failure no segment is current.
            if (pinCurrent)
            {
                _currentSegmentId = null;
                _currentSeconds = request.TargetSeconds;
            }
            long id = ++_nextSegmentId;
            // A finite first output time takes priority over the first frame's mapped time, and
            // either way the safe start only rises. For example, planned 3.0 with first output 3.2
            // gives 3.2.
            double guardedStart = firstOutputInputSeconds is { } firstSeconds && double.IsFinite(firstSeconds)
                ? Math.Max(safeStartSeconds, firstSeconds)
                : SafeStartIncludingFirst(safeStartSeconds, clock, frames.FirstOrDefault(), request.Fps);
            var entry = new SegmentEntry(
                id,
                request,
                clock,
                guardedStart,
                DeferRawRelease)
            {
                SafeEnd = safeEndSeconds,
                Bytes = bytes,
                LastUse = ++_useSequence,
                ReachedInputEnd = reachedInputEnd
            };
            bool ownershipTransferred = false;
            try
            {
                // From here the entry's frame list holds the frames; the finally block releases
                // them unless the segment was added to _segments.
                entry.Frames.AddRange(frames);
                // Validated against existing segments before insertion. A rejection here still
                // leaves this entry, which has the highest id, as the surviving window and removes
                // older inactive segments of the content.
                ValidateOverlap(entry, closed: true);
                // A reverse window needs the chain from the current segment to the target
                // protected; null means no chain exists, and the store is refused.
                HashSet<long>? reverseProtected = reverseWindow
                    ? ReverseProtectedSegments(request, request.TargetSeconds, request.TargetSeconds)
                    : null;
                // Reverse windows skip trimming the current segment, so the frames in the
                // protected chain stay intact.
                if ((reverseWindow && reverseProtected is null)
                    || !MakeRoom(bytes, null, reverseProtected, !reverseWindow))
                {
                    if (PerfTrace.Enabled)
                    {
                        PerfTrace.Write(
                            "cache.store_rejected",
                            entry.Id,
                            request.CorrelationId,
                            "capacity_after_overlap_check",
                            bytes,
                            _capacityBytes,
                            _sizeBytes,
                            entry.CanStitch,
                            !_stitchDisabled.Any(source => SameContent(source, request)),
                            entry.SafeStart,
                            entry.SafeEnd);
                    }
                    return null;
                }
                _segments.Add(id, entry);
                ownershipTransferred = true;
                _sizeBytes += bytes;
                // Revalidates now that the entry is in _segments, including later segments of the
                // same content; this can remove the entry itself.
                ValidateAfterChange(entry, closed: true);
                if (!_segments.ContainsKey(id))
                {
                    return null;
                }
                // If the new segment is linked to a displayed-before segment that was already
                // trimmed, the edge is dropped unless the two still share two timestamp matches.
                if (_displayedBeforeSegmentId is { } displayedNeighborId
                    && _segments.TryGetValue(displayedNeighborId, out var displayedNeighbor)
                    && displayedNeighbor.BeforeWindowTrimmed
                    && entry.Id != displayedNeighborId
                    && (entry.ValidatedPeers.Contains(displayedNeighborId)
                        || displayedNeighbor.ValidatedPeers.Contains(entry.Id)))
                {
                    DropInsufficientBeforePeerEdge(entry, displayedNeighbor);
                }
                if (pinCurrent)
                {
                    _currentSegmentId = id;
                }
                return Snapshot(entry);
            }
            finally
            {
                if (!ownershipTransferred)
                {
                    DeferRawRelease(entry.Frames);
                }
            }
        }
    }

    /// <summary>
    /// Raises a planned safe start to the input time of the first frame. The planned value is
    /// returned unchanged when there is no frame, its Xts is missing or not finite, or the mapped
    /// time is not finite.
    /// </summary>
    internal static double SafeStartIncludingFirst(
        double planned,
        PreviewClockMap clock,
        Y4mFrame? first,
        double fps)
    {
        if (first?.Xts is not { } xts || !double.IsFinite(xts))
        {
            return planned;
        }
        double value = clock.ToInputSeconds(first, 0, fps);
        if (!double.IsFinite(value))
        {
            return planned;
        }
        return Math.Max(planned, value);
    }

    /// <summary>
    /// Content identity ignores target time, seek and frame count; strings compare ordinally, and
    /// arguments must match in order.
    /// </summary>
    public static bool SameContent(PreviewRequest a, PreviewRequest b)
        => a.EncoderPath == b.EncoderPath
            && a.InputFile == b.InputFile
            && a.InputArgs.SequenceEqual(b.InputArgs, StringComparer.Ordinal)
            && a.VppArgs.SequenceEqual(b.VppArgs, StringComparer.Ordinal)
            && a.Capabilities == b.Capabilities
            && a.TimestampOriginSeconds == b.TimestampOriginSeconds;

    /// <summary>
    /// Validating a segment only looks at lower ids, so after a change every later segment of the
    /// same content is revalidated against it. Each later segment counts as closed unless it is
    /// still in the active set.
    /// </summary>
    private void ValidateAfterChange(SegmentEntry entry, bool closed)
    {
        ValidateOverlap(entry, closed);
        if (!_segments.ContainsKey(entry.Id))
        {
            return;
        }
        foreach (var later in _segments.Values
            .Where(peer => peer.Id > entry.Id && SameContent(peer.Request, entry.Request))
            .ToArray())
        {
            if (_segments.ContainsKey(later.Id))
            {
                // Earlier validation steps can remove segments, hence the existence check on each
                // one.
                ValidateOverlap(later, closed: !_activeSegments.Contains(later.Id));
            }
        }
    }

    /// <summary>
    /// Sets CanStitch: an untrusted clock or disabled content turns it off. For each earlier
    /// overlapping trusted peer not yet validated, frames are matched by timestamp and spot-checked
    /// for identical pixels. Enough matches with identical pixels record the peer as validated; too
    /// few leave the result pending or reject; a pixel mismatch rejects.
    /// </summary>
    private void ValidateOverlap(SegmentEntry entry, bool closed)
    {
        if (!entry.Clock.TrustedAbsolute)
        {
            entry.CanStitch = false;
            return;
        }
        if (_stitchDisabled.Any(source => SameContent(source, entry.Request)))
        {
            RejectStitch(entry);
            return;
        }
        bool pending = false;
        foreach (var previous in _segments.Values
            .Where(peer => peer.Id < entry.Id
                && peer.Clock.TrustedAbsolute
                && SameContent(peer.Request, entry.Request))
            .ToArray())
        {
            // Edges already proved are not rechecked, so one append only costs the peers that are
            // still unvalidated.
            if (entry.ValidatedPeers.Contains(previous.Id))
            {
                continue;
            }
            // The overlap is [max of the starts, min of the ends]; IsAfter(start, end) means the
            // safe ranges do not overlap, and the peer is skipped.
            double start = Math.Max(entry.SafeStart, previous.SafeStart);
            double end = Math.Min(entry.SafeEnd, previous.SafeEnd);
            if (PreviewSafeRange.IsAfter(start, end))
            {
                continue;
            }
            var newSnapshot = Snapshot(entry);
            var oldSnapshot = Snapshot(previous);
            // Leases both frame sets for the comparison. Disposal at the end of each iteration
            // goes through DeferRawRelease, so the lease is queued while the lock is held.
            using var deferredComparison = new DeferredRaw(
                this,
                RawFrameSetLease.Capture(
                    newSnapshot.Frames.Concat(oldSnapshot.Frames),
                    "StitchComparison"));
            var matchedPairs = new List<(
                PreviewFrameReference New,
                PreviewFrameReference Old)>();
            // Old frames sorted by input time allow the binary search below.
            var oldFrames = Enumerable.Range(0, oldSnapshot.Frames.Count)
                .Select(index => new PreviewFrameReference(oldSnapshot, index))
                .Where(frame => frame.IsSafe && frame.Frame.Xts is { } oldFrameXts
                    && double.IsFinite(oldFrameXts))
                .OrderBy(frame => frame.InputSeconds)
                .ToArray();
            // Each old frame may match only one new frame.
            var usedOldFrames = new HashSet<int>();
            for (int newIndex = 0; newIndex < newSnapshot.Frames.Count; newIndex++)
            {
                var newFrame = new PreviewFrameReference(newSnapshot, newIndex);
                if (!newFrame.IsSafe
                    || !PreviewSafeRange.Contains(newFrame.InputSeconds, start, end))
                {
                    continue;
                }
                PreviewFrameReference? best = null;
                double bestDistance = double.PositiveInfinity;
                // The search window is half a frame duration plus 1e-9 on each side. If Duration
                // is 1/30 s, the tolerance is about 0.0167 s, so a new frame at 1.000 s considers
                // old frames from about 0.983 s to 1.017 s.
                double tolerance = FrameSelector.Duration(
                        newFrame.Frame,
                        newSnapshot.PhysicalRequest.Fps) / 2
                    + 0.000000001;
                for (int index = LowerBound(
                        oldFrames,
                        newFrame.InputSeconds - tolerance);
                    index < oldFrames.Length
                        && oldFrames[index].InputSeconds <= newFrame.InputSeconds + tolerance;
                    index++)
                {
                    var oldFrame = oldFrames[index];
                    if (usedOldFrames.Contains(oldFrame.FrameIndex))
                    {
                        continue;
                    }
                    double distance = Math.Abs(
                        newFrame.InputSeconds - oldFrame.InputSeconds);
                    // The nearest old frame with the same timestamp wins; being near without the
                    // same timestamp is not enough.
                    if (FrameSelector.HaveSameTimestamp(newFrame, oldFrame)
                        && distance < bestDistance)
                    {
                        best = oldFrame;
                        bestDistance = distance;
                    }
                }
                if (best is not null)
                {
                    usedOldFrames.Add(best.FrameIndex);
                    matchedPairs.Add((newFrame, best));
                }
                // An open segment is still growing, so matching stops as soon as three pairs are
                // found, which is enough for the three pixel checks.
                if (!closed && matchedPairs.Count == 3)
                {
                    break;
                }
            }
            int required = closed ? MinimumConnectedSafeFrameCount : 3;
            if (matchedPairs.Count < required)
            {
                // An earlier peer that is still being filled can still gain frames, so the
                // decision waits.
                if (_activeSegments.Contains(previous.Id))
                {
                    pending = true;
                    continue;
                }
                // For closed entries this is always true, since required is 2; the pending branch
                // below is reached only by open entries.
                if (closed && matchedPairs.Count < MinimumConnectedSafeFrameCount)
                {
                    // When either side was shrunk by a before-window trim, too few matches do not
                    // reject the content. Any matched pair must still be pixel-identical, and the
                    // peer is skipped without recording an edge.
                    if (entry.BeforeWindowTrimmed || previous.BeforeWindowTrimmed)
                    {
                        foreach (var (currentNew, currentOld) in matchedPairs)
                        {
                            if (!currentNew.Frame.RawPixels.AsSpan()
                                .SequenceEqual(currentOld.Frame.RawPixels))
                            {
                                if (PerfTrace.Enabled)
                                {
                                    PerfTrace.Write(
                                        "cache.overlap_reject",
                                        entry.Id,
                                        previous.Id,
                                        entry.Request.CorrelationId,
                                        "pixel_mismatch",
                                        matchedPairs.Count,
                                        required,
                                        start,
                                        end,
                                        currentNew.Frame.Xts,
                                        currentOld.Frame.Xts);
                                }
                                RejectStitch(entry, "pixel_mismatch");
                                return;
                            }
                        }
                        continue;
                    }
                    if (PerfTrace.Enabled)
                    {
                        PerfTrace.Write(
                            "cache.overlap_reject",
                            entry.Id,
                            previous.Id,
                            entry.Request.CorrelationId,
                            "insufficient_timestamp_matches",
                            matchedPairs.Count,
                            required,
                            start,
                            end);
                    }
                    RejectStitch(entry, "insufficient_timestamp_matches");
                    return;
                }
                pending = true;
                continue;
            }
            // With two matches both pairs are checked; with more, the first, middle and last are
            // checked. For example, seven matches check offsets 0, 3 and 6.
            int[] checks = matchedPairs.Count == MinimumConnectedSafeFrameCount
                ? [0, 1]
                : [0, matchedPairs.Count / 2, matchedPairs.Count - 1];
            foreach (int offset in checks)
            {
                var (currentNew, currentOld) = matchedPairs[offset];
                if (!currentNew.Frame.RawPixels.AsSpan().SequenceEqual(currentOld.Frame.RawPixels))
                {
                    if (PerfTrace.Enabled)
                    {
                        PerfTrace.Write(
                            "cache.overlap_reject",
                            entry.Id,
                            previous.Id,
                            entry.Request.CorrelationId,
                            "pixel_mismatch",
                            matchedPairs.Count,
                            required,
                            start,
                            end,
                            currentNew.Frame.Xts,
                            currentOld.Frame.Xts);
                    }
                    RejectStitch(entry, "pixel_mismatch");
                    return;
                }
            }
            // The edge is stored only on the higher-id segment, so readers check both directions.
            entry.ValidatedPeers.Add(previous.Id);
        }
        // Any unresolved peer leaves stitching off until a later validation settles it.
        entry.CanStitch = !pending;
    }

    /// <summary>
    /// Returns the first index whose InputSeconds is at least time, or Length if there is none. For
    /// example, times 1.0, 1.1, 1.2 with time 1.05 give 1.
    /// </summary>
    private static int LowerBound(PreviewFrameReference[] frames, double time)
    {
        int low = 0;
        int high = frames.Length;
        while (low < high)
        {
            int middle = low + (high - low) / 2;
            if (frames[middle].InputSeconds < time)
            {
                low = middle + 1;
            }
            else
            {
                high = middle;
            }
        }
        return low;
    }

    /// <summary>
    /// Turns stitching off for the content. The entry is flagged and a disabled marker is added
    /// once. The newest segment of the content becomes the sole survivor and is returned; that is
    /// the entry itself when it is not yet stored.
    /// </summary>
    private SegmentEntry RejectStitch(
        SegmentEntry entry,
        string reason = "ambiguous_navigation")
    {
        // Logged only the first time, before the marker exists.
        if (PerfTrace.Enabled
            && !_stitchDisabled.Any(source => SameContent(source, entry.Request)))
        {
            PerfTrace.Write(
                "cache.stitch_reject",
                entry.Id,
                entry.Request.CorrelationId,
                reason,
                entry.SafeStart,
                entry.SafeEnd,
                entry.Frames.Count,
                _sizeBytes);
        }
        entry.CanStitch = false;
        if (!_stitchDisabled.Any(source => SameContent(source, entry.Request)))
        {
            _stitchDisabled.Add(entry.Request);
        }
        // 安全側へ倒し、同一contentの未使用候補も縫合へ出ないようにする。
        var targetWindow = _segments.Values
            .Where(peer => SameContent(peer.Request, entry.Request))
            .Append(entry)
            .MaxBy(peer => peer.Id)!;
        targetWindow.CanStitch = false;
        RemoveOtherSourceEntries(targetWindow);
        return targetWindow;
    }

    /// <summary>
    /// Removes the other segments of the same content, except active ones, which are only flagged
    /// unstitchable so their appends can continue. All legacy entries of the source are dropped.
    /// </summary>
    private void RemoveOtherSourceEntries(SegmentEntry entry)
    {
        foreach (var other in _segments.Values
            .Where(peer => peer.Id != entry.Id && SameContent(peer.Request, entry.Request))
            .Select(peer => peer.Id)
            .ToArray())
        {
            if (_activeSegments.Contains(other))
            {
                _segments[other].CanStitch = false;
            }
            else
            {
                RemoveSegmentCore(other);
            }
        }
        foreach (var node in _entries.Where(pair => pair.Key.MatchesSource(entry.Request))
            .Select(pair => pair.Value)
            .ToArray())
        {
            Remove(node);
        }
    }

    /// <summary>
    /// Frees space for bytes one round at a time. Each round evicts one entry or unprotected
    /// segment, or else drops the current segment's first frame if it lies before the cursor, or
    /// else shrinks or drops the displayed-before segment. Returns false when a round frees
    /// nothing; evictions already done stay done.
    /// </summary>
    private bool MakeRoom(
        long bytes,
        long? appendingSegment,
        HashSet<long>? protectedSegments = null,
        bool trimCurrent = true)
    {
        // Negative sizes, sizes above capacity and a zero capacity can never fit.
        if (bytes < 0 || bytes > _capacityBytes || _capacityBytes == 0)
        {
            return false;
        }
        while (_sizeBytes > _capacityBytes - bytes)
        {
            if (EvictOne(appendingSegment, protectedSegments))
            {
                continue;
            }
            bool trimmedCurrent = false;
            if (trimCurrent)
            {
                foreach (var entry in _segments.Values)
                {
                    if (entry.Id != _currentSegmentId || entry.Frames.Count == 0)
                    {
                        continue;
                    }
                    int selected = FrameSelector.Select(
                        Snapshot(entry),
                        _currentSeconds,
                        entry.Request.Fps);
                    double end = entry.Clock.ToInputSeconds(
                            entry.Frames[^1],
                            entry.Frames.Count - 1,
                            entry.Request.Fps)
                        + FrameSelector.Duration(
                            entry.Frames[^1],
                            entry.Request.Fps);
                    // Trimming is allowed only when the frame chosen for _currentSeconds is past
                    // index 0, or the cursor is at or beyond the segment end (with 1e-8
                    // tolerance). This keeps the displayed frame and the frames after it.
                    if (selected > 0 || _currentSeconds >= end - 0.00000001)
                    {
                        // One frame per round; the loop rechecks the free space before trimming
                        // again.
                        RemoveFirst(entry);
                        trimmedCurrent = true;
                        break;
                    }
                }
            }
            if (!trimmedCurrent
                && !TryReclaimDisplayedBefore(
                    bytes,
                    appendingSegment,
                    protectedSegments,
                    "capacity_after_current_prefix"))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Eligible segments exclude the one being appended, the current one, the displayed-before one
    /// unless includeDisplayedBefore is set, active ones, the current segment's direct left and
    /// right peers, and any in protectedSegments. The peer set is computed at call time; the filter
    /// runs lazily when enumerated.
    /// </summary>
    private IEnumerable<SegmentEntry> EvictableSegments(
        long? protectedSegment = null,
        HashSet<long>? protectedSegments = null,
        bool includeDisplayedBefore = false)
    {
        var directPeers = CurrentDirectPeerIds();
        return _segments.Values.Where(x =>
            x.Id != protectedSegment
            && x.Id != _currentSegmentId
            && (includeDisplayedBefore || x.Id != _displayedBeforeSegmentId)
            && !_activeSegments.Contains(x.Id)
            && !directPeers.Contains(x.Id)
            && !(protectedSegments?.Contains(x.Id) ?? false));
    }

    /// <summary>
    /// Removes the least recently used item among the tail of _lru and the evictable segments; on
    /// equal LastUse the legacy entry goes first. Returns false when there is nothing to evict.
    /// </summary>
    private bool EvictOne(
        long? protectedSegment = null,
        HashSet<long>? protectedSegments = null)
    {
        var segment = EvictableSegments(protectedSegment, protectedSegments)
            .OrderBy(x => x.LastUse)
            .FirstOrDefault();
        var lru = _lru.Last;
        if (lru is not null && (segment is null || lru.Value.LastUse <= segment.LastUse))
        {
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write(
                    "cache.evict_legacy",
                    lru.Value.PhysicalRequest.CorrelationId,
                    lru.Value.PhysicalRequest.TargetSeconds,
                    lru.Value.Bytes,
                    _currentSegmentId,
                    _currentSeconds,
                    protectedSegment);
            }
            Remove(lru);
            return true;
        }
        if (segment is not null)
        {
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write(
                    "cache.evict",
                    segment.Id,
                    segment.Request.CorrelationId,
                    segment.SafeStart,
                    segment.SafeEnd,
                    segment.Bytes,
                    _currentSegmentId,
                    _currentSeconds,
                    protectedSegment,
                    segment.SafeStart - _currentSeconds,
                    segment.SafeEnd - _currentSeconds,
                    _currentSegmentId is { } currentId
                        && _segments.TryGetValue(currentId, out var current)
                        && SameContent(current.Request, segment.Request));
            }
            RemoveSegmentCore(segment.Id);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Drops the oldest frame and advances FrameIndexOffset by one, because every remaining frame's
    /// index drops by one. SafeStart only rises to the new first frame's time; an emptied segment
    /// keeps its old range.
    /// </summary>
    private void RemoveFirst(SegmentEntry entry)
    {
        long bytes = entry.Frames[0].RawByteLength;
        entry.Frames.RemoveAt(0);
        entry.Clock = entry.Clock with
        {
            FrameIndexOffset = entry.Clock.FrameIndexOffset + 1
        };
        entry.Bytes -= bytes;
        _sizeBytes -= bytes;
        if (entry.Frames.Count > 0)
        {
            entry.SafeStart = Math.Max(
                entry.SafeStart,
                entry.Clock.ToInputSeconds(entry.Frames[0], 0, entry.Request.Fps));
        }
    }

    /// <summary>
    /// For an unknown id no bytes change, but the id is still cleared from the active set, the
    /// cursor and displayed-before protection.
    /// </summary>
    private void RemoveSegmentCore(long id)
    {
        if (_segments.Remove(id, out var segment))
        {
            _sizeBytes -= segment.Bytes;
            DeferRawRelease(segment.Frames);
        }
        _activeSegments.Remove(id);
        if (_currentSegmentId == id)
        {
            _currentSegmentId = null;
        }
        if (_displayedBeforeSegmentId == id)
        {
            ClearBeforeProtectionCore();
        }
    }

    /// <summary>
    /// Copies the frame list into a new array, so callers get a fixed view; activity comes from
    /// _activeSegments.
    /// </summary>
    private PreviewSegmentSnapshot Snapshot(SegmentEntry entry)
        => new(
            entry.Id,
            entry.Request,
            entry.Clock,
            Array.AsReadOnly(entry.Frames.ToArray()),
            entry.SafeStart,
            entry.SafeEnd,
            _activeSegments.Contains(entry.Id),
            entry.ReachedInputEnd)
        {
            CanStitch = entry.CanStitch
        };

    /// <summary>
    /// Hands the entry's lease, if any, to the deferral path and removes the entry from both the
    /// key map and the LRU list, keeping _sizeBytes in step.
    /// </summary>
    private void Remove(LinkedListNode<Entry> node)
    {
        if (node.Value.RawLease is not null)
        {
            DeferRawRelease(node.Value.RawLease);
        }
        _entries.Remove(node.Value.Key);
        _lru.Remove(node);
        _sizeBytes -= node.Value.Bytes;
    }

    /// <summary>
    /// Null for the public constructor. Releases are then disposed at once, and a frame with a raw
    /// owner can be stored only if that owner's scope is null.
    /// </summary>
    internal RawOwnershipScope? OwnershipScope { get; }
    internal int PendingRawReleaseCount { get { lock (_gate) return _rawReleases.Count; } }

    /// <summary>
    /// Throws when a frame's raw owner belongs to a different ownership scope than this cache.
    /// </summary>
    private void ValidateRawScope(Y4mFrame frame)
    {
        if (frame.RawOwner is { } owner && !ReferenceEquals(owner.Scope, OwnershipScope))
        {
            throw new InvalidOperationException("別の所有scopeのframeをcacheへ保存できません。");
        }
    }

    internal FrameCache(RawOwnershipScope scope, long capacityBytes = 1_073_741_824)
        : this(capacityBytes)
    {
        OwnershipScope = scope;
    }

    /// <summary>
    /// Without an ownership scope the item is disposed at once. With one, it is queued while this
    /// thread holds _gate and disposed immediately otherwise.
    /// </summary>
    private void DeferRawRelease(IDisposable item)
    {
        if (OwnershipScope is null)
        {
            item.Dispose();
            return;
        }
        if (Monitor.IsEntered(_gate))
        {
            _rawReleases.Add(item);
            return;
        }
        item.Dispose();
    }

    /// <summary>
    /// The guard must be created before the lock is taken, so that it is disposed after the lock is
    /// released.
    /// </summary>
    private RawReleaseGuard ReleaseRawOutsideGate() => new(this);

    /// <summary>
    /// The lock spans both the snapshot and the lease capture, so the segment's frames cannot be
    /// released or trimmed in between; GetSegment re-enters the same monitor.
    /// </summary>
    internal RawFrameSetLease? GetSegmentOwned(long id, string ownerKind)
    {
        lock (_gate)
        {
            var snapshot = GetSegment(id);
            return snapshot is null ? null : RawFrameSetLease.Capture(snapshot, ownerKind);
        }
    }

    /// <summary>
    /// Same pattern for a time lookup; the chosen segment's use counter is refreshed as in
    /// TryGetAt.
    /// </summary>
    internal RawFrameSetLease? TryGetAtOwned(
        PreviewRequest request,
        double time,
        string ownerKind)
    {
        lock (_gate)
        {
            return TryGetAt(request, time, out var segment)
                ? RawFrameSetLease.Capture(segment!, ownerKind)
                : null;
        }
    }

    /// <summary>
    /// Legacy lookup with the lease taken while the lock is still held; the hit also refreshes the
    /// entry's LRU position.
    /// </summary>
    internal RawFrameSetLease? TryGetOwned(
        PreviewRequest request,
        string ownerKind,
        out PreviewRequest physicalRequest)
    {
        lock (_gate)
        {
            return TryGet(request, out var frames, out physicalRequest)
                ? RawFrameSetLease.Capture(frames, ownerKind)
                : null;
        }
    }

    /// <summary>
    /// The inner GetNavigationFrames guard does not flush, because the lock is still held then.
    /// This outer guard flushes after the navigation lease is built and the lock is exited.
    /// </summary>
    internal OwnedNavigationLease GetNavigationFramesOwned(
        PreviewRequest request,
        string ownerKind)
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            return new OwnedNavigationLease(GetNavigationFrames(request), ownerKind);
        }
    }

    /// <summary>
    /// Estimates the bytes a reverse window could get: the larger of current free space and the
    /// room from trimming the current segment, plus everything evictable outside the protected
    /// chain and what the displayed-before segment can give. Returns 0 unless the connected range
    /// covers both boundary and target and a chain exists. Example: free 10, plan 50, reclaimable
    /// 30 gives 80.
    /// </summary>
    internal long ReverseWindowRoom(
        PreviewRequest request,
        double boundary,
        double target,
        double overlap)
    {
        lock (_gate)
        {
            var candidate = GetConnectedSafeRange(request);
            if (candidate is not var (candidateStart, candidateEnd)
                || !PreviewSafeRange.Contains(boundary, candidateStart, candidateEnd)
                || !PreviewSafeRange.Contains(target, candidateStart, candidateEnd))
            {
                return 0;
            }
            var reverseProtected = ReverseProtectedSegments(request, boundary, target);
            if (reverseProtected is null)
            {
                return 0;
            }
            long reclaimable = ReverseReclaimableBytes(reverseProtected);
            long immediateRoom = _capacityBytes - _sizeBytes;
            var roomPreview = ReverseRoomCore(request, boundary, target, overlap);
            return Math.Max(immediateRoom, roomPreview?.Plan ?? 0) + reclaimable;
        }
    }

    /// <summary>
    /// Makes room for bytes for a reverse window in stages and stops as soon as they fit. The
    /// stages are: free space, eviction outside the protected chain, trimming the current segment
    /// to the frames ReverseRoomCore keeps, and finally reclaiming the displayed-before segment.
    /// </summary>
    internal bool TryTrimReverseWindow(
        PreviewRequest request,
        double boundary,
        double target,
        double overlap,
        long bytes)
    {
        using var deferredRaw = ReleaseRawOutsideGate();
        lock (_gate)
        {
            var candidate = GetConnectedSafeRange(request);
            if (candidate is not var (candidateStart, candidateEnd)
                || !PreviewSafeRange.Contains(boundary, candidateStart, candidateEnd)
                || !PreviewSafeRange.Contains(target, candidateStart, candidateEnd)
                || bytes <= 0)
            {
                return false;
            }
            var reverseProtected = ReverseProtectedSegments(request, boundary, target);
            if (reverseProtected is null)
            {
                return false;
            }
            if (bytes <= _capacityBytes - _sizeBytes)
            {
                return true;
            }
            long reclaimable = ReverseReclaimableBytes(reverseProtected);
            var room = ReverseRoomCore(request, boundary, target, overlap);
            long maximum = Math.Max(
                _capacityBytes - _sizeBytes,
                room?.Plan ?? 0) + reclaimable;
            // Requests beyond the best-case estimate fail before anything is evicted.
            if (bytes > maximum)
            {
                return false;
            }
            while (bytes > _capacityBytes - _sizeBytes
                && EvictOne(protectedSegments: reverseProtected))
            {
                // 護衛したchainの外にある無関係segmentだけを一件ずつ解放する。
            }
            if (bytes <= _capacityBytes - _sizeBytes)
            {
                return true;
            }
            // The trim indices were computed before the eviction loop. That loop cannot touch the
            // current segment, because it is in the protected set, so the indices still apply.
            if (room is var (entry, first, last, _))
            {
                // For example, first 3 and last 8 keep six frames: three RemoveFirst calls, then
                // newest frames are dropped until six remain.
                int retained = last - first + 1;
                for (int index = 0; index < first; index++)
                {
                    RemoveFirst(entry);
                }
                bool trimmedNewest = entry.Frames.Count > retained;
                while (entry.Frames.Count > retained)
                {
                    long removedBytes = entry.Frames[entry.Frames.Count - 1].RawByteLength;
                    entry.Frames.RemoveAt(entry.Frames.Count - 1);
                    entry.Bytes -= removedBytes;
                    _sizeBytes -= removedBytes;
                }
                // Dropping newest frames shortens the safe end to the new last frame's end and
                // means the input end is no longer held.
                if (trimmedNewest)
                {
                    entry.SafeEnd = Math.Min(
                        entry.SafeEnd,
                        entry.Clock.ToInputSeconds(
                            entry.Frames[entry.Frames.Count - 1],
                            entry.Frames.Count - 1,
                            request.Fps)
                        + FrameSelector.Duration(entry.Frames[^1], request.Fps));
                    entry.ReachedInputEnd = false;
                }
                if (PerfTrace.Enabled)
                {
                    PerfTrace.Write(
                        "cache.reverse_trim",
                        entry.Id,
                        bytes,
                        _sizeBytes,
                        retained,
                        first,
                        trimmedNewest);
                }
            }
            if (bytes <= _capacityBytes - _sizeBytes)
            {
                return true;
            }
            if (TryReclaimDisplayedBefore(
                bytes,
                null,
                reverseProtected,
                "reverse_capacity_after_bridge_trim"))
            {
                return bytes <= _capacityBytes - _sizeBytes;
            }
            return false;
        }
    }

    /// <summary>
    /// Two segments are direct neighbours when both clocks are trusted and both may stitch. Their
    /// content must match, a validated edge must exist in either direction, and their safe ranges
    /// must still overlap.
    /// </summary>
    private static bool DirectlyConnected(SegmentEntry entry, SegmentEntry peer)
        => entry.Id != peer.Id
        && entry.Clock.TrustedAbsolute
        && peer.Clock.TrustedAbsolute
        && entry.CanStitch
        && peer.CanStitch
        && SameContent(entry.Request, peer.Request)
        && (entry.ValidatedPeers.Contains(peer.Id) || peer.ValidatedPeers.Contains(entry.Id))
        && !PreviewSafeRange.IsAfter(
            Math.Max(entry.SafeStart, peer.SafeStart),
            Math.Min(entry.SafeEnd, peer.SafeEnd));

    /// <summary>
    /// Picks the current segment's nearest direct neighbour on each side. Left starts before it
    /// (latest start wins); right ends after it (earliest end wins). Ties go to the most recently
    /// used, then the highest id. One peer can be both when it spans the current segment.
    /// </summary>
    private (SegmentEntry? Left, SegmentEntry? Right) CurrentDirectPeers()
    {
        if (_currentSegmentId is not { } currentId
            || !_segments.TryGetValue(currentId, out var current))
        {
            return (null, null);
        }
        var neighbors = _segments.Values
            .Where(peer => DirectlyConnected(current, peer))
            .ToArray();
        var left = neighbors
            .Where(peer => PreviewSafeRange.IsAfter(current.SafeStart, peer.SafeStart))
            .OrderByDescending(peer => peer.SafeStart)
            .ThenByDescending(peer => peer.LastUse)
            .ThenByDescending(peer => peer.Id)
            .FirstOrDefault();
        var right = neighbors
            .Where(peer => PreviewSafeRange.IsAfter(peer.SafeEnd, current.SafeEnd))
            .OrderBy(peer => peer.SafeEnd)
            .ThenByDescending(peer => peer.LastUse)
            .ThenByDescending(peer => peer.Id)
            .FirstOrDefault();
        return (left, right);
    }

    private HashSet<long> CurrentDirectPeerIds()
    {
        var (left, right) = CurrentDirectPeers();
        return new[] { left, right }
            .OfType<SegmentEntry>()
            .Select(peer => peer.Id)
            .ToHashSet();
    }

    /// <summary>
    /// Builds the set of segments a reverse window must keep: the current segment's direct peers
    /// and, when the current segment matches the content, the current segment plus the chains of
    /// direct connections from it to segments covering boundary and target. Returns null when
    /// either time cannot be reached.
    /// </summary>
    private HashSet<long>? ReverseProtectedSegments(
        PreviewRequest request,
        double boundary,
        double target)
    {
        var protectedSegments = CurrentDirectPeerIds();
        if (_currentSegmentId is not { } currentId
            || !_segments.TryGetValue(currentId, out var current)
            || !SameContent(current.Request, request))
        {
            return protectedSegments;
        }
        protectedSegments.Add(currentId);
        foreach (double required in new[] { boundary, target })
        {
            if (PreviewSafeRange.Contains(required, current.SafeStart, current.SafeEnd))
            {
                continue;
            }
            // Breadth-first search with parent links, so the chain found has the fewest hops;
            // neighbours are tried in recency order. Example: current [10,12] with the boundary
            // inside, target 5, edges current–B [7,10.5] and B–A [4,8]: the search protects
            // current, B and A.
            var path = new Dictionary<long, long> { [currentId] = currentId };
            var queue = new Queue<SegmentEntry>();
            queue.Enqueue(current);
            SegmentEntry? match = null;
            while (queue.TryDequeue(out var entry))
            {
                if (PreviewSafeRange.Contains(required, entry.SafeStart, entry.SafeEnd))
                {
                    match = entry;
                    break;
                }
                foreach (var candidate in _segments.Values
                    .Where(peer => !path.ContainsKey(peer.Id) && DirectlyConnected(entry, peer))
                    .OrderByDescending(peer => peer.LastUse)
                    .ThenByDescending(peer => peer.Id))
                {
                    path.Add(candidate.Id, entry.Id);
                    queue.Enqueue(candidate);
                }
            }
            if (match is null)
            {
                return null;
            }
            // Walks the parent links back to the current segment, adding each id on the way.
            long cursor = match.Id;
            while (cursor != currentId)
            {
                protectedSegments.Add(cursor);
                cursor = path[cursor];
            }
        }
        return protectedSegments;
    }

    /// <summary>
    /// Upper bound of the bytes freeable without touching the protected set: all evictable
    /// segments, every legacy entry, and the displayed-before segment shrunk to its displayed
    /// frame.
    /// </summary>
    private long ReverseReclaimableBytes(HashSet<long> protectedSegments)
        => EvictableSegments(protectedSegments: protectedSegments).Sum(entry => entry.Bytes)
            + _entries.Values.Sum(node => node.Value.Bytes)
            + (PlanDisplayedBeforeReclaim(
                0,
                null,
                protectedSegments,
                minimumWindow: true)?.ReleasedBytes ?? 0);

    /// <summary>
    /// Plans trimming the current segment to the frames a reverse step needs: from the first safe
    /// frame at or after the boundary through the frame after the target and every frame in the
    /// overlap span. The window is widened to keep two matched frames with each direct peer. The
    /// plan is the free space after the trim, returned only when positive. Example: capacity 100,
    /// size 90, segment 60, retained 20 gives 100 - 30 - 20 = 50.
    /// </summary>
    private (SegmentEntry Entry, int First, int Last, long Plan)? ReverseRoomCore(
        PreviewRequest request,
        double boundary,
        double target,
        double overlap)
    {
        if (_currentSegmentId is not { } currentId
            || !_segments.TryGetValue(currentId, out var entry)
            || !SameContent(entry.Request, request)
            || !entry.Clock.TrustedAbsolute
            || !entry.CanStitch
            || !PreviewSafeRange.Contains(boundary, entry.SafeStart, entry.SafeEnd)
            || !PreviewSafeRange.Contains(target, entry.SafeStart, entry.SafeEnd))
        {
            return null;
        }
        var snapshot = Snapshot(entry);
        int selected = FrameSelector.Select(snapshot, target, request.Fps);
        if (selected < 0)
        {
            return null;
        }
        int first = -1;
        // Keeps one frame beyond the selected one when it exists.
        int last = Math.Min(entry.Frames.Count - 1, selected + 1);
        int overlapCount = 0;
        for (int index = 0; index < entry.Frames.Count; index++)
        {
            double time = entry.Clock.ToInputSeconds(entry.Frames[index], index, request.Fps);
            if (!PreviewSafeRange.Contains(time, entry.SafeStart, entry.SafeEnd))
            {
                continue;
            }
            // A 2e-6 s tolerance lets a frame mapped just before the boundary count as the first
            // one.
            if (first < 0 && time >= boundary - 0.000002)
            {
                first = index;
            }
            if (PreviewSafeRange.Contains(time, boundary, boundary + overlap))
            {
                overlapCount++;
                last = Math.Max(last, index);
            }
        }
        // The start must be at or before the target, and at least two frames must fall in the
        // overlap span after the boundary.
        if (first < 0 || first > selected || overlapCount < 2)
        {
            return null;
        }
        var (left, right) = CurrentDirectPeers();
        foreach (var peer in new[] { left, right }.OfType<SegmentEntry>().DistinctBy(peer => peer.Id))
        {
            var matches = ReversePeerMatches(entry, peer);
            if (matches.Count < MinimumConnectedSafeFrameCount)
            {
                return null;
            }
            // A left peer keeps the last two matches, a right peer the first two, and a peer on
            // both sides the two matches nearest the selected frame.
            var chosen = peer.Id == left?.Id && peer.Id == right?.Id
                ? matches.OrderBy(index => Math.Abs(index - selected)).ThenBy(index => index).Take(2)
                : peer.Id == left?.Id
                    ? matches.TakeLast(2)
                    : matches.Take(2);
            first = Math.Min(first, chosen.Min());
            last = Math.Max(last, chosen.Max());
        }
        long retainedBytes = 0;
        for (int index = first; index <= last; index++)
        {
            retainedBytes += entry.Frames[index].RawByteLength;
        }
        long plan = _capacityBytes - (_sizeBytes - entry.Bytes) - retainedBytes;
        return plan > 0 ? (entry, first, last, plan) : null;
    }

    /// <summary>
    /// Matches the entry's safe frames inside the shared safe range to the peer's by timestamp,
    /// nearest first and one to one, as ValidateOverlap does but without pixel checks. Returns the
    /// entry's matched frame indices.
    /// </summary>
    private List<int> ReversePeerMatches(SegmentEntry entry, SegmentEntry peer)
    {
        double start = Math.Max(entry.SafeStart, peer.SafeStart);
        double end = Math.Min(entry.SafeEnd, peer.SafeEnd);
        var newSnapshot = Snapshot(entry);
        var previous = Snapshot(peer);
        var oldFrames = Enumerable.Range(0, previous.Frames.Count)
            .Select(index => new PreviewFrameReference(previous, index))
            .Where(frame => frame.IsSafe
                && PreviewSafeRange.Contains(frame.InputSeconds, start, end)
                && frame.Frame.Xts is { } x && double.IsFinite(x))
            .OrderBy(frame => frame.InputSeconds)
            .ToArray();
        var newFrames = Enumerable.Range(0, newSnapshot.Frames.Count)
            .Select(index => new PreviewFrameReference(newSnapshot, index))
            .Where(frame => frame.IsSafe && PreviewSafeRange.Contains(frame.InputSeconds, start, end));
        var usedOldFrames = new HashSet<int>();
        var matches = new List<int>();
        foreach (var newFrame in newFrames)
        {
            int bestOldIndex = -1;
            double bestDistance = double.PositiveInfinity;
            double tolerance = FrameSelector.Duration(
                newFrame.Frame,
                newSnapshot.PhysicalRequest.Fps) / 2 + 0.000000001;
            for (int index = LowerBound(
                    oldFrames,
                    newFrame.InputSeconds - tolerance);
                index < oldFrames.Length
                    && oldFrames[index].InputSeconds <= newFrame.InputSeconds + tolerance;
                index++)
            {
                var oldFrame = oldFrames[index];
                double distance = Math.Abs(newFrame.InputSeconds - oldFrame.InputSeconds);
                if (usedOldFrames.Contains(oldFrame.FrameIndex)
                    || !FrameSelector.HaveSameTimestamp(newFrame, oldFrame)
                    || distance >= bestDistance)
                {
                    continue;
                }
                bestOldIndex = oldFrame.FrameIndex;
                bestDistance = distance;
            }
            if (bestOldIndex < 0)
            {
                continue;
            }
            usedOldFrames.Add(bestOldIndex);
            matches.Add(newFrame.FrameIndex);
        }
        return matches;
    }

    /// <summary>
    /// A plan either keeps frames First through Last of Entry or, when EvictionReason is set,
    /// removes the whole segment with nothing retained.
    /// </summary>
    private sealed record BeforeReclaimPlan(
        SegmentEntry Entry,
        int First,
        int Last,
        long RetainedBytes,
        string? EvictionReason = null)
    {
        internal long ReleasedBytes => Entry.Bytes - RetainedBytes;
        internal bool EvictsEntry => EvictionReason is not null;
    }

    /// <summary>
    /// Plans how to shrink the displayed-before segment around its displayed frame. An untrusted
    /// clock or a missing frame id yields a whole-segment eviction plan. Otherwise the window grows
    /// in the allowed direction up to capacity / 8 (or one frame), then shrinks until the released
    /// bytes cover the shortfall. Returns null when even a one-frame window cannot cover it.
    /// </summary>
    private BeforeReclaimPlan? PlanDisplayedBeforeReclaim(
        long requiredBytes,
        long? protectedSegment,
        HashSet<long>? protectedSegments,
        bool minimumWindow = false)
    {
        if (_displayedBeforeSegmentId is not { } displayedBeforeId)
        {
            return null;
        }
        // The segment is only considered while it is otherwise evictable: not current, active, a
        // direct peer or protected.
        var entry = EvictableSegments(protectedSegment, protectedSegments, includeDisplayedBefore: true)
            .FirstOrDefault(candidate => candidate.Id == displayedBeforeId);
        if (entry is null)
        {
            return null;
        }
        if (!entry.Clock.TrustedAbsolute)
        {
            return new BeforeReclaimPlan(entry, 0, -1, 0, "untrusted_clock");
        }
        // A FrameId of 0 or less, or no frame with that id, counts as missing.
        int displayed = _displayedBeforeFrameId > 0
            ? Enumerable.Range(0, entry.Frames.Count)
                .FirstOrDefault(index => entry.Frames[index].FrameId == _displayedBeforeFrameId, -1)
            : -1;
        if (displayed < 0)
        {
            return new BeforeReclaimPlan(entry, 0, -1, 0, "frame_id_missing");
        }
        int first = displayed;
        int last = displayed;
        long retained = entry.Frames[displayed].RawByteLength;
        // Example: capacity 800 MB gives a 100 MB limit. With 10 MB frames, direction 0 and
        // displayed index 5 of 20, growth alternates back and forward and ends at frames 0 to 9
        // (100 MB), releasing 100 of the 200 MB.
        var maximum = Math.Max(_capacityBytes / BeforeWindowCapacityDivisor, retained);
        if (!minimumWindow)
        {
            while (true)
            {
                bool canGrowBackward = first > 0
                    && _displayedBeforeDirection <= 0
                    && entry.Frames[first - 1].RawByteLength <= maximum - retained;
                bool canGrowForward = last + 1 < entry.Frames.Count
                    && _displayedBeforeDirection >= 0
                    && entry.Frames[last + 1].RawByteLength <= maximum - retained;
                if (!canGrowBackward && !canGrowForward)
                {
                    break;
                }
                // Backward wins ties, so the window grows one frame back, then one forward.
                if (canGrowBackward && (!canGrowForward || displayed - first <= last - displayed))
                {
                    retained += entry.Frames[--first].RawByteLength;
                }
                else
                {
                    retained += entry.Frames[++last].RawByteLength;
                }
            }
            // Only the shortfall beyond current free space must be released.
            long requested = Math.Max(0, requiredBytes - (_capacityBytes - _sizeBytes));
            while (entry.Bytes - retained < requested && first < last)
            {
                // Shrinks from the side farther from the displayed frame; the displayed frame
                // itself always stays, because first < last.
                if (first < displayed && (last == displayed || displayed - first >= last - displayed))
                {
                    retained -= entry.Frames[first++].RawByteLength;
                }
                else
                {
                    retained -= entry.Frames[last--].RawByteLength;
                }
            }
            if (entry.Bytes - retained < requested)
            {
                return null;
            }
        }
        return new BeforeReclaimPlan(entry, first, last, retained);
    }

    /// <summary>
    /// Carries out the plan: either whole-segment eviction, or trimming to the window and then
    /// dropping edges to peers that no longer share two timestamp matches. Returns true when
    /// anything was freed, even if it is not yet enough; the callers loop.
    /// </summary>
    private bool TryReclaimDisplayedBefore(
        long requiredBytes,
        long? protectedSegment,
        HashSet<long>? protectedSegments,
        string stage)
    {
        var plan = PlanDisplayedBeforeReclaim(requiredBytes, protectedSegment, protectedSegments);
        // A trim plan that releases nothing counts as failure, so the callers' loops cannot repeat
        // without progress.
        if (plan is null || !plan.EvictsEntry && plan.ReleasedBytes <= 0)
        {
            return false;
        }
        var entry = plan.Entry;
        if (plan.EvictsEntry)
        {
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write(
                    "cache.evict",
                    entry.Id,
                    entry.Request.CorrelationId,
                    entry.SafeStart,
                    entry.SafeEnd,
                    entry.Bytes,
                    _currentSegmentId,
                    _currentSeconds,
                    protectedSegment,
                    entry.SafeStart - _currentSeconds,
                    entry.SafeEnd - _currentSeconds,
                    _currentSegmentId is { } currentId
                        && _segments.TryGetValue(currentId, out var current)
                        && SameContent(current.Request, entry.Request),
                    "displayed_before_last_resort",
                    plan.EvictionReason,
                    _displayedBeforeFrameId,
                    _displayedBeforeDirection,
                    stage);
            }
            RemoveSegmentCore(entry.Id);
            return true;
        }
        int oldCount = entry.Frames.Count;
        long oldBytes = entry.Bytes;
        int retainedCount = plan.Last - plan.First + 1;
        for (int index = 0; index < plan.First; index++)
        {
            RemoveFirst(entry);
        }
        bool trimmedNewest = entry.Frames.Count > retainedCount;
        while (entry.Frames.Count > retainedCount)
        {
            long removedBytes = entry.Frames[^1].RawByteLength;
            entry.Frames.RemoveAt(entry.Frames.Count - 1);
            entry.Bytes -= removedBytes;
            _sizeBytes -= removedBytes;
        }
        if (trimmedNewest)
        {
            entry.SafeEnd = Math.Min(
                entry.SafeEnd,
                entry.Clock.ToInputSeconds(
                    entry.Frames[^1],
                    entry.Frames.Count - 1,
                    entry.Request.Fps)
                + FrameSelector.Duration(entry.Frames[^1], entry.Request.Fps));
            entry.ReachedInputEnd = false;
        }
        // Marks the segment so that later overlap validation tolerates too few matches with it.
        entry.BeforeWindowTrimmed = true;
        foreach (var peer in _segments.Values.Where(peer =>
            peer.Id != entry.Id
            && (entry.ValidatedPeers.Contains(peer.Id) || peer.ValidatedPeers.Contains(entry.Id))))
        {
            DropInsufficientBeforePeerEdge(entry, peer);
        }
        if (PerfTrace.Enabled)
        {
            PerfTrace.Write(
                "cache.before_trim",
                entry.Id,
                entry.Request.CorrelationId,
                _displayedBeforeFrameId,
                _displayedBeforeDirection,
                stage,
                oldCount,
                entry.Frames.Count,
                oldBytes,
                entry.Bytes,
                plan.First,
                plan.Last,
                entry.Frames.Count == 1,
                entry.SafeStart,
                entry.SafeEnd);
        }
        return true;
    }

    /// <summary>
    /// Removes the validated edge in both directions when the pair shares fewer than two timestamp
    /// matches, which ends their direct connection.
    /// </summary>
    private void DropInsufficientBeforePeerEdge(SegmentEntry entry, SegmentEntry peer)
    {
        if (ReversePeerMatches(entry, peer).Count >= MinimumConnectedSafeFrameCount)
        {
            return;
        }
        entry.ValidatedPeers.Remove(peer.Id);
        peer.ValidatedPeers.Remove(entry.Id);
    }

    internal bool AreDirectlyConnected(long segmentId, long peerId)
    {
        lock (_gate)
        {
            return _segments.TryGetValue(segmentId, out var entry)
                && _segments.TryGetValue(peerId, out var peer)
                && DirectlyConnected(entry, peer);
        }
    }

    private void ClearBeforeProtectionCore()
    {
        _displayedBeforeSegmentId = null;
        _displayedBeforeFrameId = 0;
        _displayedBeforeDirection = 0;
    }

    /// <summary>
    /// Mutable state of one time-mapped segment, read and changed only under the cache lock.
    /// </summary>
    private sealed class SegmentEntry(
        long id,
        PreviewRequest request,
        PreviewClockMap clock,
        double safeStart,
        Action<IDisposable> release)
    {
        public long Id { get; } = id;
        public PreviewRequest Request { get; } = request;
        public PreviewClockMap Clock { get; set; } = clock;
        public double SafeStart { get; set; } = safeStart;
        /// <summary>
        /// Negative infinity keeps an empty segment's safe range empty.
        /// </summary>
        public double SafeEnd { get; set; } = double.NegativeInfinity;
        public RawFrameList Frames { get; } = new("Cache", release);
        public long Bytes { get; set; }
        public long LastUse { get; set; }
        public bool ReachedInputEnd { get; set; }
        public bool CanStitch { get; set; } = true;
        public bool BeforeWindowTrimmed { get; set; }
        // 同一期間が両者の絶対timestampから連続していることの監査済み記録。
        readonly HashSet<long> _validatedPeers = [];
        /// <summary>
        /// ValidateOverlap adds edges only to the higher-id segment, while trims may remove them
        /// from either side.
        /// </summary>
        public HashSet<long> ValidatedPeers => _validatedPeers;
    }

    /// <summary>
    /// Whole-request entry; LastUse shares the use counter with segments.
    /// </summary>
    private sealed record Entry(
        CacheKey Key,
        IReadOnlyList<Y4mFrame> Frames,
        long Bytes,
        PreviewRequest PhysicalRequest)
    {
        public long LastUse { get; set; }
        internal RawFrameSetLease? RawLease { get; init; }
    }

    /// <summary>
    /// Exact key: the source fields plus the planned seek and frame count from CommandBuilder.Plan,
    /// with the argument arrays copied.
    /// </summary>
    private sealed class CacheKey : IEquatable<CacheKey>
    {
        public CacheKey(PreviewRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            var plan = CommandBuilder.Plan(request);
            _encoderPath = request.EncoderPath;
            _inputFile = request.InputFile;
            _inputArgs = [.. request.InputArgs];
            _vppArgs = [.. request.VppArgs];
            _seekSeconds = plan.SeekSeconds;
            _frameCount = plan.FrameCount;
            _capabilities = request.Capabilities;
            _origin = request.TimestampOriginSeconds;
        }

        private readonly string _encoderPath;
        private readonly string _inputFile;
        private readonly string[] _inputArgs;
        private readonly string[] _vppArgs;
        private readonly double? _seekSeconds;
        private readonly int _frameCount;
        private readonly PreviewCapabilities _capabilities;
        private readonly double? _origin;

        /// <summary>
        /// Ignores the planned seek and frame count, so it matches every entry of one source.
        /// </summary>
        public bool MatchesSource(PreviewRequest request)
            => _encoderPath == request.EncoderPath
                && _inputFile == request.InputFile
                && _inputArgs.SequenceEqual(request.InputArgs, StringComparer.Ordinal)
                && _vppArgs.SequenceEqual(request.VppArgs, StringComparer.Ordinal)
                && _capabilities == request.Capabilities
                && _origin == request.TimestampOriginSeconds;

        public bool Equals(CacheKey? other)
            => other is not null
                && string.Equals(_encoderPath, other._encoderPath, StringComparison.Ordinal)
                && string.Equals(_inputFile, other._inputFile, StringComparison.Ordinal)
                && _inputArgs.AsSpan().SequenceEqual(other._inputArgs, StringComparer.Ordinal)
                && _vppArgs.AsSpan().SequenceEqual(other._vppArgs, StringComparer.Ordinal)
                && _seekSeconds == other._seekSeconds
                && _frameCount == other._frameCount
                && _capabilities == other._capabilities
                && _origin == other._origin;

        public override bool Equals(object? obj) => Equals(obj as CacheKey);

        public override int GetHashCode()
        {
            var hash = new HashCode();
            hash.Add(_encoderPath, StringComparer.Ordinal);
            hash.Add(_inputFile, StringComparer.Ordinal);
            foreach (var value in _inputArgs)
            {
                hash.Add(value, StringComparer.Ordinal);
            }
            // Adding each array's length keeps splits such as ["a","b"],[] and ["a"],["b"] from
            // feeding identical sequences into the hash.
            hash.Add(_inputArgs.Length);
            foreach (var value in _vppArgs)
            {
                hash.Add(value, StringComparer.Ordinal);
            }
            hash.Add(_vppArgs.Length);
            hash.Add(_seekSeconds);
            hash.Add(_frameCount);
            hash.Add(_capabilities);
            hash.Add(_origin);
            return hash.ToHashCode();
        }
    }

    private readonly struct RawReleaseGuard : IDisposable
    {
        private readonly FrameCache _cache;

        public RawReleaseGuard(FrameCache cache)
        {
            _cache = cache;
        }

        /// <summary>
        /// Skips when there is no ownership scope, since releases were then disposed at once. Also
        /// skips while this thread still holds the lock, which leaves the flush to an outer guard.
        /// The queue is swapped under the lock and disposed outside it.
        /// </summary>
        public void Dispose()
        {
            if (_cache.OwnershipScope is null || Monitor.IsEntered(_cache._gate))
            {
                return;
            }
            List<IDisposable> batch;
            lock (_cache._gate)
            {
                if (_cache._rawReleases.Count == 0)
                {
                    return;
                }
                batch = _cache._rawReleases;
                _cache._rawReleases = [];
            }
            foreach (var item in batch)
            {
                item.Dispose();
            }
        }
    }

    /// <summary>
    /// Routes a release through DeferRawRelease, so it is queued while the lock is held.
    /// </summary>
    private readonly struct DeferredRaw : IDisposable
    {
        private readonly FrameCache _cache;
        private readonly IDisposable _item;

        public DeferredRaw(FrameCache cache, IDisposable item)
        {
            _cache = cache;
            _item = item;
        }

        public void Dispose() => _cache.DeferRawRelease(_item);
    }
}
