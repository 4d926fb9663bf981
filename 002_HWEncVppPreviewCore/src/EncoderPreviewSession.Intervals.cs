/*
 * Manages the After interval of a preview session and the navigation state that frame stepping
 * relies on. Backend segment updates arrive possibly off the UI thread and are coalesced into one
 * pending post. The post is applied through _post, where ApplySegmentWithWindow installs the
 * interval segment, requests and raw frame hold, resolves neighbor steps and records completion.
 * Request contexts are matched by correlation id and judged current by edit epoch and generation.
 * Navigation uses only trusted-absolute clocks built by ClockFor, plus an anchor frame kept across
 * steps. Tracked tasks share _taskLock, and WaitForIdleAsync drains them together with the
 * controller.
 */
namespace HWEncVppPreview.Core;

/// <summary>
/// Coordinates exact A-V-A playback through the encoder on an immutable timestamp/pixel origin.
/// </summary>
public sealed partial class EncoderPreviewSession : IAsyncDisposable {
    /// <summary>
    /// The frames are reset first, while _intervalSegment still holds its old value, and the anchor
    /// is dropped with the rest of the interval state.
    /// </summary>
    internal void ClearInterval() {
        SetIntervalFrames(Array.Empty<Y4mFrame>(), null);
        _intervalRequest = null;
        _intervalLogicalRequest = null;
        _intervalSegment = null;
        ClearNavigationAnchor();
    }

    /// <summary>
    /// Generation-only check: true while the session is not disposed and the generation equals the
    /// latest one published in _generation.
    /// </summary>
    internal bool IsCurrent(long generation) => !IsDisposed && generation == Volatile.Read(ref _generation);
    /// <summary>
    /// Every kind other than Before stays current while the edit epoch matches and its generation
    /// is not older than the last displayed After. A Before must be the exact object in
    /// _beforeExecutionContext and not cancelled; a null BeforeCancellation counts as not
    /// cancelled.
    /// </summary>
    internal bool IsCurrent(RequestContext context) {
        if (context.Kind != RequestKind.Before)
            return !IsDisposed && context.EditEpoch == Volatile.Read(ref _editEpoch) && context.Generation >= _lastDisplayedAfter;
        return !IsDisposed && context.EditEpoch == Volatile.Read(ref _editEpoch)
            && ReferenceEquals(Volatile.Read(ref _beforeExecutionContext), context)
            && context.BeforeCancellation?.IsCancellationRequested != true;
    }
    /// <summary>
    /// Looks in the After requests by correlation id, then in the Before execution context, then in
    /// _context. Every match needs full SameRequest equality, so a reused correlation id with a
    /// different target or arguments yields null.
    /// </summary>
    internal RequestContext? ContextFor(PreviewRequest request) {
        if (_afterRequests.TryGetValue(request.CorrelationId, out var after)
            && SameRequest(after.Request, request)) return after;
        var before = Volatile.Read(ref _beforeExecutionContext);
        if (before is not null && SameRequest(before.Request, request)) return before;
        var context = Volatile.Read(ref _context);
        return context is not null && SameRequest(context.Request, request) ? context : null;
    }
    /// <summary>
    /// Looser match than ContextFor: only correlation id, encoder path, input file and fps must
    /// agree. A physical request whose target or arguments differ from its logical request still
    /// finds its context. Falls back to _context when the first candidate's id differs.
    /// </summary>
    internal RequestContext? ContextForPhysical(PreviewRequest request) {
        var context = _afterRequests.TryGetValue(request.CorrelationId, out var after)
            ? after : Volatile.Read(ref _beforeExecutionContext);
        if (context?.Request.CorrelationId != request.CorrelationId) context = Volatile.Read(ref _context);
        return context?.Request.CorrelationId == request.CorrelationId
            && context.Request.EncoderPath == request.EncoderPath
            && context.Request.InputFile == request.InputFile
            && context.Request.Fps == request.Fps ? context : null;
    }
    /// <summary>
    /// TargetSeconds is compared with exact double equality, and argument lists are compared in
    /// order.
    /// </summary>
    private static bool SameRequest(PreviewRequest a, PreviewRequest b) =>
        a.CorrelationId == b.CorrelationId && a.EncoderPath == b.EncoderPath && a.InputFile == b.InputFile
        && a.TargetSeconds == b.TargetSeconds && a.Fps == b.Fps && a.InputArgs.SequenceEqual(b.InputArgs)
        && a.VppArgs.SequenceEqual(b.VppArgs);

