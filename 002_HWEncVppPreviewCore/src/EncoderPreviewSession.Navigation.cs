/*
 * Keeps the preview's Before and After images flowing from decoded frames to the host, and moves
 * the preview position for seeks, slider moves and single-frame steps. Conversion work waits in
 * four single-entry slots: After or Before, each either full or display-only. One background loop
 * at a time drains these slots through the host, and the results are applied on the post target. A
 * stale result is dropped by comparing its edit epoch, generation, display revision or Before
 * version with the session's current counters. Every navigation intent bumps `_generation`; an
 * intent that is not navigation also bumps `_editEpoch` and discards After work.
 */
namespace HWEncVppPreview.Core;

public sealed partial class EncoderPreviewSession : IAsyncDisposable
{
    /// <summary>
    /// Merges a new image into its slot, so each kind keeps at most one pending image. A newer
    /// image replaces the older one, except full After images, where the incoming one wins only
    /// with a higher generation, or the same generation and an equal or higher display revision.
    /// Example: a pending After image at generation 5, revision 2 rejects an incoming 5/1 but
    /// yields to 5/2. The image is always either stored or disposed here, so the caller gives up
    /// ownership.
    /// </summary>
    private void EnqueueImage(ImageWork image)
    {
        if (PerfTrace.Enabled)
        {
            // Trace ids are only taken while tracing is on, so `SupersededTraceId` below is null
            // when tracing is off.
            image.TraceId = Interlocked.Increment(ref _nextImageTraceId);
        }

        TaskCompletionSource? started = null;
        lock (_taskLock)
        {
            // After disposal nothing is queued, but the image is still disposed so the caller's
            // handoff stays complete.
            if (IsDisposed)
            {
                image.Dispose();
                return;
            }

            // The slot's current occupant is read before it may be overwritten, so it can be
            // disposed once it loses its place.
            var previous = image.DisplayOnly
                ? image.Before ? _pendingBeforeDisplayRefresh : _pendingAfterDisplayRefresh
                : image.Before ? _pendingBeforeImage : _pendingAfterImage;
            var supersededTraceId = PerfTrace.Enabled ? previous?.TraceId : null;
            if (image.DisplayOnly)
            {
                if (image.Before)
                {
                    _pendingBeforeDisplayRefresh = image;
                }
                else
                {
                    _pendingAfterDisplayRefresh = image;
                }
            }
            else if (image.Before)
            {
                _pendingBeforeImage = image;
            }
            else if (_pendingAfterImage is null || image.Generation > _pendingAfterImage.Generation ||
                (image.Generation == _pendingAfterImage.Generation && image.DisplayRevision >= _pendingAfterImage.DisplayRevision))
            {
                _pendingAfterImage = image;
            }

            if (PerfTrace.Enabled)
            {
                PerfTrace.Write(
                    "vm.image.enqueue",
                    new
                    {
                        image.TraceId,
                        image.Generation,
                        image.Before,
                        image.Frame.Xts,
                        SupersededTraceId = supersededTraceId,
                        Accepted = (image.DisplayOnly ? image.Before ? _pendingBeforeDisplayRefresh : _pendingAfterDisplayRefresh
                            : image.Before ? _pendingBeforeImage : _pendingAfterImage) == image
                    });
            }

            // Re-reading the slot tells whether the new image won. The loser of the two is
            // disposed: the replaced occupant when the image was stored, or the image itself when
            // it was rejected.
            if ((image.DisplayOnly ? image.Before ? _pendingBeforeDisplayRefresh : _pendingAfterDisplayRefresh
                : image.Before ? _pendingBeforeImage : _pendingAfterImage) == image)
            {
                previous?.Dispose();
            }
            else
            {
                image.Dispose();
            }

            // `_conversionActive` is set under the same lock the loop uses to clear it. An enqueue
            // that races with the loop's exit therefore either is picked up by that loop or starts
            // a new one.
            if (!_conversionActive)
            {
                _conversionActive = true;
                // The loop's task is added to `_tasks` while still under the lock, so anything
                // waiting on `_tasks` sees it before the loop runs.
                started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                _tasks.Add(started.Task);
            }
        }

        if (started is not null)
        {
            // The loop is started after the lock is released because it runs synchronously up to
            // its first await. That includes the first host conversion call.
            _ = RunImageLoopAsync(started);
        }
    }

