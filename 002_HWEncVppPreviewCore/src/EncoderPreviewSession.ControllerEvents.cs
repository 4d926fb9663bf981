/*
 * Handles the controller's frame-ready, replay-started, completed and failed events for a preview
 * session. Each event is matched to its RequestContext, and posted callbacks then re-check
 * currency, generation and DisplayRevision before they touch the displayed frame, interval state
 * or host status. DisplayRevision rises once when a replay begins, so callbacks queued before it
 * become no-ops. When raw frames are owned, completion captures frame windows before posting and
 * disposes them if posting throws. A backward frame step can wait for a pending reverse prefetch
 * and retry. Disposal runs once, unsubscribes every handler, waits on each dependency under one
 * shared deadline, clears UI state, then releases the lifetime token source.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Channels;

namespace HWEncVppPreview.Core;

public sealed partial class EncoderPreviewSession : IAsyncDisposable
{
    /// <summary>
    /// Picks a holder for a segment's frames. A segment with a positive id, or an empty frame list,
    /// gets metadata only. Otherwise it reuses the current window, then the source window, if
    /// either shares the same frames, and only then captures a new window tagged with windowKind.
    /// Example: current is null and source is a window over the same frames, so the shared
    /// projection of source is returned and nothing is captured.
    /// </summary>
    private static RawSegmentHold? AcquireRawSegment(
        PreviewSegmentSnapshot? segment,
        IReadOnlyList<Y4mFrame> frames,
        RawSegmentHold? current = null,
        RawSegmentHold? source = null,
        string windowKind = "VmId0Window")
    {
        // A null segment makes the lifted comparison false, so null segments with frames fall
        // through to the window paths.
        if (segment?.SegmentId > 0 || frames.Count == 0) return new CachedSegmentMetadata(frames);
        if (current is OwnedUncachedWindow currentWindow && currentWindow.ShareIfSame(frames) is { } preservedWindow)
        {
            return preservedWindow;
        }

        // When source is the same object as current, it was already tried above, so it is skipped
        // here.
        if (!ReferenceEquals(current, source) &&
            source is OwnedUncachedWindow sourceWindow && sourceWindow.ShareIfSame(frames) is { } projectedWindow)
        {
            return projectedWindow;
        }

        return OwnedUncachedWindow.Capture(frames, windowKind);
    }

    private void OnFrameReady(PreviewFrameResult value)
    {
        // Events can still arrive during shutdown; this check keeps them away from state that
        // DisposeCoreAsync is clearing.
        if (IsDisposed) return;
        var context = ContextFor(value.Request); if (context is null) return;
        // A replayed frame voids any raw posts still queued for this context and starts the replay
        // revision, so older frames can no longer be shown.
        if (value.IsReplay)
        {
            DropRawPosts(candidate => ReferenceEquals(candidate, context));
            BeginReplay(context);
        }
        // The revision is read before posting so the posted callback can detect a replay or swap
        // that happened in between and drop this frame.
        var revision = Volatile.Read(in context.DisplayRevision); var frame = value.Frame;
        var segment = RetainSelectedFrame(value.Segment, frame);
        var isReplay = value.IsReplay;
        // Before and neighbor requests never display here. They only adopt the segment while
        // current, and Before frames go to the early-frame queue. The finally releases the
        // detached context on every path.
        if (context.Kind == RequestKind.Before || context.NeighborDirection != 0)
        {
            try
            {
                if (IsCurrent(context) && segment is not null) context.Segment = segment;
                if (context.Kind == RequestKind.Before) QueueEarlyBeforeFrame(context, value, segment);
            }
            finally { ReleaseDetachedContext(context); }
            return;
        }
        PostRaw(context, [frame], () =>
        {
            // Both checks are needed: IsCurrent rejects superseded contexts, and the revision
            // match rejects frames from before a replay of the same context.
            if (!IsCurrent(context) || revision != Volatile.Read(in context.DisplayRevision)) return;
            if (segment is not null) context.Segment = segment;
            if (isReplay) PrepareReplayUi(context);
            DisplayFrame(frame, context);
        });
    }

    private void OnReplayStarted(PreviewRequest request)
    {
        // The context is looked up first, but nothing is done once the session is disposed.
        var context = ContextFor(request); if (IsDisposed || context is null) return;
        DropRawPosts(candidate => ReferenceEquals(candidate, context));
        BeginReplay(context);
        var revision = Volatile.Read(in context.DisplayRevision);
        Action work = () =>
        {
            if (!IsCurrent(context) || revision != Volatile.Read(in context.DisplayRevision)) return;
            // For Before requests the only UI effect of a replay is the busy flag.
            if (context.Kind == RequestKind.Before) { _host.IsBeforeBusy = true; return; }
            PrepareReplayUi(context);
            // The steps below apply only to the newest generation.
            if (context.Generation != Volatile.Read(in _generation)) return;
            // Drops the completion marker to just below this generation so the replayed request no
            // longer counts as done, e.g. generation 7 with _lastCompletedAfter 7 becomes 6, while
            // a lower value such as 4 stays.
            _lastCompletedAfter = Math.Min(_lastCompletedAfter, context.Generation - 1);
            _host.IsBusy = true;
            _host.Progress = PreviewProgress.Processing;
        };
        // Before work is tracked so disposal waits for it; After work is posted without tracking.
        if (context.Kind == RequestKind.Before) Track(PostAsync(work));
        else _post(work);
    }

    /// <summary>
    /// FrameReady, ReplayStarted and Completed may all report the same replay. The compare-exchange
    /// lets only the first one bump the revision, e.g. 3 becomes 4 once and stays 4.
    /// </summary>
    private static void BeginReplay(RequestContext context)
    {
        if (Interlocked.CompareExchange(ref context.ReplayStarted, 1, 0) == 0)
            Interlocked.Increment(ref context.DisplayRevision);
    }

    /// <summary>
    /// Runs at most once per context. It resets neighbor resolution and the resolved target, and
    /// for the newest generation it also clears the navigation anchor and any error left by this
    /// same generation's earlier failure.
    /// </summary>
    private void PrepareReplayUi(RequestContext context)
    {
        if (context.ReplayUiStarted) return;
        context.ReplayUiStarted = true;
        context.NeighborResolved = false;
        context.ResolvedTargetSeconds = null;
        if (context.Generation != Volatile.Read(in _generation)) return;
        ClearNavigationAnchor();
        if (_lastFailedAfter == context.Generation) { _lastFailedAfter = 0; _host.ErrorText = null; }
    }

    private void OnCompleted(PreviewCompletion value)
    {
        OnCompletedWithWindow(value, null);
    }

    /// <summary>
    /// supplied is a window already captured by the caller; when it is null, the window is built
    /// here from the completion's frames.
    /// </summary>
    private void OnCompletedWithWindow(PreviewCompletion value, OwnedUncachedWindow? supplied)
    {
        var context = ContextFor(value.Request); if (IsDisposed || context is null) return;
        // Recorded atomically because this handler runs off the posting thread.
        if (context.Kind == RequestKind.Before)
            Interlocked.Exchange(ref context.BeforeCompletionReceived, 1);
        if (value.IsReplay)
        {
            DropRawPosts(candidate => ReferenceEquals(candidate, context));
            BeginReplay(context);
        }
        var frames = value.Frames;
        // The raw cache is read only when the completion carries no frames and either raw frames
        // are not owned or the segment has no positive id.
        RawCacheRead? cache = frames.Count == 0 && (!_usesOwnedRaw ||
                value.Segment is not { SegmentId: > 0 })
            ? ReadCacheExact(value.Request, "VmCompletion", out _) : null;
        // The cache read is disposed in the finally on every path, including the early return and
        // a rethrow.
        try
        {
            if (cache is not null) frames = cache.Frames;
            // A completed After request no longer needs to be reachable by generation.
            if (context.Kind == RequestKind.After) _afterRequests.TryRemove(context.Generation, out _);
            // Without owned raw frames, the plain frame list is posted with no window sources.
            if (!_usesOwnedRaw)
            {
                PostRaw(context, frames, () => ApplyCompleted(context, value, frames, null));
                return;
            }
            OwnedUncachedWindow? completionWindow = null;
            OwnedUncachedWindow? cacheWindow = null;
            try
            {
                PreviewSegmentSnapshot? rescueSegment = null; var rescueUnavailable = false;
                // A segment with a positive id may have been evicted from the cache by the time
                // the post runs. A rescue copy is retained now, and if its window cannot be
                // captured it is marked unavailable and its frames are emptied.
                if (value.Segment is { SegmentId: > 0 } protectedSegment)
                {
                    rescueSegment = context.Kind == RequestKind.Before
                        ? RetainEvictedBeforeCompletion(protectedSegment, CurrentSeconds)
                        : RetainEvictedAfterCompletion(protectedSegment, context);
                    if (!OwnedUncachedWindow.TryCapture(
                            rescueSegment.Frames,
                            "VmCompletionRescue",
                            out completionWindow))
                    {
                        rescueUnavailable = true;
                        rescueSegment = rescueSegment with { Frames = [] };
                    }
                }
                else if (supplied is not null)
                    completionWindow = supplied.ShareIfSame(supplied.Frames);
                else
                {
                    // Completion frames and segment frames may overlap. Deduplicating by reference
                    // makes a frame present in both captured only once.
                    var completionFrames = value.Frames.Concat(value.Segment?.Frames ?? [])
                        .Distinct<Y4mFrame>(ReferenceEqualityComparer.Instance)
                        .ToArray();
                    if (completionFrames.Length != 0)
                        completionWindow = OwnedUncachedWindow.Capture(completionFrames, "VmCompletionWindow");
                }
                // The cache's window is taken so it travels with the posted sources.
                if (cache is not null)
                    cacheWindow = cache.TakeWindow();
                var sources = new CompletedWindowSources(completionWindow, cacheWindow, rescueSegment,
                    rescueUnavailable);
                // The windows go with the posted action. If anything throws before or during
                // posting, the catch disposes them and rethrows.
                PostOwnership(context, sources, () => ApplyCompleted(context, value, frames, sources));
            }
            catch
            {
                completionWindow?.Dispose();
                cacheWindow?.Dispose();
                throw;
            }
        }
        finally { cache?.Dispose(); }
    }

    /// <summary>
    /// Runs on the posted callback. Before results are handed to the Before completion path. After
    /// results set the interval frames, may redisplay a rescued frame, record status and queue the
    /// matching Before request.
    /// </summary>
    private void ApplyCompleted(
        RequestContext context,
        PreviewCompletion value,
        IReadOnlyList<Y4mFrame> frames,
        CompletedWindowSources? sources)
    {
        if (!IsCurrent(context)) return;
        // A stale After generation only drops its segment reference.
        if (context.Kind == RequestKind.After && context.Generation != Volatile.Read(in _generation))
        { context.Segment = null; return; }
        RefreshRetainedSnapshots();
        var segment = value.Segment; var swapped = false; var rescueIncomplete = false;
        // A cache miss for a positive segment id means the segment was evicted after the
        // completion event, so the rescue copy is used instead.
        if (segment is { SegmentId: > 0 })
        {
            var cached = _cache.GetSegment(segment.SegmentId);
            if (cached is null)
            {
                // When an After rescue could not be captured there is nothing to show, so the
                // preview is queued again as a seek at the segment's trusted absolute time.
                if (context.Kind == RequestKind.After && sources?.RescueUnavailable == true)
                {
                    if (PerfTrace.Enabled)
                        PerfTrace.Write("vm.after.completion_rescue_miss",
                            new { gen = context.Generation, requestId = context.Request.CorrelationId,
                                target = CurrentSeconds, direction = context.NeighborDirection });
                    context.Segment = null; QueuePreview(false, true, context.NeighborDirection,
                        segment.Clock.TrustedAbsolute, false, false, NavigationOperation.Seek);
                    return;
                }
                if (context.Kind == RequestKind.Before)
                {
                    var evictedBefore = segment;
                    segment = sources?.RescueSegment ?? RetainEvictedBeforeCompletion(segment, CurrentSeconds);
                    // The rescue is incomplete when the evicted segment held the Before target
                    // frame for the current time but the rescued copy does not.
                    rescueIncomplete = sources?.RescueSegment is not null && ContainsBeforeFrameTarget(
                        evictedBefore.PhysicalRequest,
                        evictedBefore.Frames,
                        CurrentSeconds,
                        evictedBefore)
                        && !ContainsBeforeFrameTarget(segment.PhysicalRequest, segment.Frames, CurrentSeconds, segment);
                }
                else
                {
                    segment = sources?.RescueSegment ?? RetainEvictedAfterCompletion(segment, context);
                    // swapped makes the rescued frames replace what is displayed further down.
                    swapped = true;
                }
                frames = segment.Frames;
            }
            else { segment = cached; frames = cached.Frames; }
        }
        if (segment is not null)
        {
            // The share is scoped to this block; SetSegmentSharing receives it while it is live.
            using var ownership = sources?.ShareMatch(segment.Frames);
            context.SetSegmentSharing(segment, ownership);
        }
        if (context.Kind == RequestKind.Before)
        {
            // An explicit fallback reason from the completion wins. Otherwise a replay gets its
            // own reason, and failing that the previous reason is kept.
            context.BeforeEarlyFallbackReason = value.EarlyDisplayFallbackReason ??
                (value.IsReplay ? "時刻条件の再取得に切り替わった" : context.BeforeEarlyFallbackReason);
            CaptureBeforeFallbackDiagnostic(value.Result.StandardError);
            // Do not use the retained rendered values as the decision trigger: replay can retain the
            // untarget-able earliest physical segment whose rendered codec values equal the source ones.
            CompleteBeforeWithWindows(context, frames, sources, rescueIncomplete);
            return;
        }
        if (value.IsReplay) PrepareReplayUi(context);
        // This generation has already reported a failure, so the interval is left unchanged.
        if (_lastFailedAfter == Volatile.Read(in _generation)) return;
        _intervalRequest = segment?.PhysicalRequest ?? value.Request;
        _intervalLogicalRequest = value.Request;
        _intervalSegment = segment;
        // When the window sources cover these frames, the interval uses the shared window;
        // otherwise the frames are set through the context.
        using var intervalOwnership = sources?.ShareMatch(frames);
        if (intervalOwnership is not null) SetIntervalFramesFromWindow(frames, intervalOwnership);
        else SetIntervalFrames(frames, context);
        if (swapped)
        {
            // A rescue with no frames is reported as a failure and clears the pending neighbor for
            // this generation.
            if (frames.Count == 0)
            {
                ClearPendingNeighbor(context.Generation); _lastFailedAfter = context.Generation;
                _host.ShowPreviewFailure(PreviewFailureKind.NoDisplayableFrames,
                    value.Result.StandardError);
                return;
            }
            if (context.NeighborDirection == 0 || context.NeighborResolved)
            {
                // The revision bump lets DisplayFrame accept this frame. Example: the last display
                // was generation 5, revision 2; without the bump a frame at generation 5, revision
                // 2 would be rejected, and at revision 3 it is shown.
                Interlocked.Increment(ref context.DisplayRevision);
                DisplayFrame(frames[0], context);
            }
        }
        _lastCompletedAfter = Math.Max(_lastCompletedAfter, context.Generation);
        // Neighbor requests resolve their interval through CompleteNeighbor, which may yield null.
        var interval = context.NeighborDirection != 0 ? CompleteNeighbor(context, frames) : value.Request;
        // An empty result counts as a failure only for the newest generation when no frame of that
        // generation has been queued for display yet.
        if (frames.Count == 0 && context.Generation == Volatile.Read(in _generation) &&
            _lastQueuedAfter < context.Generation)
        { _lastFailedAfter = context.Generation; _host.ShowPreviewFailure(PreviewFailureKind.NoDisplayableFrames, value.Result.StandardError); return; }
        if (ApplyReachedInputEnd(context, value, segment))
        {
            // When the input ended early, the interval is moved to the current position so it
            // matches what is shown.
            interval = RetargetInterval(interval ?? value.Request, CurrentSeconds);
            _intervalLogicalRequest = interval;
        }
        _host.ErrorText = null;
        _host.LogText = AppendBeforeFallbackDiagnostic(value.Result.StandardError);
        _host.ShowElapsed(_clock.GetElapsedTime(context.Started).TotalSeconds);
        if (context.Generation == Volatile.Read(in _generation))
        {
            // Status is set only when an interval exists and any neighbor target has resolved.
            // TargetNotReached takes priority over FromCache, which takes priority over plain
            // Done.
            if (interval is not null && (context.NeighborDirection == 0 || context.ResolvedTargetSeconds is not null))
                _completedAfterStatus = value.TargetNotReached ? PreviewProgress.DoneTargetNotReached :
                    value.FromCache ? PreviewProgress.DoneCache :
                    PreviewProgress.Done;
            // The Before side is requested for the same interval and generation.
            QueueBefore(interval ?? value.Request, context.Generation);
        }
        UpdateNavigationStatus();
    }

    private void OnFailed(PreviewFailure value)
    {
        var context = ContextFor(value.Request); if (context is null) return;
        context.Segment = null;
        // Diagnostics are chosen in order: explicit diagnostic, result stderr, stderr carried by a
        // known exception type, then the context's own diagnostics.
        var diagnostics = value.Diagnostic ?? value.Result?.StandardError ?? value.Exception switch
        {
            PreviewBackendException backend => backend.StandardError,
            PreviewServerNotSupportedException unsupported => unsupported.StandardError,
            _ => context.Diagnostics
        };
        // A failed After request is removed from the generation map right away, before the posted
        // work runs.
        if (context.Kind == RequestKind.After) _afterRequests.TryRemove(context.Generation, out _);
        Action work = () =>
        {
            if (!IsCurrent(context)) return;
            context.Segment = null;
            // A Before failure ends Before work for this duration and clears its image and
            // presentation pixels, whatever the After generation is.
            if (context.Kind == RequestKind.Before)
            {
                BeforeUnavailableForDuration();
                // Fatal failure owns the user-visible Before diagnostic. Do not disclose an older suppressed diagnostic.
                CaptureBeforeFallbackDiagnostic(AppendExceptionDetails(diagnostics, value.Exception));
                _beforeFinished = true;
                _host.IsBeforeBusy = false;
                Interlocked.Increment(ref _beforeImageGeneration);
                ReleaseBeforePresentationPixels();
                _host.ClearBeforeImage();
                return;
            }
            // After failures are reported only for the newest generation; older ones are dropped
            // silently.
            if (context.Generation != Volatile.Read(in _generation)) return;
            ClearPendingNeighbor(context.Generation); _lastFailedAfter = context.Generation;
            _host.ShowElapsed(_clock.GetElapsedTime(context.Started).TotalSeconds);
            _host.ShowExceptionError(value.Reason, diagnostics, value.Exception);
        };
        if (context.Kind == RequestKind.Before) Track(PostAsync(work)); else _post(work);
    }

    /// <summary>
    /// Enqueues a frame for display only if it is newer than the last queued one. Ordering is by
    /// generation, then by display revision within the same generation, e.g. generation 4 is
    /// rejected after 5, and generation 5 revision 2 after 5/2.
    /// </summary>
    private void DisplayFrame(Y4mFrame frame, RequestContext context)
    {
        var displayRevision = Volatile.Read(in context.DisplayRevision);
        if (context.Generation < _lastQueuedAfter ||
            (context.Generation == _lastQueuedAfter && displayRevision <= _lastQueuedRevision)) return;
        _lastQueuedAfter = context.Generation;
        _lastQueuedRevision = displayRevision;
        RememberNavigationAnchor(frame, context);
        // The segment's clock is preferred; without a segment, a clock is derived from the request
        // and this single frame.
        var timeBase = context.Segment?.Clock ?? ClockFor(context.Request, [frame]);
        // Trace time is computed only when tracing is on and the frame carries an Xts value.
        double? traceSeconds = PerfTrace.Enabled && frame.Xts is not null
            ? timeBase.ToInputSeconds(frame, 0, context.Request.Fps)
            : null;
        EnqueueImage(new ImageWork(frame, context.Generation, context.EditEpoch,
            false, 0, false, traceSeconds,
            context.Segment?.SegmentId, timeBase.TrustedAbsolute, context, displayRevision,
            0, false, GetFrameTiming(frame, context.Request, context.Segment), false));
    }

    /// <summary>
    /// Appends a labelled block of exception lines to the diagnostics. With no exception lines, the
    /// diagnostics come back unchanged, even if null. Example: diagnostics "x" and lines ["a","b"]
    /// give "x", the label, "a" and "b" on separate lines; blank diagnostics give just the label
    /// and lines.
    /// </summary>
    internal static string? AppendExceptionDetails(string? diagnostics, Exception? exception)
    {
        var lines = ExceptionDiagnostics.Lines(exception);
        if (lines.Length == 0) return diagnostics;
        var details = CoreText.ExceptionDetails + Environment.NewLine + string.Join(Environment.NewLine, lines);
        return string.IsNullOrWhiteSpace(diagnostics)
            ? details
            : diagnostics + Environment.NewLine + details;
    }

    private void NotifyAcceptedFrameStep(PreviewRequest? logical, int direction, double seconds)
    {
        if (IsDisposed || direction == 0) return;
        // Only the sign of the step is forwarded, e.g. a direction of -3 notifies -1.
        Controller.NotifyNavigation(logical! with { TargetSeconds = seconds }, Math.Sign(direction));
    }

    /// <summary>
    /// Returns true only when a backward step has been deferred behind a pending reverse prefetch.
    /// It starts a new navigation generation, marks the neighbor pending and shows busy status, and
    /// the tracked wait later retries the step.
    /// </summary>
    private bool TryWaitForReversePrefetch(int direction)
    {
        if (direction >= 0 || !IsInitialized || IsDisposed) return false;
        // Base the lookup on the last accepted logical interval joined with current exact position; it does not
        // require a late RequestContext and therefore also works after the predecessor has finished.
        var logical = _intervalLogicalRequest ?? Volatile.Read(in _context)?.Request ?? _intervalRequest;
        if (logical is null) return false;
        var pending = Controller.GetPendingReversePrefetch(logical with { TargetSeconds = CurrentSeconds });
        if (pending is null) return false;
        var generation = BeginIntent(navigation: true);
        var waiting = new ReversePrefetchWait(generation, direction, pending);
        _reversePrefetchWait = waiting;
        _pendingNeighbor = new(generation, direction);
        _host.IsBusy = true; _host.ErrorText = null; _host.Progress = PreviewProgress.Processing;
        if (PerfTrace.Enabled)
            PerfTrace.Write("vm.reverse_prefetch.wait", new { gen = generation, direction, target = CurrentSeconds });
        Track(WaitForReversePrefetchAsync(waiting));
        return true;
    }

    /// <summary>
    /// Cancellation and wait failures are swallowed, so the step is retried in every case except
    /// disposal.
    /// </summary>
    private async Task WaitForReversePrefetchAsync(ReversePrefetchWait waiting)
    {
        try { await waiting.Pending.WaitAsync(_lifetime.Token).ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        { if (PerfTrace.Enabled) PerfTrace.Write("vm.reverse_prefetch.wait_failed", new { message = exception.Message }); }
        if (IsDisposed) return;
        await PostAsync(() =>
        {
            // A newer wait, or a forward step through LeaveReversePrefetchWaitForForwardStep,
            // replaced or cleared the field, so this stale wait does nothing.
            if (!ReferenceEquals(_reversePrefetchWait, waiting)) return;
            _reversePrefetchWait = null;
            if (_pendingNeighbor?.Generation == waiting.Generation) _pendingNeighbor = null;
            // The pending-neighbor marker is cleared before this check, so a superseded generation
            // leaves no marker behind.
            if (!IsCurrent(waiting.Generation)) return;
            ValidateNavigationState();
            StepFrame(waiting.Direction);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// A forward step abandons a reverse-prefetch wait. The async continuation then finds the field
    /// changed and does not step.
    /// </summary>
    private void LeaveReversePrefetchWaitForForwardStep(int direction)
    {
        if (direction <= 0 || _reversePrefetchWait is not { } waiting) return;
        _reversePrefetchWait = null;
        if (_pendingNeighbor?.Generation == waiting.Generation) _pendingNeighbor = null;
    }

    /// <summary>
    /// Idempotent: the lock makes later calls return the same shutdown task.
    /// RunContinuationsAsynchronously keeps awaiters from running inline inside TrySetResult.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        TaskCompletionSource shutdown;
        lock (_taskLock)
        {
            if (_disposeTask is not null) return new ValueTask(_disposeTask);
            shutdown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            _disposeTask = shutdown.Task;
        }
        _ = CompleteShutdownAsync(shutdown);
        return new ValueTask(shutdown.Task);
    }

    /// <summary>
    /// Any failure in shutdown becomes a faulted dispose task instead of an unobserved exception.
    /// </summary>
    private async Task CompleteShutdownAsync(TaskCompletionSource completion)
    {
        try
        {
            await DispatchOperationShutdown(DisposeCoreAsync).ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception) { completion.TrySetException(exception); }
    }

    private async Task DisposeCoreAsync()
    {
        TraceDisposeStage("enter");
        // The flags are set first so handlers that check IsDisposed return early, and queued raw
        // posts are dropped before anything is torn down.
        IsDisposed = true; _rawOwnershipScope?.ClosePool(); _host.BeginShutdown(); DropRawPosts(_ => true); IsInitialized = false;
        // Advancing the generation makes every in-flight generation check fail.
        Interlocked.Increment(ref _generation);
        // One deadline is shared by all later waits, so the whole shutdown is bounded rather than
        // each stage.
        var deadline = new ShutdownDeadline(_clock, _timeouts.ViewModelDispose);
        try
        {
            // Synchronous forwarded-event finalization may invoke terminal hooks; run it off the UI thread.
            var cancellations = Task.Run(CancelOutstandingWork);
            Controller.OwnedSegmentUpdated -= OnOwnedSegmentUpdated;
            Controller.OwnedFrameReady -= OnOwnedFrameReady;
            Controller.OwnedCompleted -= OnOwnedCompleted;
            Controller.ReplayStarted -= OnReplayStarted;
            Controller.SegmentUpdated -= OnSegmentUpdated;
            Controller.FrameReady -= OnFrameReady;
            Controller.Completed -= OnCompleted;
            Controller.Failed -= OnFailed;
            TraceDisposeStage("controller_dispose.begin");
            // The controller is disposed on the thread pool while the cancellations are awaited.
            var controller = Task.Run(async () => await Controller.DisposeAsync().ConfigureAwait(false));
            await WaitForVmShutdownAsync(cancellations, deadline, "cancellations").ConfigureAwait(false);
            await WaitForVmShutdownAsync(controller, deadline, "controller").ConfigureAwait(false);
            // A controller that reports incomplete shutdown marks the session incomplete even if
            // its task finished.
            if (Controller.ShutdownIncomplete) Interlocked.Exchange(ref _shutdownIncomplete, 1);
            TraceDisposeStage("controller_dispose.end");
            TraceDisposeStage("probe_dispose.begin");
            var probe = Task.Run(async () => await DisposeProbeAsync().ConfigureAwait(false));
            await WaitForVmShutdownAsync(probe, deadline, "probe").ConfigureAwait(false);
            TraceDisposeStage("probe_dispose.end");

            TraceDisposeStage("wait_idle.begin");
            // The task list is copied under the lock, so tasks added after this point are not
            // awaited.
            var pending = Task.Run(async () =>
            {
                Task[] all;
                lock (_taskLock)
                    all = [.. _tasks];
                await Task.WhenAll(all).ConfigureAwait(false);
            });
            await WaitForVmShutdownAsync(pending, deadline, "vm_tasks").ConfigureAwait(false);
            TraceDisposeStage("wait_idle.end");
            TraceDisposeStage("cleanup.begin");
            // UI state is cleared in posted work after the dependencies have stopped, so no late
            // event can refill it.
            var cleanup = PostAsync(() =>
            {
                HasDuration = false; DurationSeconds = 0; _host.ShowDuration(null);
                _host.ClearAfterImage(); _host.ClearBeforeImage(); _host.IsBeforeBusy = false; ReleaseImageWork();
                SetRawFrame(ref _displayedFrame, ref _displayedRaw, null, "VmDisplayed");
                ReleaseBeforePresentationPixels();
                _host.RefreshColorInfo(); ClearInterval(); ClearBeforeInterval(); _cache.Clear();
                Interlocked.Exchange(ref _pendingSegmentUpdate, null)?.Dispose();
                if (_context is not null) _context.Segment = null;
                foreach (var context in _afterRequests.Values) context.Segment = null;
                _afterRequests.Clear();
                Volatile.Write(ref _context, null);
                if (_beforeExecutionContext is not null) _beforeExecutionContext.Segment = null;
                _beforeExecutionContext = null;
                _beforePhysicalWindow = null;
            });
            await WaitForVmShutdownAsync(cleanup, deadline, "ui_cleanup").ConfigureAwait(false);
            // The combined task logs any late fault of a dependency that timed out above.
            var shutdown = Task.WhenAll(
                cancellations, controller, probe, pending);
            ObserveVmShutdownTask(shutdown);
            // A timed-out immutable dependency could continue on a pool thread. Closing the CTS at that
            // transition could later throw ObjectDisposedException on a Dispatcher thread.
            if (shutdown.IsCompleted) _lifetime.Dispose();
            else ObserveVmShutdownTask(shutdown.ContinueWith(
                static (_, state) => ((CancellationTokenSource)state!).Dispose(), _lifetime,
                CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default));
            // The operation dispatcher stops last, after the cleanup work has run on it.
            await StopOperationDispatcherAsync().ConfigureAwait(false);
            TraceDisposeStage(Volatile.Read(ref _shutdownIncomplete) == 0 ? "complete" : "incomplete");
        }
        finally { deadline.Dispose(); }
    }

    /// <summary>
    /// Timeouts and failures are recorded and traced, not rethrown, so later shutdown stages still
    /// run; the task is observed to log any later fault.
    /// </summary>
    private async Task WaitForVmShutdownAsync(Task task, ShutdownDeadline deadline, string stage)
    {
        try
        {
            await deadline.WaitAsync(task).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Interlocked.Exchange(ref _shutdownIncomplete, 1);
            System.Diagnostics.Trace.TraceWarning(
                "Viewer shutdown incomplete ({0}): {1}", stage, exception.Message);
            TraceDisposeStage("incomplete." + stage);
            ObserveVmShutdownTask(task);
        }
    }

    /// <summary>
    /// The continuation runs only when the task faults, and only logs the exception.
    /// </summary>
    private static void ObserveVmShutdownTask(Task task) => task.ContinueWith(completed =>
        System.Diagnostics.Trace.TraceWarning(
            "Viewer shutdown late failure: {0}", completed.Exception),
        CancellationToken.None,
        TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
        TaskScheduler.Default);

    private static void TraceDisposeStage(string stage)
    {
        if (!PerfTrace.Enabled) return;
        PerfTrace.Write("vm.dispose.stage",
            new { stage, context = SynchronizationContext.Current?.GetType().FullName });
        // Flushed at every stage so the trace reflects progress even if a later stage hangs.
        PerfTrace.Flush();
    }

    /// <summary>
    /// Conditional on DEBUG, so calls to this method are dropped from other builds.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    private void AssertOwnedRawReleased()
    {
        if (_rawOwnershipScope is null) return;
        var state = _rawOwnershipScope.Capture();
        var surviving = JsonSerializer.Serialize(state.OwnerKinds);
        var summary = $"raw所有権: owners={state.LiveOwners}, tokens={state.LiveTokens}, " +
                      $"bytes={state.LiveBytes}, kinds={surviving}";
        // When shutdown was incomplete, owners can legitimately survive, so only a warning with
        // the summary is written.
        if (Volatile.Read(ref _shutdownIncomplete) != 0)
        { System.Diagnostics.Trace.TraceWarning("終了未完了のため台帳0判定を保留: {0}", summary); return; }
    }
}