    /// <summary>
    /// The task is added before the continuation is attached, so the removal can never run before
    /// the add, even for an already completed task. CancellationToken.None guarantees the removal
    /// always runs.
    /// </summary>
    internal void Track(Task task) {
        lock (_taskLock) _tasks.Add(task);
        task.ContinueWith(
            completed => { lock (_taskLock) _tasks.Remove(completed); },
            CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
    }

    /// <summary>
    /// Exceptions from the action go into the returned task instead of escaping onto the post
    /// queue. RunContinuationsAsynchronously keeps awaiters from resuming inline inside the posted
    /// callback.
    /// </summary>
    internal Task PostAsync(Action action) {
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _post(() => {
            try { action(); completion.TrySetResult(); }
            catch (Exception error) { completion.TrySetException(error); }
        });
        return completion.Task;
    }

    internal bool IsInitialized { get; set; }
    internal bool IsDisposed { get; private set; }
    internal bool IsSuspended { get; set; }
    internal double CurrentSeconds => _currentSeconds;

    /// <summary>
    /// The host is notified only on an actual change, so repeated assignments of the same value
    /// stay silent.
    /// </summary>
    internal bool HasDuration {
        get => _hasDuration;
        set {
            if (_hasDuration == value) return;
            _hasDuration = value;
            _host.StateChanged(nameof(HasDuration));
        }
    }
    internal double DurationSeconds {
        get => _durationSeconds;
        set {
            // Equals is used rather than ==, so assigning NaN over NaN counts as no change and
            // does not notify the host again.
            if (_durationSeconds.Equals(value)) return;
            _durationSeconds = value;
            _host.StateChanged(nameof(DurationSeconds));
        }
    }

    /// <summary>
    /// Sets the time without StateChanged or ShowTime, unlike SetTimeOnly.
    /// </summary>
    internal void RestoreTime(double seconds) => _currentSeconds = seconds;

    /// <summary>
    /// Moves only the displayed time and notifies the host; it does not touch the interval or
    /// request a preview.
    /// </summary>
    private void SetTimeOnly(double seconds) {
        _currentSeconds = seconds;
        _host.StateChanged(nameof(CurrentSeconds));
        _host.ShowTime(seconds);
    }
    /// <summary>
    /// Duration work is cancelled before the fields are cleared. The reset goes through the
    /// setters, so the host hears only about values that really changed.
    /// </summary>
    internal void ClearInputInfo() {
        CancelDuration();
        _inputInfo = null;
        HasDuration = false;
        DurationSeconds = 0;
        _host.ShowDuration(null);
    }

    internal Task? Preparation => _preparation;
    internal object TaskSync => _taskLock;
    internal CancellationToken LifetimeToken => _lifetime.Token;

    /// <summary>
    /// Each pass snapshots the tracked tasks, awaits them and the controller, then checks on the UI
    /// queue whether the set is empty; new tasks force another pass. A faulted tracked task makes
    /// WhenAll throw and ends the wait with that error.
    /// </summary>
    internal async Task WaitForIdleAsync() {
        // The extra pass observes work queued by a completion already ahead on the UI post queue without depending on wall-clock timing.
        bool idle;
        do {
            Task[] tasks;
            lock (_taskLock) tasks = _tasks.ToArray();
            await Task.WhenAll(tasks).ConfigureAwait(false);
            await Controller.WaitForIdleAsync().ConfigureAwait(false);
            idle = false;
            await PostAsync(() => {
                lock (_taskLock) idle = _tasks.Count == 0;
            }).ConfigureAwait(false);
        } while (!idle);
    }

    internal void OnSegmentUpdated(PreviewSegmentUpdate update) => OnSegmentUpdatedWithWindow(update, null);

    /// <summary>
    /// Runs with Interlocked and Volatile access because it may be called off the UI thread.
    /// Non-After contexts and older generations are dropped before anything is captured. Only
    /// uncached segments (SegmentId &lt;= 0) hand their frames to the capture; cached ones pass an
    /// empty list because the apply step reloads them from the cache.
    /// </summary>
    private void OnSegmentUpdatedWithWindow(PreviewSegmentUpdate update, OwnedUncachedWindow? source) {
        var context = ContextFor(update.Request);
        if (IsDisposed || context is not { Kind: RequestKind.After }
            || context.Generation != Volatile.Read(ref _generation)) return;
        var frames = update.Segment.SegmentId <= 0
            ? update.Segment.Frames : Array.Empty<Y4mFrame>();
        OwnedUiPost pending;
        if (source is null) {
            pending = CaptureRawPost(context, frames, () => ApplySegment(update));
        } else {
            var shared = source.ShareIfSame(source.Frames);
            pending = CaptureOwnershipPost(context, shared,
                () => ApplySegmentWithWindow(update, shared));
        }
        // Only the newest update survives: the previous pending post is swapped out and disposed.
        // For example, three updates arriving before the UI runs yield one apply, of the third.
        Interlocked.Exchange(ref _pendingSegmentUpdate, pending)?.Dispose();
        QueueSegmentPost();
    }

    /// <summary>
    /// The 0-to-1 flag swap ensures at most one ApplyPendingSegment sits on the post queue at a
    /// time.
    /// </summary>
    private void QueueSegmentPost() {
        if (!IsDisposed && Interlocked.CompareExchange(ref _segmentPostQueued, 1, 0) == 0)
            _post(ApplyPendingSegment);
    }

    /// <summary>
    /// The pending post is taken before the flag is cleared, so an update arriving during Execute
    /// can queue its own post. The recheck afterwards catches an update stored while the flag was
    /// still set, which would otherwise wait for the next update.
    /// </summary>
    private void ApplyPendingSegment() {
        var queued = Interlocked.Exchange(ref _pendingSegmentUpdate, null);
        Interlocked.Exchange(ref _segmentPostQueued, 0);
        queued?.Execute();
        if (Volatile.Read(ref _pendingSegmentUpdate) is not null) QueueSegmentPost();
    }

    private void ApplySegment(PreviewSegmentUpdate update) => ApplySegmentWithWindow(update, null);

    /// <summary>
    /// Rechecks currency on the UI thread because the state may have moved on since the update was
    /// captured. A positive SegmentId is replaced by the cache's stored snapshot, and the update is
    /// dropped if the cache no longer has it.
    /// </summary>
    private void ApplySegmentWithWindow(PreviewSegmentUpdate update, OwnedUncachedWindow? source) {
        var context = ContextFor(update.Request);
        if (context is not { Kind: RequestKind.After } || !IsCurrent(context)
            || context.Generation != Volatile.Read(ref _generation)) return;
        RefreshRetainedSnapshots();
        if (update.Segment.SegmentId > 0) {
            var stored = _cache.GetSegment(update.Segment.SegmentId);
            if (stored is null) return;
            update = update with { Segment = stored };
        }
        // _intervalSegment is assigned before SetIntervalFrames because the hold is acquired
        // against that field.
        context.SetSegmentSharing(update.Segment, source);
        _intervalSegment = update.Segment;
        _intervalRequest = update.Segment.PhysicalRequest;
        _intervalLogicalRequest = update.Request;
        SetIntervalFrames(update.Segment.Frames, context);
        // A newer physical interval supersedes continuous requests queued for older generations.
        foreach (var queued in _afterRequests.Where(pair =>
            pair.Key < context.Generation && pair.Value.Request.Continuous).ToArray())
            _afterRequests.TryRemove(queued.Key, out _);
        // For a neighbor step, completion waits until the step's frame is resolved, not merely
        // until the backend's demand is met.
        var completed = update.DemandSatisfied;
        // With a trusted clock, the anchor index plus the direction must land inside the
        // navigation frames on a connected frame. For example, anchor 0 with direction -1 gives
        // index -1 and stays unresolved. Otherwise the anchor is selected in the interval frames
        // and the neighbor must lie in the safe range.
        if (context.NeighborDirection != 0 && !context.NeighborResolved) {
            var navigationFrames = NavigationFrames(context.Request, update.Segment);
            var boundaryConnected = false;
            if (navigationFrames.Count > 0) {
                var anchor = NavigationAnchorIndex(navigationFrames, context.Request.TargetSeconds, context.Request.Fps);
                var index = anchor + context.NeighborDirection;
                boundaryConnected = anchor >= 0 && index >= 0 && index < navigationFrames.Count
                    && NavigationNeighborsConnected(navigationFrames[anchor], navigationFrames[index]);
            } else if (!update.Segment.Clock.TrustedAbsolute) {
                var clock = update.Segment.Clock;
                var anchor = FrameSelector.Select(_intervalFrames,
                    clock.ToSelectionSeconds(context.Request.TargetSeconds, _intervalFrames, context.Request.Fps),
                    context.Request.Fps);
                var index = anchor + context.NeighborDirection;
                boundaryConnected = anchor >= 0 && index >= 0 && index < _intervalFrames.Count
                    && FrameIsSafe(clock.ToInputSeconds(_intervalFrames[index], index, context.Request.Fps));
            }
            // A segment that is no longer active resolves the step with whatever frames it has
            // instead of waiting further.
            if (boundaryConnected || !update.Segment.IsActive)
                CompleteNeighbor(context, _intervalFrames);
            completed = context.NeighborResolved;
        }
        // Math.Max keeps an out-of-order completion from lowering the recorded generation. Done is
        // set only for plain requests or for steps that resolved a target.
        if (completed) {
            _lastCompletedAfter = Math.Max(_lastCompletedAfter, context.Generation);
            if (context.NeighborDirection == 0 || context.ResolvedTargetSeconds is not null)
                _completedAfterStatus = PreviewProgress.Done;
            _host.ErrorText = null;
        }
        // When the backend paused reading, the request completed and it is still the latest
        // generation, a Before is queued retargeted to the current time.
        if (update.IsReadPaused && completed && context.Generation == Volatile.Read(ref _generation))
            QueueBefore(RetargetInterval(context.Request, CurrentSeconds), context.Generation);
        UpdateNavigationStatus();
    }

    /// <summary>
    /// Returns frames only for trusted-absolute clocks. A non-stitchable segment yields its own
    /// safe frames. A stitchable one yields the cache-wide navigation frames, unless its cached
    /// snapshot was evicted meanwhile; then the state is validated and the result is empty.
    /// </summary>
    internal IReadOnlyList<PreviewFrameReference> NavigationFrames(PreviewRequest request, PreviewSegmentSnapshot? segment) {
        if (segment is not { Clock.TrustedAbsolute: true }) return Array.Empty<PreviewFrameReference>();
        var current = segment.SegmentId > 0 ? _cache.GetSegment(segment.SegmentId) : segment;
        if (current is null) return Array.Empty<PreviewFrameReference>();
        if (!current.CanStitch) return Enumerable.Range(0, current.Frames.Count)
            .Select(index => new PreviewFrameReference(current, index))
            .Where(frame => frame.IsSafe).ToArray();
        var cacheFrames = _cache.GetNavigationFrames(request);
        if (current.SegmentId > 0 && !CacheHasSegment(current.SegmentId)) {
            ValidateNavigationState();
            return Array.Empty<PreviewFrameReference>();
        }
        return cacheFrames;
    }

    internal bool CacheHasSegment(long segmentId) => _cache.ContainsSegment(segmentId);
    internal void ClearNavigationAnchor() => SetRawAnchor(ref _navigationAnchor, ref _anchorRaw, null);

    /// <summary>
    /// The step is connected when the target lies in the cache's connected safe range around the
    /// previous time, or when both times lie in the current segment's safe range. For example, a
    /// safe range of 10 to 12 with previous 10.5 and target 11.9 gives true.
    /// </summary>
    private bool IsConnectedNavigationTarget(double target, double previous) {
        var request = _intervalLogicalRequest ?? _intervalRequest;
        if (request is null) return false;
        var prior = _cache.GetConnectedSafeRange(request with { TargetSeconds = previous });
        if (prior is var (start, end) && PreviewSafeRange.Contains(target, start, end)) return true;
        var segment = _intervalSegment;
        var current = segment is not null && segment.SegmentId > 0 ? _cache.GetSegment(segment.SegmentId) : segment;
        return current is not null && PreviewSafeRange.Contains(previous, current.SafeStartSeconds, current.SafeEndSeconds)
            && PreviewSafeRange.Contains(target, current.SafeStartSeconds, current.SafeEndSeconds);
    }

    /// <summary>
    /// Drops the anchor, the After interval and the Before interval whose cached segments are gone;
    /// uncached ones (SegmentId &lt;= 0) are kept.
    /// </summary>
    internal void ValidateNavigationState() {
        RefreshRetainedSnapshots();
        if (_navigationAnchor is { SegmentId: > 0 } anchor && !CacheHasSegment(anchor.SegmentId))
            SetRawAnchor(ref _navigationAnchor, ref _anchorRaw, null);
        if (_intervalSegment is { SegmentId: > 0 } interval && !CacheHasSegment(interval.SegmentId)) ClearInterval();
        if (_beforeIntervalSegment is { SegmentId: > 0 } before && !CacheHasSegment(before.SegmentId)) ClearBeforeInterval();
    }

    /// <summary>
    /// Tries three tiers in order. First, while the target is within tolerance of the anchor's
    /// target, the anchor's exact frame object, then the nearest equivalent frame by input time.
    /// Next, the first frame within tolerance of the target. Last, FrameSelector over the frame
    /// timings.
    /// </summary>
    private int NavigationAnchorIndex(IReadOnlyList<PreviewFrameReference> frames, double target, double fps) {
        if (_navigationAnchor is { } anchor
            && Math.Abs(target - _navigationAnchorTarget) <= EarlyBeforeTargetToleranceSeconds) {
            var current = FindNavigationAnchor(anchor.SegmentId > 0 ? _cache.GetSegment(anchor.SegmentId) : anchor.Segment,
                anchor);
            if (current is not null) {
                for (var index = 0; index < frames.Count; index++)
                    if (ReferenceEquals(current.Frame, frames[index].Frame)) return index;
                var nearest = -1; var nearestDistance = double.PositiveInfinity;
                for (var index = 0; index < frames.Count; index++) {
                    if (!FrameSelector.AreEquivalent(current, frames[index])) continue;
                    var distance = Math.Abs(current.InputSeconds - frames[index].InputSeconds);
                    // The strict comparison keeps the earliest index when two equivalent frames
                    // are equally close.
                    if (distance >= nearestDistance) continue;
                    nearest = index; nearestDistance = distance;
                }
                if (nearest >= 0) return nearest;
            }
        }
        for (var index = 0; index < frames.Count; index++)
            if (Math.Abs(frames[index].InputSeconds - target) <= EarlyBeforeTargetToleranceSeconds) return index;
        return FrameSelector.Select(frames.Select(frame => new FrameTiming(frame.InputSeconds,
            FrameSelector.Duration(frame.Frame, frame.Segment.PhysicalRequest.Fps))).ToArray(), target, fps);
    }

    /// <summary>
    /// Matches the anchor by frame reference in the given snapshot and returns a reference into
    /// that snapshot. Returns null when the snapshot is null or no longer holds the frame.
    /// </summary>
    private static PreviewFrameReference? FindNavigationAnchor(PreviewSegmentSnapshot? segment,
        PreviewFrameReference anchor) {
        if (segment is not null)
            for (var index = 0; index < segment.Frames.Count; index++)
                if (ReferenceEquals(segment.Frames[index], anchor.Frame))
                    return new PreviewFrameReference(segment, index).RetainFrameOnly();
        return null;
    }

    private static bool NavigationNeighborsConnected(PreviewFrameReference first,
        PreviewFrameReference second) {
        if (FrameSelector.FromSameSegment(first, second)) return true;
        // Segments from different windows still count as connected when their safe ranges meet within half the shorter frame.
        var overlap = Math.Min(FrameSelector.Duration(first.Frame, first.Segment.PhysicalRequest.Fps),
            FrameSelector.Duration(second.Frame, second.Segment.PhysicalRequest.Fps)) / 2;
        // Example: durations of 1/30 and 1/25 give an overlap of 1/60, about 0.0167 s. Safe ranges
        // 0 to 1 and 1.01 to 2 then still meet, since 1.01 <= 1 + 0.0167.
        return first.Segment.SafeStartSeconds <= second.Segment.SafeEndSeconds + overlap
            && second.Segment.SafeStartSeconds <= first.Segment.SafeEndSeconds + overlap;
    }

    /// <summary>
    /// Makes the frame's segment the After interval without a context and anchors on that frame.
    /// The logical request is left unchanged.
    /// </summary>
    private void AdoptNavigationReference(PreviewFrameReference frame) {
        _intervalSegment = frame.Segment;
        _intervalRequest = frame.Segment.PhysicalRequest;
        SetIntervalFrames(frame.Segment.Frames, null);
        SetRawAnchor(ref _navigationAnchor, ref _anchorRaw, frame.RetainFrameOnly());
        _navigationAnchorTarget = frame.InputSeconds;
    }

    /// <summary>
    /// Works only for trusted-absolute segments and finds the frame by reference; a frame not in
    /// the segment leaves the anchor unchanged. The anchor target prefers the resolved step target
    /// over the requested one.
    /// </summary>
    internal void RememberNavigationAnchor(Y4mFrame frame, RequestContext context) {
        if (context.Segment is not { Clock.TrustedAbsolute: true } segment) return;
        for (var index = 0; index < segment.Frames.Count; index++) if (ReferenceEquals(segment.Frames[index], frame)) {
            SetRawAnchor(ref _navigationAnchor, ref _anchorRaw, new PreviewFrameReference(segment, index).RetainFrameOnly());
            _navigationAnchorTarget = context.ResolvedTargetSeconds ?? context.Request.TargetSeconds; return;
        }
    }

    /// <summary>
    /// Without an interval, every time counts as safe.
    /// </summary>
    internal bool FrameIsSafe(double seconds) => _intervalSegment is null
        || PreviewSafeRange.Contains(seconds, _intervalSegment.SafeStartSeconds, _intervalSegment.SafeEndSeconds);

    /// <summary>
    /// The interval's clock is reused only for a request with the same image source; otherwise a
    /// fresh map is built from the given frames.
    /// </summary>
    internal PreviewClockMap IntervalClock(PreviewRequest request, IReadOnlyList<Y4mFrame> frames) =>
        _intervalSegment is not null && SameImageSource(_intervalSegment.PhysicalRequest, request)
            ? _intervalSegment.Clock : ClockFor(request, frames);

    /// <summary>
    /// Builds the clock map for a request. The timestamp origin is trusted only when the first frame's
    /// timestamp lies at or after it and roughly matches the planned encoder seek.
    /// </summary>
    internal PreviewClockMap ClockFor(PreviewRequest request, IReadOnlyList<Y4mFrame> frames) {
        // A missing seek counts as 0. Example: origin 5.0 and seek 10 require a first timestamp of
        // at least 4.999999 and at least 14.5, so 15.02 is trusted but 12.0 is not. The first
        // bound tolerates a timestamp up to a microsecond below the origin.
        var seekSeconds = CommandBuilder.Plan(request).SeekSeconds ?? 0;
        var firstTimestamp = frames.FirstOrDefault()?.Xts;
        var trusted = !Controller.IsLegacySource(request) && request.TimestampOriginTrusted
            && request.Capabilities.TimestampPassthrough
            && request.TimestampOriginSeconds is { } origin && double.IsFinite(origin)
            && firstTimestamp is { } presentation && double.IsFinite(presentation) && presentation >= origin - 0.000_001
            && presentation - origin >= seekSeconds - 0.5;
        return new PreviewClockMap(request.TimestampOriginSeconds, seekSeconds, trusted);
    }

    /// <summary>
    /// Recognizes an untrusted legacy-source interval whose logical request matches apart from the timestamp passthrough flag.
    /// </summary>
    internal bool IsKnownLegacyPhysicalSource(PreviewRequest physical, PreviewRequest logical) {
        // Returns false when the interval clock is trusted (no interval counts as trusted), when
        // the physical request has passthrough, or when the interval's logical request is not a
        // legacy source.
        if ((_intervalSegment?.Clock.TrustedAbsolute ?? true)
            || physical.Capabilities.TimestampPassthrough
            || _intervalLogicalRequest is not { } intervalLogical
            || !Controller.IsLegacySource(intervalLogical)) return false;
        if (FrameCache.SameContent(intervalLogical, logical)) return true;
        // With no VPP arguments on either request, the interval's logical VPP arguments may hold
        // nothing but the passthrough flag, and everything else must match exactly.
        return physical.VppArgs.Count == 0 && logical.VppArgs.Count == 0
            && intervalLogical.EncoderPath == logical.EncoderPath && intervalLogical.InputFile == logical.InputFile
            && intervalLogical.InputArgs.SequenceEqual(logical.InputArgs)
            && intervalLogical.Capabilities == logical.Capabilities
            && intervalLogical.TimestampOriginSeconds == logical.TimestampOriginSeconds
            && SameArgumentsWithoutPassthrough(intervalLogical.VppArgs, logical.VppArgs);
    }

    /// <summary>
    /// Compares two argument lists after removing the timestamp passthrough flag.
    /// </summary>
    internal static bool SameArgumentsWithoutPassthrough(IReadOnlyList<string> first, IReadOnlyList<string> second) =>
        first.Where(value => !value.Equals("--timestamp-passthrough", StringComparison.Ordinal))
            .SequenceEqual(second.Where(value => !value.Equals("--timestamp-passthrough", StringComparison.Ordinal)));

    /// <summary>
    /// Tells whether two requests yield the same images: same source, origin, arguments, and capabilities.
    /// </summary>
    internal bool SameImageSource(PreviewRequest a, PreviewRequest b) => a.EncoderPath == b.EncoderPath && a.InputFile == b.InputFile
        && a.TimestampOriginSeconds == b.TimestampOriginSeconds
        && (a.InputArgs.SequenceEqual(b.InputArgs) && a.VppArgs.SequenceEqual(b.VppArgs)
            || IsKnownLegacyPhysicalSource(a, b)
            && SameArgumentsWithoutPassthrough(a.InputArgs, b.InputArgs)
            && SameArgumentsWithoutPassthrough(a.VppArgs, b.VppArgs))
        && (a.Capabilities == b.Capabilities
            || IsKnownLegacyPhysicalSource(a, b) && a.Capabilities.OpenClTaskThreads == b.Capabilities.OpenClTaskThreads);

    private static readonly TimeSpan BeforeQuietPeriod = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// An obsolete context loses its segment. A cached one is refreshed from the cache, and if it
    /// was evicted it keeps its metadata with an empty frame list.
    /// </summary>
    private void RefreshContextSegment(RequestContext context, bool obsolete) {
        if (obsolete) { context.Segment = null; return; }
        if (context.Segment is not { SegmentId: > 0 } segment) return;
        context.Segment = _cache.GetSegment(segment.SegmentId)
            ?? segment with { Frames = Array.Empty<Y4mFrame>() };
    }

    private PreviewRequest? CommitNeighborSelection(Y4mFrame frame, RequestContext context, PreviewRequest request,
        double seconds, PreviewFrameReference? reference = null) {
        // The selected frame must be retained before anything changes. If it cannot be
        // retained, the step is queued again as a seek and nothing is committed.
        if (!RawFrameLease.TryCapture(frame, "VmNeighborSelection", out var selectionLease)) {
            // The retry seek is queued only while the generation is still current, so a stale step
            // is dropped.
            if (IsCurrent(context.Generation)) QueuePreview(false, true, context.NeighborDirection,
                context.Segment?.Clock.TrustedAbsolute == true, false, false,
                EncoderPreviewSession.NavigationOperation.Seek, false);
            return null;
        }
        using var retained = selectionLease;
        // The reference is adopted before the step is marked resolved, so the context and interval
        // point at the selected frame's segment.
        if (reference is not null) { AdoptNavigationReference(reference); context.Segment = reference.Segment; }
        if (_pendingNeighbor?.Generation == context.Generation) _pendingNeighbor = null;
        context.NeighborResolved = true;
        context.ResolvedTargetSeconds = seconds;
        // Time, intent, protection direction and the step notification apply only to the current
        // generation, but the frame is displayed either way. The lease is released when the method
        // returns, after display, and the result is the request retargeted to the chosen time.
        var current = IsCurrent(context.Generation);
        if (current) { SetTimeOnly(seconds); _lastIntentTarget = seconds; SetBeforeProtectionDirection(context.NeighborDirection); }
        DisplayFrame(frame, context);
        if (current) NotifyAcceptedFrameStep(request, context.NeighborDirection, seconds);
        return RetargetInterval(request, seconds);
    }

    private void CancelOutstandingWork() {
        // Cancel the queued startup task before waiting on its lock holder.  Otherwise the released gate
        // can be granted to that queued task and waste a complete backend startup.
        var cancelled = CancelEncoderInitialization();
        if (cancelled is not null) Track(cancelled);
        TraceDisposeStage("duration_cancel.begin");
        CancelDuration();
        TraceDisposeStage("duration_cancel.end");
        // Publish process-lifetime cancellation before closing segment-completion gates.  This prevents a joint
        // Before/Interval cancellation from producing a terminal failure that later demotes the window's real owner.
        TraceDisposeStage("lifetime_cancel.begin");
        _lifetime.Cancel();
        TraceDisposeStage("lifetime_cancel.end");
        TraceDisposeStage("before_cancel.begin");
        CancelBefore(false);
        TraceDisposeStage("before_cancel.end");
        TraceDisposeStage("preparation_cancel.begin");
        // The preparation token is read under _taskLock, the lock exposed as TaskSync.
        lock (_taskLock) _preparationCancellation?.Cancel();
        TraceDisposeStage("preparation_cancel.end");
    }

    internal sealed partial record BeforePhysicalWindow(RequestContext Context, PreviewRequest Request);

    /// <summary>
    /// The interval holds are swapped with the new hold taken before the old one is released, so
    /// frames that both share stay alive. A context shares its own segment hold when it can.
    /// </summary>
    private static void SetHold(ref IReadOnlyList<Y4mFrame> frames, ref RawSegmentHold? raw, RawSegmentHold? next) {
        var previous = raw;
        raw = next;
        // A null next leaves an empty frame list.
        frames = next?.Frames ?? [];
        previous?.Dispose();
    }

    /// <summary>
    /// With a context and an interval segment, the context acquires the hold; otherwise
    /// AcquireRawSegment builds it, optionally from a source window. The current hold is passed to
    /// both.
    /// </summary>
    private void SetIntervalFrames(IReadOnlyList<Y4mFrame> frames, RequestContext? context = null,
        RawSegmentHold? source = null) =>
        SetHold(ref _intervalFrames, ref _intervalRaw, context is not null && _intervalSegment is { } segment
            ? context.AcquireIntervalHold(segment, frames, _intervalRaw, "VmInterval")
            : AcquireRawSegment(_intervalSegment, frames, _intervalRaw, source, "VmInterval"));

    private void SetIntervalFramesFromWindow(IReadOnlyList<Y4mFrame> frames, OwnedUncachedWindow window) =>
        SetIntervalFrames(frames, null, window);

    private void SetBeforeIntervalFrames(IReadOnlyList<Y4mFrame> frames, RequestContext? context = null,
        RawSegmentHold? source = null) =>
        SetHold(ref _beforeIntervalFrames, ref _beforeIntervalRaw, context is not null && _beforeIntervalSegment is { } segment
            ? context.AcquireIntervalHold(segment, frames, _beforeIntervalRaw, "VmBeforeInterval")
            : AcquireRawSegment(_beforeIntervalSegment, frames, _beforeIntervalRaw, source, "VmBeforeInterval"));

    private void SetBeforeFramesFromWindow(IReadOnlyList<Y4mFrame> frames, OwnedUncachedWindow window) =>
        SetBeforeIntervalFrames(frames, null, window);

    /// <summary>
    /// Adopts the window: its ownership moves to the Before interval.
    /// </summary>
    private void SetBeforeIntervalWindow(OwnedUncachedWindow window) =>
        SetHold(ref _beforeIntervalFrames, ref _beforeIntervalRaw, window);

    /// <summary>
    /// Whether a Before execution covers the request's target: its physical window once the
    /// backend reported it, its own request before that.
    /// </summary>
    private bool ContainsBeforeTarget(RequestContext context, PreviewRequest request) {
        // The window is read under _taskLock and used only when it belongs to this exact context.
        // Example: seek 20 with 31 frames at 30 fps covers targets 20 to 21.
        PreviewRequest window;
        lock (_taskLock)
            window = _beforePhysicalWindow is { } physical && ReferenceEquals(physical.Context, context)
                ? physical.Request : context.Request;
        var plan = CommandBuilder.Plan(window);
        var start = plan.SeekSeconds ?? 0;
        return SameBeforeInput(window, request)
            && PreviewSafeRange.Contains(request.TargetSeconds, start, start + (plan.FrameCount - 1) / window.Fps);
    }

    /// <summary>
    /// The frames cover the target from half a frame before the first to half a frame after the
    /// last, the same slack FrameSelector gives.
    /// </summary>
    internal bool ContainsFrameTarget(PreviewRequest request, IReadOnlyList<Y4mFrame> frames, double target,
        PreviewClockMap? clock) {
        // An empty list never contains the target. Example: frames at 10.0 and 10.5 lasting 1/30 s
        // cover 9.9833 to 10.5167.
        if (frames.Count == 0) return false;
        clock ??= ClockFor(request, frames);
        var first = clock.ToInputSeconds(frames[0], 0, request.Fps);
        var last = clock.ToInputSeconds(frames[^1], frames.Count - 1, request.Fps);
        return PreviewSafeRange.Contains(target, first - FrameSelector.Duration(frames[0], request.Fps) / 2,
            last + FrameSelector.Duration(frames[^1], request.Fps) / 2);
    }

    /// <summary>
    /// Converts with the interval clock for the request, whichever list the frame came from.
    /// </summary>
    private double FrameSeconds(PreviewRequest request, Y4mFrame frame, int index) =>
        IntervalClock(request, _intervalFrames).ToInputSeconds(frame, index, request.Fps);

    /// <summary>
    /// A completion whose segment reached the input end fixes where the input ends: the duration
    /// shrinks to it and a target past it moves back onto it. Returns true when the time moved.
    /// </summary>
    private bool ApplyReachedInputEnd(RequestContext context, PreviewCompletion value, PreviewSegmentSnapshot? segment) {
        // Example: a last frame at 59.95 lasting 0.05 s gives an end of 60.0. A duration of 62
        // shrinks to 60, and a current time of 61 moves to 60 and returns true. The duration never
        // grows here; it is only set when missing or shrunk.
        if (segment is not { ReachedInputEnd: true, Frames.Count: > 0 } || context.Generation != Volatile.Read(ref _generation))
            return false;
        var last = segment.Frames[^1];
        var start = segment.Clock.ToInputSeconds(last, segment.Frames.Count - 1, value.Request.Fps);
        var end = start + FrameSelector.Duration(last, value.Request.Fps);
        _reachedInputEndSeconds = end;
        if (!HasDuration || DurationSeconds > end) {
            HasDuration = true;
            DurationSeconds = end;
            _host.ShowDuration(end);
        }
        if (CurrentSeconds <= end) return false;
        SetTimeOnly(end);
        return true;
    }
}