    /// <summary>
    /// Drains the slots one image at a time until all four are empty, awaiting each conversion
    /// before taking the next. `completion` is the task registered in `_tasks` by EnqueueImage. It
    /// succeeds when the slots run dry, faults if the loop itself throws, and is removed from
    /// `_tasks` either way.
    /// </summary>
    private async Task RunImageLoopAsync(TaskCompletionSource completion)
    {
        try
        {
            while (true)
            {
                ImageWork image;
                lock (_taskLock)
                {
                    // Priority is After refresh, Before refresh, full After, full Before, so
                    // display-only redraws are taken before full images. The null-forgiving
                    // operator only silences the compiler; the null check below ends the loop.
                    image = _pendingAfterDisplayRefresh ?? _pendingBeforeDisplayRefresh ??
                        _pendingAfterImage ?? _pendingBeforeImage!;
                    if (image is null)
                    {
                        _conversionActive = false;
                        break;
                    }

                    // The taken image is cleared from its slot inside the lock, so a later enqueue
                    // of the same kind lands in an empty slot rather than disposing the image
                    // being converted.
                    if (image.DisplayOnly)
                    {
                        if (image.Before)
                        {
                            _pendingBeforeDisplayRefresh = null;
                        }
                        else
                        {
                            _pendingAfterDisplayRefresh = null;
                        }
                    }
                    else if (image.Before)
                    {
                        _pendingBeforeImage = null;
                    }
                    else
                    {
                        _pendingAfterImage = null;
                    }
                }

                try
                {
                    if (PerfTrace.Enabled)
                    {
                        PerfTrace.Write(
                            "vm.convert.start",
                            new
                            {
                                image.TraceId,
                                image.Generation,
                                image.Before,
                                image.Frame.Xts
                            });
                    }

                    // Conversions run strictly one after another, because the next slot is only
                    // read after this await.
                    await _host.ConvertAndPresentAsync(image).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
                {
                    // Session shutdown is distinct from decoder preemption.
                }
                catch (Exception ex)
                {
                    // Failures other than shutdown cancellation are reported to PresentationFailed
                    // through PostAsync. PresentationFailed decides whether the failure still
                    // matters.
                    await PostAsync(() => PresentationFailed(image, ex)).ConfigureAwait(false);
                }
                finally
                {
                    // Once taken from its slot the image belongs to the loop, so it is disposed
                    // whether conversion succeeded, was cancelled or failed.
                    image.Dispose();
                }
            }

            completion.TrySetResult();
        }
        catch (Exception ex)
        {
            // An exception escaping the loop, for example from PostAsync, clears the flag so that
            // the next enqueue can start a fresh loop. Images still in the slots stay there for
            // it.
            lock (_taskLock)
            {
                _conversionActive = false;
            }

            completion.TrySetException(ex);
        }
        finally
        {
            lock (_taskLock)
            {
                _tasks.Remove(completion.Task);
            }
        }
    }

    /// <summary>
    /// Atomically empties a slot and disposes whatever it held; an empty slot is left as is.
    /// </summary>
    private static void DropImage(ref ImageWork? slot) =>
        Interlocked.Exchange(ref slot, null)?.Dispose();

    /// <summary>
    /// Queues a redraw of a frame with the current generation and edit epoch. ApplyImage only
    /// honours it if that same frame instance is still displayed on that side.
    /// </summary>
    internal void RequestDisplayRefresh(Y4mFrame frame, bool before = false) =>
        EnqueueImage(new ImageWork(
            frame,
            Volatile.Read(in _generation),
            Volatile.Read(in _editEpoch),
            before,
            0,
            false,
            null,
            null,
            false,
            null,
            0,
            0,
            true,
            default,
            false));

    internal Y4mFrame? DisplayedAfter => _displayedFrame;
    internal Y4mFrame? DisplayedBefore => _beforeDisplayedFrame;

    /// <summary>
    /// Applies a converted image on the post target unless newer work or an edit superseded it.
    /// build makes the host's image and returns the swap, which runs after the session has
    /// recorded the displayed frame, so the host reads the new frame while swapping.
    /// </summary>
    internal void ApplyImage(ImageWork image, Func<Action>? build)
    {
        // Any intent that is not navigation bumps `_editEpoch` in BeginIntent, so images built
        // before that edit are ignored here, whatever their kind.
        if (IsDisposed || image.EditEpoch != Volatile.Read(in _editEpoch)) return;
        if (image.DisplayOnly)
        {
            // 表示中と同じframeだけを描き直す。
            if (!ReferenceEquals(image.Before ? _beforeDisplayedFrame : _displayedFrame, image.Frame)) return;
            // A display-only redraw records no new state; it builds and swaps at once because the
            // displayed frame is already the same one.
            build?.Invoke()?.Invoke();
        }
        else if (image.Before)
        {
            // DisplayBeforeFrame stamps each Before image with a fresh increment of
            // `_beforeImageGeneration`. Example: image A gets 7, then B gets 8; when A arrives 7
            // differs from 8 and A is dropped. InvalidateBeforePresentation also makes queued
            // Before images fail this check.
            if (image.BeforeVersion != Volatile.Read(in _beforeImageGeneration)) return;
            var swap = build?.Invoke();
            SetRawFrame(ref _beforeDisplayedFrame, ref _beforeDisplayedRaw, image.Frame, "VmBeforeDisplayed");
            _hasBeforeImage = true;
            _beforeProvisional = image.IsProvisional;
            _beforePresentation = image.Timing;
            _beforePresentedGeneration = image.Generation;
            // The Before busy flag is only cleared when the work asked for it through
            // `FinishBeforeBusy`.
            if (image.FinishBeforeBusy) _host.IsBeforeBusy = false;
            swap?.Invoke();
        }
        else
        {
            // 表示済みより古い世代・revision、またはreplayで無効になった画像は捨てる。
            if (image.Generation < _lastDisplayedAfter ||
                (image.Generation == _lastDisplayedAfter && image.DisplayRevision < _lastDisplayedRevision) ||
                (image.RevisionContext is { } context && image.DisplayRevision != Volatile.Read(in context.DisplayRevision)))
                return;
            var swap = build?.Invoke();
            SetRawFrame(ref _displayedFrame, ref _displayedRaw, image.Frame, "VmDisplayed");
            _hasAfterImage = true;
            _afterPresentation = image.Timing;
            _afterPresentedGeneration = image.Generation;
            // These two values order future After images in the check above, and they also feed
            // the busy state computed by UpdateNavigationStatus.
            _lastDisplayedAfter = image.Generation;
            _lastDisplayedRevision = image.DisplayRevision;
            swap?.Invoke();
            UpdateNavigationStatus();
        }
        // `_viewRevision` advances for every applied image, display-only redraws included.
        _viewRevision++;
    }

    /// <summary>
    /// Handles a conversion failure on the post target, ignoring it once an edit has moved the
    /// epoch on. A Before failure only clears the Before busy flag before the failure is shown. An
    /// After failure is shown only for the current generation, and recording `_lastFailedAfter`
    /// makes UpdateNavigationStatus leave busy and progress as they are for that generation.
    /// </summary>
    private void PresentationFailed(ImageWork image, Exception exception)
    {
        if (IsDisposed || image.EditEpoch != Volatile.Read(in _editEpoch)) return;
        if (image.Before) _host.IsBeforeBusy = false;
        else if (IsCurrent(image.Generation)) _lastFailedAfter = image.Generation;
        else return;
        _host.ShowPreviewFailure(PreviewFailureKind.ImageDisplayFailed, "", exception);
    }

    /// <summary>
    /// `_lastDisplayedAfter` and `_lastDisplayedRevision` are kept, so older After images still
    /// arriving are rejected after the view is cleared.
    /// </summary>
    internal void ClearAfterPresentation()
    {
        _hasAfterImage = false;
        SetRawFrame(ref _displayedFrame, ref _displayedRaw, null, "VmDisplayed");
        _viewRevision++;
    }

    internal void ClearBeforePresentation()
    {
        // Invalidating first makes queued or converting Before images stale before the displayed
        // pixels are released.
        InvalidateBeforePresentation();
        ReleaseBeforePresentationPixels();
    }

    /// <summary>
    /// Bumping the Before image generation makes Before work already queued or converting stale.
    /// </summary>
    internal void InvalidateBeforePresentation()
    {
        // The increment is atomic because DisplayBeforeFrame increments the same counter when it
        // stamps new Before work.
        Interlocked.Increment(ref _beforeImageGeneration);
        _hasBeforeImage = false;
        _beforeProvisional = false;
        _viewRevision++;
    }

    internal void ReleaseBeforePresentationPixels() =>
        SetRawFrame(ref _beforeDisplayedFrame, ref _beforeDisplayedRaw, null, "VmBeforeDisplayed");

    /// <summary>
    /// Queues a Before image. Its version is taken here, so any later invalidation, cancel or
    /// newer Before frame makes it stale.
    /// </summary>
    private void DisplayBeforeFrame(Y4mFrame frame, long generation, bool finishBusy, RequestContext? context,
        PreviewSegmentSnapshot? segment = null, bool provisional = false)
    {
        // The segment comes from the argument, then the context, then the Before interval. The
        // request comes from the context, then the Before interval request, then the Before
        // selection request.
        segment ??= context?.Segment ?? _beforeIntervalSegment;
        var request = context?.Request ?? _beforeIntervalRequest ?? _beforeSelectionRequest!;
        SelectBeforePresentationSegment(segment?.SegmentId, frame.FrameId);
        // Showing a Before frame ends the unavailable state set by BeforeUnavailableForDuration.
        _durationBeforeUnavailable = false;
        EnqueueImage(new ImageWork(frame, generation, Volatile.Read(in _editEpoch), true,
            Interlocked.Increment(ref _beforeImageGeneration), finishBusy, null, segment?.SegmentId,
            segment?.Clock.TrustedAbsolute == true, context, 0, 0, false,
            GetFrameTiming(frame, request, segment), provisional));
    }

    /// <summary>
    /// Picks the Before frame at the request's target; the returned ownership keeps it alive until
    /// the caller has queued it.
    /// </summary>
    private Y4mFrame? SelectBeforeFrame(PreviewRequest request, IReadOnlyList<Y4mFrame> frames,
        out IDisposable? ownership)
    {
        // `ownership` is only set when a frame is actually returned, so on a null result the
        // caller has nothing to dispose.
        ownership = null;
        // With a Before interval segment, the target seconds are selected within that segment
        // using the given frames. Otherwise the target is first converted to selection seconds
        // through the request's clock.
        var index = _beforeIntervalSegment is { } segment
            ? FrameSelector.Select(segment with { Frames = frames }, request.TargetSeconds, request.Fps)
            : FrameSelector.Select(frames, ClockFor(request, frames)
                .ToSelectionSeconds(request.TargetSeconds, frames, request.Fps), request.Fps);
        if (index < 0 || !RawFrameLease.TryCapture(frames[index], "VmBeforeSelection", out var lease)) return null;
        ownership = lease;
        return frames[index];
    }

    /// <summary>
    /// Builds the presentation timing for a frame from its position in the segment and the clock's
    /// input seconds. The frame is found by reference. If it is missing, the scan stops on the last
    /// index; for example, with 5 frames the index becomes 4. Without a segment the list is just
    /// the frame itself, at index 0.
    /// </summary>
    private EncoderPreviewFrameTiming GetFrameTiming(Y4mFrame frame, PreviewRequest request,
        PreviewSegmentSnapshot? segment)
    {
        var frames = segment?.Frames ?? [frame];
        var index = 0;
        while (index < frames.Count - 1 && !ReferenceEquals(frames[index], frame)) index++;
        var clock = segment?.Clock ?? ClockFor(request, frames);
        return new(clock.ToInputSeconds(frame, index, request.Fps), frame.Xts, frame.Xdur,
            FrameSelector.Duration(frame, request.Fps));
    }

    /// <summary>
    /// The Before view has nothing to show for the current target; a later Before frame clears it.
    /// </summary>
    private void BeforeUnavailableForDuration() => _durationBeforeUnavailable = true;

    /// <summary>
    /// Keeps the latest Before diagnostic and shows it with the log; it replaces an older one.
    /// </summary>
    private void CaptureBeforeFallbackDiagnostic(string? diagnostics)
    {
        // Null becomes the empty string, and an empty diagnostic disables appending in
        // AppendBeforeFallbackDiagnostic.
        _beforeFallbackDiagnostic = diagnostics?.Trim() ?? "";
        _host.LogText = AppendBeforeFallbackDiagnostic(_host.LogText);
    }

    internal string AppendBeforeFallbackDiagnostic(string? text)
    {
        var before = _beforeFallbackDiagnostic;
        // The text is returned unchanged when there is no diagnostic or it is already present
        // (ordinal match), so repeated captures do not duplicate it. Example: text "log" followed
        // by blank lines and diagnostic "warn" gives "log", a newline, then "warn"; blank text
        // gives just "warn".
        if (before.Length == 0 || text?.Contains(before, StringComparison.Ordinal) == true) return text ?? "";
        return string.IsNullOrWhiteSpace(text) ? before : text.TrimEnd() + Environment.NewLine + before;
    }

    /// <summary>
    /// Empties all four slots and disposes their contents. A running loop then finds nothing and
    /// ends.
    /// </summary>
    private void ReleaseImageWork()
    {
        lock (_taskLock)
        {
            DropImage(ref _pendingAfterDisplayRefresh);
            DropImage(ref _pendingBeforeDisplayRefresh);
            DropImage(ref _pendingAfterImage);
            DropImage(ref _pendingBeforeImage);
        }
    }

    /// <summary>
    /// Queues a copy of an image again so it can be redrawn with the current display settings.
    /// Nothing is queued when the matching slot already holds work of the same kind, since that
    /// work will be converted anyway.
    /// </summary>
    internal void RequeueForDisplaySettings(ImageWork image)
    {
        lock (_taskLock)
        {
            if (IsDisposed)
            {
                return;
            }

            if (image.DisplayOnly)
            {
                if ((image.Before ? _pendingBeforeDisplayRefresh : _pendingAfterDisplayRefresh) is not null)
                {
                    return;
                }
            }
            else if ((image.Before ? _pendingBeforeImage : _pendingAfterImage) is not null)
            {
                return;
            }

            // EnqueueImage takes ownership of and eventually disposes what it receives, so it is
            // handed the result of `Retain` while the caller keeps `image`.
            EnqueueImage(image.Retain());
        }
    }

    /// <summary>
    /// Releases data held for intents older than `generation`. Example: for generation 12, every
    /// After context up to 11 and an older current context lose their segment, the pending segment
    /// update is disposed, and raw posts of older After contexts are dropped.
    /// </summary>
    private void ReleaseObsoleteRequestSnapshots(long generation)
    {
        foreach (var context in _afterRequests.Values)
        {
            if (context.Generation < generation)
            {
                context.Segment = null;
            }
        }

        var currentContext = _context;
        if (currentContext is not null && currentContext.Generation < generation)
        {
            currentContext.Segment = null;
        }

        Interlocked.Exchange(ref _pendingSegmentUpdate, null)?.Dispose();
        DropRawPosts(context => context.Kind == RequestKind.After && context.Generation < generation);
    }

    private void ReleaseIntervalSnapshotsForSubmission()
    {
        var anchor = _navigationAnchor;
        // The anchor frame is leased across ClearInterval so it is still alive when set again as
        // the navigation anchor; the lease ends with the method.
        using var anchorSnapshot = anchor is null ? null : RawFrameSetLease.Capture([anchor.Frame], "VmAnchor");
        ClearInterval();
        SetRawAnchor(ref _navigationAnchor, ref _anchorRaw, anchor);
        ClearBeforeInterval();
    }

    /// <summary>
    /// Re-syncs retained intervals with the cache. A segment id of 0 marks a detached copy (as made
    /// by the RetainEvicted methods) and is skipped. A segment no longer in the cache clears its
    /// interval. Contexts older than the current generation are then marked to keep their metadata,
    /// and the Before execution context is marked not to.
    /// </summary>
    internal void RefreshRetainedSnapshots()
    {
        if (_intervalSegment is { SegmentId: > 0 } segment)
        {
            var current = _cache.GetSegment(segment.SegmentId);
            if (current is null)
            {
                ClearInterval();
            }
            else
            {
                _intervalSegment = current;
                SetIntervalFrames(current.Frames);
            }
        }

        if (_beforeIntervalSegment is { SegmentId: > 0 } beforeSegment)
        {
            var current = _cache.GetSegment(beforeSegment.SegmentId);
            if (current is null)
            {
                ClearBeforeInterval();
            }
            else
            {
                _beforeIntervalSegment = current;
                SetBeforeIntervalFrames(current.Frames);
            }
        }

        var generation = Volatile.Read(in _generation);
        foreach (var context in _afterRequests.Values)
        {
            context.RetainMetadata = context.Generation < generation;
        }

        var currentContext = _context;
        if (currentContext is not null)
        {
            currentContext.RetainMetadata = currentContext.Generation < generation;
        }

        var beforeExecution = _beforeExecutionContext;
        if (beforeExecution is not null)
        {
            beforeExecution.RetainMetadata = false;
        }
    }

    internal PreviewSegmentSnapshot RetainEvictedBeforeCompletion(
        PreviewSegmentSnapshot segment,
        double target)
    {
        // Keeps only the frame the target selects, or no frames when the target is not covered.
        // The copy gets id 0, no stitching and is inactive, which detaches it from the cache.
        var selected = ContainsBeforeFrameTarget(segment.PhysicalRequest, segment.Frames, target, segment)
            ? FrameSelector.Select(segment, target, segment.PhysicalRequest.Fps) : -1;
        var retained = selected < 0
            ? segment with { Frames = [] }
            : new PreviewFrameReference(segment, selected)
                .RetainFrameOnly().Segment;
        return retained with { SegmentId = 0, CanStitch = false, IsActive = false };
    }

    /// <summary>
    /// Trims an evicted After segment to what the context can still use. An unresolved neighbour
    /// step keeps the anchor frame plus up to one frame on each side. Any other request keeps the
    /// single frame at the resolved target, or at CurrentSeconds, when that time is in the safe
    /// range and covered by the frames. Otherwise the result has no frames.
    /// </summary>
    internal PreviewSegmentSnapshot RetainEvictedAfterCompletion(
        PreviewSegmentSnapshot segment,
        RequestContext context)
    {
        var normalized = segment with { SegmentId = 0, CanStitch = false, IsActive = false };
        var request = context.Request;
        var selected = -1;
        var count = 0;
        if (context.NeighborDirection != 0 && !context.NeighborResolved)
        {
            if (normalized.Clock.TrustedAbsolute)
            {
                var references = NavigationFrames(request, normalized);
                var anchor = NavigationAnchorIndex(references, request.TargetSeconds, request.Fps);
                if (anchor >= 0)
                {
                    // Example: anchor 4 among 10 references keeps references 3 to 5, and anchor 0
                    // keeps references 0 and 1.
                    var start = Math.Max(0, anchor - 1);
                    var end = Math.Min(references.Count - 1, anchor + 1);
                    return new PreviewFrameReference(normalized, references[start].FrameIndex)
                        .RetainFrameOnly().Segment with
                    {
                        Frames = [.. references.Skip(start).Take(end - start + 1).Select(reference => reference.Frame)]
                    };
                }
            }
            else
            {
                var anchor = FrameSelector.Select(normalized.Frames,
                    normalized.Clock.ToSelectionSeconds(request.TargetSeconds, normalized.Frames, request.Fps),
                    request.Fps);
                if (anchor >= 0 && PreviewSafeRange.Contains(
                    normalized.Clock.ToInputSeconds(normalized.Frames[anchor], anchor, request.Fps),
                    normalized.SafeStartSeconds, normalized.SafeEndSeconds))
                {
                    // The window is narrowed on each side whose frame falls outside the safe
                    // range. Example: anchor 4, frame 3 unsafe, frame 5 safe gives selected 4, end
                    // 5, count 2.
                    selected = Math.Max(0, anchor - 1);
                    var end = Math.Min(normalized.Frames.Count - 1, anchor + 1);
                    if (selected < anchor && !PreviewSafeRange.Contains(
                        normalized.Clock.ToInputSeconds(normalized.Frames[selected], selected, request.Fps),
                        normalized.SafeStartSeconds, normalized.SafeEndSeconds))
                    {
                        selected = anchor;
                    }
                    if (end > anchor && !PreviewSafeRange.Contains(
                        normalized.Clock.ToInputSeconds(normalized.Frames[end], end, request.Fps),
                        normalized.SafeStartSeconds, normalized.SafeEndSeconds))
                    {
                        end = anchor;
                    }
                    count = end - selected + 1;
                }
            }
        }
        else
        {
            var target = context.ResolvedTargetSeconds ?? CurrentSeconds;
            if (PreviewSafeRange.Contains(target, normalized.SafeStartSeconds, normalized.SafeEndSeconds) &&
                ContainsFrameTarget(normalized.PhysicalRequest, normalized.Frames, target, normalized.Clock))
            {
                selected = FrameSelector.Select(normalized, target, request.Fps);
                count = selected >= 0 ? 1 : 0;
            }
        }

        if (selected < 0 || count == 0)
        {
            return normalized with { Frames = [] };
        }

        return new PreviewFrameReference(normalized, selected)
            .RetainFrameOnly().Segment with
        {
            Frames = [.. normalized.Frames.Skip(selected).Take(count)]
        };
    }

    /// <summary>
    /// Detaches a segment down to one frame found by reference. When that frame is not in the
    /// segment the frames are emptied, and a null segment stays null.
    /// </summary>
    internal static PreviewSegmentSnapshot? RetainSelectedFrame(
        PreviewSegmentSnapshot? segment,
        Y4mFrame frame)
    {
        if (segment is null)
        {
            return null;
        }

        for (var index = 0; index < segment.Frames.Count; index++)
        {
            if (ReferenceEquals(segment.Frames[index], frame))
            {
                return new PreviewFrameReference(segment, index).RetainFrameOnly().Segment;
            }
        }

        return segment with { Frames = [] };
    }

    internal void BeginSeekDrag() => _seekDragging = true;

    internal void EndSeekDrag(double seconds)
    {
        // A release without a matching BeginSeekDrag is ignored.
        if (!_seekDragging)
        {
            return;
        }

        SetBeforeProtectionDirection(0);
        _seekDragging = false;
        if (seconds == CurrentSeconds)
        {
            // Releasing a drag on the already displayed frame has no seek to
            // merge. It may, however, resume a piece-wise comparison that was
            // paused while the comparison toggle was collapsed during dragging.
            var generation = Volatile.Read(in _generation);
            // Marking this generation lets the Before comparison run alongside the After preview,
            // and a Before request is queued for the current After context.
            _concurrentComparisonGeneration = generation;
            var context = _context;
            if (context is { Kind: RequestKind.After } && IsCurrent(context))
            {
                QueueBefore(context.Request with { AllowConcurrentBackground = true }, generation);
            }
        }
        else
        {
            // A release at a new time becomes a seek that also allows a concurrent Before update.
            SeekTo(seconds, allowConcurrentBefore: true);
        }
    }

    internal Task Reload()
    {
        // Both the cache and the two intervals are cleared, so the queued preview cannot reuse any
        // earlier frames.
        _cache.Clear();
        ClearInterval();
        ClearBeforeInterval();
        return QueuePreview(bypassCache: true, bypassDebounce: true, operation: NavigationOperation.Seek);
    }

    internal Task FiltersChanged(bool bypassDebounce)
    {
        // Only the After interval is cleared; the Before interval is kept.
        ClearInterval();
        return QueuePreview(bypassDebounce: bypassDebounce, operation: NavigationOperation.Seek);
    }

    internal void DiscardInputRequests()
    {
        _rawOwnershipScope?.ClearFreeBuffers();
        lock (_taskLock)
        {
            // The cancellation source is read and cancelled under the lock, because QueuePreview
            // swaps it under the same lock.
            _preparationCancellation?.Cancel();
        }

        // Invalidate active and queued work while its paths are still known.
        BeginIntent(false);
    }

    internal void SliderChanged(double seconds)
    {
        // The navigation intent is recorded even when the clamped time turns out unchanged and
        // nothing is queued.
        RecordNavigationIntent();
        seconds = ClampTime(seconds);
        if (_currentSeconds.Equals(seconds))
        {
            return;
        }

        _currentSeconds = seconds;
        _host.StateChanged(nameof(CurrentSeconds));
        SetBeforeProtectionDirection(0);
        _host.ShowTime(_currentSeconds);
        // Slider travel is a discrete seek. Its preview update is debounced;
        // continuous playback owns the separate contextual-frame path.
        QueuePreview(navigation: true);
    }

    /// <summary>
    /// Only the matching generation is cleared, so an older request finishing late cannot cancel a
    /// newer pending step.
    /// </summary>
    internal void ClearPendingNeighbor(long generation)
    {
        if (_pendingNeighbor?.Generation == generation)
        {
            _pendingNeighbor = null;
        }
    }

    /// <summary>
    /// Steps one frame forward or back. It tries, in order: a connected neighbour among the cached
    /// navigation references, a neighbour in the cached interval frames when the clock is not
    /// trusted-absolute, and a wait on reverse prefetch. After those come a plain seek when the
    /// session is not initialized, and finally a queued preview for the neighbour. Only one
    /// neighbour step is pending at a time.
    /// </summary>
    internal void StepFrame(int direction)
    {
        if (direction != 0)
        {
            RecordNavigationIntent();
        }

        if (PerfTrace.Enabled)
        {
            PerfTrace.Write(
                "vm.step",
                new
                {
                    Direction = direction,
                    PendingNeighbor = _pendingNeighbor is not null,
                    ReversePrefetchWait = _reversePrefetchWait is not null,
                    CurrentSeconds
                });
        }

        LeaveReversePrefetchWaitForForwardStep(direction);
        // A direction of 0, or a step while another neighbour step is still pending, is dropped
        // rather than queued.
        if (direction == 0 || _pendingNeighbor is not null)
        {
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write("vm.step.drop", new { Direction = direction, PendingNeighbor = _pendingNeighbor is not null });
            }
            return;
        }
        // Any magnitude becomes a single frame, for example -3 becomes -1.
        direction = Math.Sign(direction);
        // Stepping back at the very start only reports the Start status.
        if (IsInitialized && direction < 0 && CurrentSeconds <= EarlyBeforeTargetToleranceSeconds)
        {
            _completedAfterStatus = PreviewProgress.Start;
            UpdateNavigationStatus();
            return;
        }
        ValidateNavigationState();
        // Adjacent reference IDs exist only within one uninterrupted segment.
        // Never synthesise a cross-segment neighbour from accumulated seconds.
        var request = _intervalRequest;
        if (request is not null && _intervalFrames.Count > 0)
        {
            var references = NavigationFrames(request, _intervalSegment);
            if (references.Count > 0)
            {
                var anchor = NavigationAnchorIndex(references, CurrentSeconds, request.Fps);
                var next = anchor + direction;
                if (anchor >= 0 && next >= 0 && next < references.Count &&
                    NavigationNeighborsConnected(references[anchor], references[next]))
                {
                    var reference = references[next];
                    // Requiring movement of more than 1e-9 seconds in the step direction keeps the
                    // step from landing on the current time again. Example: current 2.0, next
                    // 2.04, direction +1 gives 0.04, which passes.
                    if ((reference.InputSeconds - CurrentSeconds) * direction > 1e-9 &&
                        DisplayCached(reference.Frame, reference.InputSeconds, direction, reference))
                    {
                        return;
                    }
                }
            }

            if (_intervalSegment?.Clock.TrustedAbsolute != true && _intervalFrames.Count > 0)
            {
                var clock = IntervalClock(request, _intervalFrames);
                var selection = clock.ToSelectionSeconds(
                    CurrentSeconds, _intervalFrames, request.Fps);
                var first = _intervalFrames[0];
                var last = _intervalFrames[^1];
                // The range covers the first and last frame centres plus half the last frame's
                // duration. Without timestamps the first centre is 0 and the last is its index
                // divided by the frame rate. Example: 10 frames at a frame rate of 25 put the last
                // centre at 0.36.
                var firstCenter = first.Xts ?? 0;
                var lastCenter = last.Xts
                    ?? (_intervalFrames.Count - 1) / FrameSelector.FrameRate(last, request.Fps);
                var displayTolerance = FrameSelector.Duration(last, request.Fps) / 2;
                if (selection >= firstCenter - displayTolerance &&
                    selection <= lastCenter + displayTolerance)
                {
                    var anchor = FrameSelector.Select(_intervalFrames, selection, request.Fps);
                    var next = anchor + direction;
                    if (anchor >= 0 && next >= 0 && next < _intervalFrames.Count)
                    {
                        var frame = _intervalFrames[next];
                        var seconds = FrameSeconds(request, frame, next);
                        if (FrameIsSafe(seconds) && (seconds - CurrentSeconds) * direction > 1e-9)
                        {
                            if (PerfTrace.Enabled)
                            {
                                PerfTrace.Write("vm.step.cache", new { Seconds = seconds, Direction = direction });
                            }

                            if (DisplayCached(frame, seconds, direction))
                            {
                                return;
                            }
                        }
                    }
                }
            }
        }

        if (TryWaitForReversePrefetch(direction))
        {
            return;
        }

        if (!IsInitialized)
        {
            // Before initialization a step is a seek by one frame period, using 30 fps when no
            // input rate is known. Example: at 30 fps, stepping back from 1.0 goes to about
            // 0.9667.
            SeekTo(CurrentSeconds + direction / (_inputInfo?.Fps ?? 30.0));
            return;
        }

        if (PerfTrace.Enabled)
        {
            PerfTrace.Write("vm.step.refetch", new { Direction = direction, CurrentSeconds });
        }

        // A trusted-absolute interval asks for a physical refetch, because its neighbours cannot
        // be derived from cached frames alone.
        QueuePreview(navigation: true, neighborDirection: direction,
            requirePhysicalRefetch: _intervalSegment?.Clock.TrustedAbsolute == true);
    }

    /// <summary>
    /// Shows a cached frame at once as a new navigation intent, then submits a matching request so
    /// the encoder output follows. It returns false only when the frame cannot be leased, which
    /// lets StepFrame try the next fallback. The lease keeps the frame alive until DisplayFrame and
    /// Submit have run.
    /// </summary>
    private bool DisplayCached(Y4mFrame frame, double seconds, int direction, PreviewFrameReference? reference = null)
    {
        if (_intervalRequest is null)
        {
            return true;
        }

        if (!RawFrameLease.TryCapture(frame, "VmStepSelection", out var selection))
        {
            return false;
        }

        using (selection)
        {
            if (reference is not null)
            {
                AdoptNavigationReference(reference);
            }
            // A navigation intent keeps the edit epoch, so images already in flight for this edit
            // stay valid.
            var generation = BeginIntent(navigation: true);
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write(
                    "vm.step.accepted",
                    new
                    {
                        Generation = generation,
                        Seconds = seconds,
                        Direction = direction,
                        frame.Xts
                    });
            }

            SetTimeOnly(seconds);
            var logicalRequest = _intervalLogicalRequest ?? _intervalRequest!;
            // The interval request is retargeted to the new time while taking its input and VPP
            // arguments from the logical request.
            var request = RetargetInterval(_intervalRequest!, seconds) with
            {
                CorrelationId = generation,
                AllowConcurrentBackground = false,
                InputArgs = logicalRequest.InputArgs,
                VppArgs = logicalRequest.VppArgs,
                Capabilities = _capabilities,
                TimestampOriginTrusted = _inputInfo?.TimestampOriginTrusted ?? _intervalRequest!.TimestampOriginTrusted
            };
            CheckBeforeInterval(request);
            var context = new RequestContext(
                generation, request, _clock.GetTimestamp(), RequestKind.After,
                editEpoch: _editEpoch);
            context.SetSegmentSharing(_intervalSegment, _intervalRaw);
            _lastIntentTarget = seconds;
            RegisterContext(context);
            SetBeforeProtectionDirection(direction);
            _host.IsBusy = true;
            _host.ErrorText = null;
            _completedAfterStatus = PreviewProgress.DoneCache;
            DisplayFrame(frame, context);
            Controller.Submit(request);
            NotifyAcceptedFrameStep(request, direction, seconds);
            // The context stays registered until the controller finishes, through
            // ReleaseContextAsync.
            Track(ReleaseContextAsync(context));
            return true;
        }
    }

    internal void SeekTo(
        double seconds,
        bool force = false,
        bool allowConcurrentBefore = false,
        NavigationOperation operation = NavigationOperation.Seek)
    {
        RecordNavigationIntent();
        seconds = ClampTime(seconds);
        // `force` re-queues even when the clamped time equals the current one.
        if (!force && seconds.Equals(CurrentSeconds))
        {
            return;
        }

        SetBeforeProtectionDirection(0);
        SetTimeOnly(seconds);
        QueuePreview(navigation: true, allowConcurrentBefore: allowConcurrentBefore, operation: operation);
    }

    /// <summary>
    /// Non-finite input becomes 0. Otherwise the time is clamped to the duration when known, with
    /// no upper bound before that. Examples: -5 gives 0, NaN gives 0.
    /// </summary>
    internal double ClampTime(double seconds)
    {
        if (!double.IsFinite(seconds))
        {
            return 0;
        }

        return Math.Clamp(seconds, 0, HasDuration ? DurationSeconds : double.MaxValue);
    }

    /// <summary>
    /// Starts a new intent and returns its generation, releasing snapshots of older intents and
    /// clearing the pending neighbour, reverse wait and current context. Only an intent that is not
    /// navigation cancels Before work, bumps the edit epoch, forgets registered After requests and
    /// drops the pending full After image. Display-refresh slots are left as they are.
    /// </summary>
    internal long BeginIntent(bool navigation)
    {
        if (!navigation)
        {
            SetBeforeProtectionDirection(0);
        }

        var generation = Interlocked.Increment(ref _generation);
        ReleaseObsoleteRequestSnapshots(generation);
        _latestIntentNavigation = navigation;
        _pendingNeighbor = null;
        _reversePrefetchWait = null;
        Volatile.Write(ref _context, null);
        if (!navigation)
        {
            CancelBefore(true);
            Interlocked.Increment(ref _editEpoch);
            _afterRequests.Clear();
            lock (_taskLock)
            {
                DropImage(ref _pendingAfterImage);
            }
        }
        return generation;
    }

    /// <summary>
    /// The context is indexed by generation, then published as current with a volatile write for
    /// readers on other threads.
    /// </summary>
    private void RegisterContext(RequestContext context)
    {
        _afterRequests[context.Generation] = context;
        Volatile.Write(ref _context, context);
    }

    /// <summary>
    /// Starts a new preview intent and the preparation task that serves it, returning that task. It
    /// does nothing when the session is not initialized, is suspended or is disposed.
    /// </summary>
    internal Task QueuePreview(bool bypassCache = false, bool navigation = false,
        int neighborDirection = 0, bool requirePhysicalRefetch = false, bool bypassDebounce = false,
        bool allowConcurrentBefore = false, NavigationOperation operation = NavigationOperation.Seek,
        bool validateRestoredTime = false)
    {
        if (!IsInitialized || IsSuspended || IsDisposed)
        {
            return Task.CompletedTask;
        }

        _host.CancelInputEdit();

        if (neighborDirection != 0)
        {
            operation = NavigationOperation.Frame;
        }

        // A step is reverse for a backward frame step, or for a page move that lands more than the
        // tolerance before the previous target while staying connected to it.
        var reverse = navigation && ((operation == NavigationOperation.Frame && neighborDirection < 0) ||
            (operation == NavigationOperation.Page && CurrentSeconds < _lastIntentTarget - EarlyBeforeTargetToleranceSeconds &&
                IsConnectedNavigationTarget(CurrentSeconds, _lastIntentTarget)));
        _lastIntentTarget = CurrentSeconds;
        _latestIntentReverse = reverse;
        var generation = BeginIntent(navigation);
        if (!navigation || allowConcurrentBefore)
        {
            _concurrentComparisonGeneration = generation;
        }

        if (PerfTrace.Enabled)
        {
            PerfTrace.Write(
                "vm.queue.after",
                new
                {
                    Generation = generation,
                    Navigation = navigation,
                    NeighborDirection = neighborDirection,
                    BypassCache = bypassCache,
                    CurrentSeconds
                });
        }

        var editEpoch = Volatile.Read(in _editEpoch);
        if (neighborDirection != 0)
        {
            _pendingNeighbor = new NeighborIntent(generation, neighborDirection);
        }

        // While input information is still being prepared, a navigation reuses the running
        // preparation instead of replacing it; the generation has already advanced.
        if (navigation && _inputInfo is null && _preparationCancellation is not null)
        {
            _host.IsBusy = true;
            _host.Progress = PreviewProgress.Processing;
            return _preparation;
        }

        CancellationTokenSource cancellation;
        lock (_taskLock)
        {
            // The previous preparation is cancelled and replaced under the lock, and the new token
            // is linked to the session lifetime.
            _preparationCancellation?.Cancel();
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
            _preparationCancellation = cancellation;
        }

        var encoder = _host.EncoderPath;
        var input = _host.InputPath;
        // Encoder metadata is reloaded only when the encoder path changes.
        if (!string.IsNullOrWhiteSpace(encoder) && _metadataEncoder != encoder)
        {
            _metadataEncoder = encoder;
            _metadataTask = LoadMetadataAsync(encoder, _lifetime.Token);
            Track(_metadataTask);
        }

        if (string.IsNullOrWhiteSpace(encoder) || string.IsNullOrWhiteSpace(input))
        {
            _pendingNeighbor = null;
            _host.IsBusy = false;
            _host.ErrorText = null;
            _host.Progress = PreviewProgress.SelectEncoderAndInput;
            _preparation = Task.CompletedTask;
            lock (_taskLock)
            {
                // The field is cleared only if it still holds this source, and the source is
                // disposed either way because no work will use it.
                if (ReferenceEquals(_preparationCancellation, cancellation))
                {
                    _preparationCancellation = null;
                }

                cancellation.Dispose();
            }
            return _preparation;
        }

        _host.IsBusy = true;
        _host.ErrorText = null;
        _host.Progress = navigation ? PreviewProgress.Processing : PreviewProgress.ProbingInput;
        var configuration = _host.GetConfiguration(encoder, input);
        var seconds = CurrentSeconds;
        // The current time, edit epoch and generation are passed as captured now, so later intents
        // cannot change what this activation targets.
        _preparation = RunActivationAsync(configuration, cancellation, validateRestoredTime, seconds, editEpoch,
            generation, navigation, reverse, bypassCache, requirePhysicalRefetch, bypassDebounce);
        Track(_preparation);
        return _preparation;
    }

    /// <summary>
    /// Unregisters an After context once its request has been served. Continuous requests wait only
    /// for the current demand and stay registered; others wait for the controller to go idle and
    /// are then removed.
    /// </summary>
    private async Task ReleaseContextAsync(RequestContext context)
    {
        try
        {
            if (context.Request.Continuous)
            {
                await Controller.WaitForCurrentDemandAsync().ConfigureAwait(false);
            }
            else
            {
                await Controller.WaitForIdleAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            if (!context.Request.Continuous)
            {
                _afterRequests.TryRemove(context.Generation, out _);
            }
        }
    }

    internal void UpdateNavigationStatus()
    {
        if (IsDisposed)
        {
            return;
        }

        // While the current generation is the one that failed, the failure state set by
        // PresentationFailed is left alone.
        var generation = Volatile.Read(in _generation);
        if (_lastFailedAfter == generation)
        {
            return;
        }

        // The view is busy until the current generation is both displayed and completed.
        _host.IsBusy = _lastDisplayedAfter < generation || _lastCompletedAfter < generation;
        _host.Progress = _host.IsBusy ? PreviewProgress.Processing : _completedAfterStatus;
    }

    /// <summary>
    /// Recentres a request's margins on a new target using the command plan's seek point and frame
    /// count. Example: seek 10, target 10.5, 25 frames at 25 fps gives a pre-margin of 0.5 and a
    /// post-margin of 24/25 - 0.5 = 0.46. Negative margins become 0.
    /// </summary>
    internal static PreviewRequest RetargetInterval(PreviewRequest request, double target)
    {
        var plan = CommandBuilder.Plan(request);
        var pre = target - (plan.SeekSeconds ?? 0);
        return request with
        {
            TargetSeconds = target,
            PreMarginSeconds = Math.Max(0, pre),
            PostMarginSeconds = Math.Max(0, (plan.FrameCount - 1) / request.Fps - pre)
        };
    }

    /// <summary>
    /// Resolves a neighbour step once its frames arrive, returning a retargeted request or null. It
    /// tries connected navigation references first. Without references, a trusted-absolute segment
    /// is requeued for a physical refetch. Otherwise the next frame is picked through the clock and
    /// rejected when outside the segment's safe range. When no neighbour exists the step is marked
    /// resolved, and the Start or End status is shown.
    /// </summary>
    internal PreviewRequest? CompleteNeighbor(RequestContext context, IReadOnlyList<Y4mFrame> frames)
    {
        var request = context.Request;
        if (context.NeighborResolved)
        {
            // An already resolved context only retargets to its resolved time, or returns null
            // when none was found.
            return context.ResolvedTargetSeconds is { } resolvedTarget
                ? RetargetInterval(request, resolvedTarget)
                : null;
        }

        var references = NavigationFrames(request, context.Segment);
        if (references.Count > 0)
        {
            var anchor = NavigationAnchorIndex(references, request.TargetSeconds, request.Fps);
            var selection = anchor + context.NeighborDirection;
            if (anchor >= 0 && selection >= 0 && selection < references.Count &&
                NavigationNeighborsConnected(references[anchor], references[selection]))
            {
                var reference = references[selection];
                return CommitNeighborSelection(reference.Frame, context, request, reference.InputSeconds, reference);
            }
        }
        else
        {
            if (context.Segment?.Clock.TrustedAbsolute == true)
            {
                if (_pendingNeighbor?.Generation == context.Generation)
                {
                    _pendingNeighbor = null;
                }
                if (IsCurrent(context.Generation))
                {
                    // The refetch is only requeued while this context is still the current intent.
                    QueuePreview(navigation: true, neighborDirection: context.NeighborDirection,
                        requirePhysicalRefetch: true);
                }
                return null;
            }

            var clock = context.Segment?.Clock ?? IntervalClock(request, frames);
            var selection = FrameSelector.Select(frames,
                clock.ToSelectionSeconds(request.TargetSeconds, frames, request.Fps), request.Fps);
            var next = selection + context.NeighborDirection;
            if (selection >= 0 && next >= 0 && next < frames.Count)
            {
                var frame = frames[next];
                var seconds = clock.ToInputSeconds(frame, next, request.Fps);
                if (context.Segment is { } segment &&
                    !PreviewSafeRange.Contains(seconds, segment.SafeStartSeconds, segment.SafeEndSeconds))
                {
                    if (_pendingNeighbor?.Generation == context.Generation)
                    {
                        _pendingNeighbor = null;
                    }
                    return null;
                }

                return CommitNeighborSelection(frame, context, request, seconds);
            }
        }

        if (_pendingNeighbor?.Generation == context.Generation)
        {
            _pendingNeighbor = null;
        }

        context.NeighborResolved = true;
        if (IsCurrent(context.Generation))
        {
            // Counting the generation as displayed lets UpdateNavigationStatus stop showing busy
            // for a step with no frame to show. A revision of -1 keeps later images of this
            // generation from being rejected by ApplyImage's revision check.
            if (context.Generation > _lastDisplayedAfter)
            {
                _lastDisplayedAfter = context.Generation;
                _lastDisplayedRevision = -1;
            }
            _completedAfterStatus = context.NeighborDirection < 0
                ? PreviewProgress.Start
                : PreviewProgress.End;
        }

        return null;
    }
}
