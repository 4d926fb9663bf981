/*
 * Keeps the "before" comparison image of the encoder preview beside the processed "after" image. A
 * before request copies the after request with VPP arguments cleared and a negated generation as
 * its correlation id. QueueBefore first tries caches and the current after interval. Otherwise it
 * schedules ScheduleBeforeAsync, which waits for a quiet period after the last navigation intent
 * (unless released early), then submits a background run on the UI post target. Completion picks a
 * frame for the current time, may confirm an early provisional frame, and retries once with a
 * rescue or a wider window before reporting the before image unavailable. _taskLock guards the
 * cancellation source, the physical window and the last navigation timestamp that these paths
 * share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace HWEncVppPreview.Core;

public sealed partial class EncoderPreviewSession : IAsyncDisposable
{
    /// <summary>
    /// Segment whose before frames are on screen; null when none is selected. Sent with the frame
    /// id and direction to the cache so that segment is protected.
    /// </summary>
    private long? _beforePresentationSegmentId;
    /// <summary>
    /// Frame within the presentation segment that the protection is scoped to; kept at 0 whenever
    /// the segment id is null.
    /// </summary>
    private long _beforePresentationFrameId;
    /// <summary>
    /// Holds only -1, 0 or 1, because SetBeforeProtectionDirection normalises through Math.Sign.
    /// </summary>
    private int _beforeProtectionDirection;
    private readonly bool _beforeEnabled;
    private long _beforeImageGeneration;
    private bool _beforeVisible;
    private bool _isShowingBefore;
    /// <summary>
    /// Cancels the before run that is scheduled or executing; read and replaced under _taskLock.
    /// </summary>
    private CancellationTokenSource? _beforeCancellation;
    private PreviewRequest? _beforeSelectionRequest;
    /// <summary>
    /// Completing this task ends the quiet-period wait in ScheduleBeforeAsync, so the run submits
    /// without waiting for navigation to settle.
    /// </summary>
    private TaskCompletionSource? _beforeImmediate;
    /// <summary>
    /// Set once a before run has completed or failed. PrioritizeBefore only re-queues the selection
    /// when this is set.
    /// </summary>
    private bool _beforeFinished;
    private BeforePhysicalWindow? _beforePhysicalWindow;
    /// <summary>
    /// Target that already received one expanded-window recovery. A second shortfall at the same
    /// input and target is reported unavailable instead of expanding again.
    /// </summary>
    private PreviewRequest? _beforeRecoverySelection;
    /// <summary>
    /// Target that already received one completion-rescue retry. Used the same way as
    /// _beforeRecoverySelection, to stop a retry loop.
    /// </summary>
    private PreviewRequest? _beforeRescueRetrySelection;
    /// <summary>
    /// TimeProvider timestamp of the latest navigation intent, guarded by _taskLock. Null means no
    /// intent yet, so there is no quiet delay.
    /// </summary>
    private long? _lastNavigationIntent;
    private readonly TimeProvider _clock;
    private readonly PreviewTimeouts _timeouts;
    private readonly InputProbe _probe;
    /// <summary>
    /// True when the caller supplied the probe rather than the session creating one.
    /// </summary>
    private readonly bool _borrowInputProbe;
    private readonly Func<string, string, CancellationToken, Task<string>> _readText;
    private EncoderInitialization? _encoderInitialization;
    private CancellationTokenSource? _durationCancellation;
    private DurationIdentity? _durationAttempt;
    private long _durationGeneration;
    private double? _reachedInputEndSeconds;
    private bool _durationAfterSeen;
    private bool _durationBeforeSeen;
    private bool _durationBeforeUnavailable;
    private ImageWork? _pendingAfterDisplayRefresh;
    private ImageWork? _pendingBeforeDisplayRefresh;
    private ImageWork? _pendingAfterImage;
    private ImageWork? _pendingBeforeImage;
    private bool _conversionActive;
    private long _nextImageTraceId;
    private Y4mFrame? _displayedFrame;
    private Y4mFrame? _beforeDisplayedFrame;
    private bool _hasAfterImage;
    private bool _hasBeforeImage;
    /// <summary>
    /// Marks the shown before image as an early, not yet confirmed frame. Clearing it bumps
    /// _viewRevision.
    /// </summary>
    private bool _beforeProvisional;
    private EncoderPreviewFrameTiming _afterPresentation;
    private EncoderPreviewFrameTiming _beforePresentation;
    private long _viewRevision;
    private long _afterPresentedGeneration;
    private long _beforePresentedGeneration;
    private IDisposable? _displayedRaw;
    private IDisposable? _beforeDisplayedRaw;
    private IDisposable? _anchorRaw;
    private RawSegmentHold? _intervalRaw;
    private RawSegmentHold? _beforeIntervalRaw;
    private ReversePrefetchWait? _reversePrefetchWait;
    private Task? _disposeTask;
    private int _shutdownIncomplete;
    private long _generation;
    private RequestContext? _context;
    private InputInfo? _inputInfo;
    private PreviewRequest? _intervalRequest;
    private PreviewRequest? _intervalLogicalRequest;
    private CancellationTokenSource? _preparationCancellation;
    private long _editEpoch;
    private long _lastQueuedAfter;
    private long _lastDisplayedAfter;
    private long _lastCompletedAfter;
    private long _lastFailedAfter;
    private long _lastQueuedRevision;
    private long _lastDisplayedRevision;
    private bool _latestIntentNavigation;
    private long _concurrentComparisonGeneration;
    private NeighborIntent? _pendingNeighbor;
    private PreviewRequest? _beforeIntervalRequest;
    private RequestContext? _beforeExecutionContext;
    private bool _seekDragging;
    private readonly FrameCache _cache;
    private readonly RawOwnershipScope? _rawOwnershipScope;
    private readonly bool _usesOwnedRaw;
    private readonly Action<Action> _post;
    private readonly IEncoderPreviewHost _host;
    private double _currentSeconds;
    private double _durationSeconds;
    private bool _hasDuration;
    private double _lastIntentTarget;
    private bool _latestIntentReverse;
    private PreviewSegmentSnapshot? _intervalSegment;
    private PreviewSegmentSnapshot? _beforeIntervalSegment;
    private OwnedUiPost? _pendingSegmentUpdate;
    private int _segmentPostQueued;
    private PreviewFrameReference? _navigationAnchor;
    private double _navigationAnchorTarget;
    /// <summary>
    /// Two targets within 1e-8 s count as the same position. For example, 12.000000005 and 12.0
    /// match, while 12.00001 and 12.0 do not.
    /// </summary>
    private const double EarlyBeforeTargetToleranceSeconds = 1.0 / 100_000_000.0;
    /// <summary>
    /// Guards _tasks, _beforeCancellation, _beforePhysicalWindow and _lastNavigationIntent across
    /// the worker and UI threads.
    /// </summary>
    private readonly object _taskLock = new();
    private readonly HashSet<Task> _tasks = [];
    private readonly CancellationTokenSource _lifetime = new();
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, RequestContext> _afterRequests = new();
    private Task _preparation = Task.CompletedTask;
    private PreviewProgress _completedAfterStatus = PreviewProgress.Done;
    private IReadOnlyList<Y4mFrame> _intervalFrames = [];
    private IReadOnlyList<Y4mFrame> _beforeIntervalFrames = [];
    private Task<EncoderPreviewMetadata?> _metadataTask = Task.FromResult<EncoderPreviewMetadata?>(null);
    private string? _metadataEncoder;
    private PreviewCapabilities _capabilities = new();
    /// <summary>
    /// Posted closures that still hold Raw ownership. DropRawPosts withdraws them when their
    /// context is cancelled; _rawPostSync guards the list.
    /// </summary>
    private readonly List<OwnedUiPost> _rawPosts = [];
    private readonly object _rawPostSync = new();
    private string _beforeFallbackDiagnostic = "";
    internal PreviewController Controller { get; }

    /// <summary>
    /// Without a host the session runs on its own HeadlessHost, whose worker is also the post
    /// target. Missing backends are created here so every run passes through ObservedBackend.
    /// </summary>
    internal EncoderPreviewSession(TimeProvider clock, PreviewTimeouts timeouts, IPreviewBackend? backend,
        IPreviewBackend? backgroundBackend, FrameCache cache, RawOwnershipScope? rawOwnershipScope,
        InputProbe? probe, TimeSpan? debounce, Func<string, string, CancellationToken, Task<string>>? readTextOverride,
        IEncoderPreviewHost? host, Action<Action>? post, bool beforeEnabled)
    {
        // Keeps a borrowed probe when one is given; otherwise the session builds its own from the
        // same timeouts and clock.
        _clock = clock;
        _timeouts = timeouts;
        _cache = cache;
        _rawOwnershipScope = rawOwnershipScope;
        _usesOwnedRaw = rawOwnershipScope is not null;
        _borrowInputProbe = probe is not null;
        _probe = probe ?? new InputProbe(timeouts, clock);
        _readText = readTextOverride ?? ReadProcessTextAsync;
        _beforeEnabled = beforeEnabled;
        // A supplied HeadlessHost is reused, a missing host gets a new one, and any other host
        // type leaves headless null.
        var headless = host as HeadlessHost ?? (host is null ? new HeadlessHost() : null);
        _host = host ?? headless!;
        _post = post ?? headless!.Post;
        // 既定の2プロセス構成を保ち、backendを1つだけ渡された時は前景と共有させる。
        Controller = new PreviewController(timeouts, clock,
            new ObservedBackend(backend ?? new ServerBackend(timeouts, clock), this), cache, debounce,
            backgroundBackend is null && backend is not null ? null
                : new ObservedBackend(backgroundBackend ?? new ServerBackend(timeouts, clock), this),
            rawOwnershipScope);
        // Controller events are subscribed before the headless host starts, so the worker cannot
        // raise them before handlers exist.
        Controller.FrameReady += OnFrameReady;
        Controller.Completed += OnCompleted;
        Controller.SegmentUpdated += OnSegmentUpdated;
        Controller.ReplayStarted += OnReplayStarted;
        Controller.Failed += OnFailed;
        Controller.OwnedFrameReady += OnOwnedFrameReady;
        Controller.OwnedCompleted += OnOwnedCompleted;
        Controller.OwnedSegmentUpdated += OnOwnedSegmentUpdated;
        // Only a headless host is started here; an external host is expected to drive the session
        // itself.
        headless?.Start(this);
    }

    /// <summary>
    /// Shows a before frame ahead of its run's completion, when the controller reports one that can
    /// be displayed early. The frame is marked provisional until CompleteEarlyBeforeFrame confirms
    /// or replaces it.
    /// </summary>
    internal void QueueEarlyBeforeFrame(
        RequestContext context,
        PreviewFrameResult value,
        PreviewSegmentSnapshot? segment)
    {
        // The frame must reach its target, come from a segment with a trusted absolute clock and
        // belong to the current context, and no completion may have arrived yet.
        if (!value.CanDisplayBeforeEnd || value.TargetNotReached ||
            segment?.Clock.TrustedAbsolute != true ||
            !IsCurrent(context) ||
            Volatile.Read(ref context.BeforeCompletionReceived) != 0) return;
        // Raw pixels must be captured before the UI hop; without a capture the early display is
        // skipped and only traced.
        if (!RawFrameLease.TryCapture(value.Frame, "VmBeforeEarlyPost", out var itemOwnership))
        {
            if (PerfTrace.Enabled)
                PerfTrace.Write("vm.before.early.miss", new { context.Generation, value.Frame.FrameId, value.Frame.Xts, value.Request.TargetSeconds });
            return;
        }
        // Display revision at capture time; any change before the post runs means the selection
        // moved on.
        var revision = Volatile.Read(ref context.DisplayRevision);
        // The posted closure carries the captured ownership, so disposing the post releases the
        // Raw hold.
        var post = CaptureOwnershipPost(context, itemOwnership, () =>
        {
            // Re-read the selection after marshalling. Input retargets and
            // follow-up completions may make this early image stale.
            if (!IsCurrent(context) || revision !=
                Volatile.Read(ref context.DisplayRevision) || Volatile.Read(
                ref context.BeforeCompletionReceived) != 0 ||
                Math.Abs(CurrentSeconds - value.Request.TargetSeconds) >
                EarlyBeforeTargetToleranceSeconds) return;
            // Stored so completion can compare the final frame and target against what was shown
            // early.
            context.BeforeEarlyFrame = value.Frame;
            context.BeforeEarlyTarget = CurrentSeconds;
            // The final argument marks the image as early and provisional.
            DisplayBeforeFrame(
                value.Frame, Volatile.Read(ref _generation),
                false, context, segment, true);
        });
        // If posting itself throws, the post never runs, so its ownership is disposed here before
        // the exception propagates.
        try { _post(post.Execute); }
        catch { post.Dispose(); throw; }
    }
    /// <summary>
    /// Returns true only when the early image is still on screen, is the very frame completion
    /// chose, and the target has not moved. In that case nothing is redrawn and only the
    /// provisional state is cleared; otherwise the caller displays the final frame normally.
    /// </summary>
    private bool CompleteEarlyBeforeFrame(
        RequestContext context,
        Y4mFrame finalFrame)
    {
        // No early frame means completion always takes the normal display path.
        var early = context.BeforeEarlyFrame;
        if (early is null) return false;
        // Reference equality checks that the exact early frame object is the one on screen.
        var previousVisible = _hasBeforeImage && ReferenceEquals(
            _beforeDisplayedFrame, early);
        var matches = previousVisible && ReferenceEquals(finalFrame, early);
        // For example, an early target of 10.0 s with CurrentSeconds now 10.5 s counts as
        // retargeted, and the early frame is abandoned.
        var retargeted = Math.Abs(context.BeforeEarlyTarget - CurrentSeconds) >
            EarlyBeforeTargetToleranceSeconds;
        // The diagnostic reason keeps any existing fallback reason, then picks by retarget, match,
        // earlier visibility, and finally not-applied.
        var reason = context.BeforeEarlyFallbackReason ??
            (retargeted ? "目標時刻が変わった" :
                matches ? "早期画像と最終選択が一致した" :
                previousVisible ? "完了時の最終選択が異なった" :
                "早期画像は未適用");
        if (PerfTrace.Enabled)
        {
            var fields = new
            {
                context.Generation, context.Request.CorrelationId,
                CurrentSeconds, context.BeforeEarlyTarget,
                early.FrameId, early.Xts, early.Xdur,
                FinalFrameId = finalFrame.FrameId, FinalXts = finalFrame.Xts,
                FinalXdur = finalFrame.Xdur, previousVisible, matches, reason
            };
            PerfTrace.Write("vm.before.early.final", fields);
            if (previousVisible && !matches)
                PerfTrace.Write("vm.before.early.replaced", fields);
        }
        // Cleared on every path so a later completion cannot reuse a stale early frame.
        context.BeforeEarlyFrame = null;
        // A retarget overrides a match, because the frame shown was chosen for an older time.
        if (!matches || retargeted) return false;
        // The early image is already visible; only its provisional state
        // remains to be cleared.
        if (_beforeProvisional)
        {
            _beforeProvisional = false;
            _viewRevision++;
        }
        // Bumping the image generation invalidates any before image work still in flight for the
        // old selection.
        Interlocked.Increment(ref _beforeImageGeneration);
        SelectBeforePresentationSegment(
            _beforeIntervalSegment?.SegmentId, finalFrame.FrameId);
        _host.IsBeforeBusy = false;
        return true;
    }
    /// <summary>
    /// Segment ids of zero or below count as none. A null segment forces the frame id to 0, so
    /// protection never names a frame without a segment.
    /// </summary>
    internal void SelectBeforePresentationSegment(long? segmentId, long frameId = 0)
    {
        _beforePresentationSegmentId = segmentId is > 0 ? segmentId : null;
        // The matching FrameId scopes protection to this segment.
        _beforePresentationFrameId = _beforePresentationSegmentId is null
            ? 0 : frameId;
        RefreshBeforeSegmentProtection();
    }
    /// <summary>
    /// Only a change of sign refreshes protection; repeated moves in the same direction cost
    /// nothing.
    /// </summary>
    private void SetBeforeProtectionDirection(int direction)
    {
        direction = Math.Sign(direction);
        if (_beforeProtectionDirection == direction) return;
        _beforeProtectionDirection = direction;
        RefreshBeforeSegmentProtection();
    }

    /// <summary>
    /// Tells the cache which before segment is displayed so it is kept. Protection is sent only
    /// while before is enabled and visible.
    /// </summary>
    internal void RefreshBeforeSegmentProtection()
    {
        var visible = _beforeEnabled && _beforeVisible;
        // Prefers the live request, then the logical interval request, then the physical one.
        var request = _context?.Request ?? _intervalLogicalRequest ??
            _intervalRequest;
        // With no request at all, the null Count compares unequal to 0, so protection still
        // applies; only an explicit empty VPP list turns it off.
        var id = visible && request?.VppArgs.Count != 0
            ? _beforePresentationSegmentId : null;
        _cache.ProtectDisplayedBeforeSegment(
            id, id is null ? 0 : _beforePresentationFrameId,
            id is null ? 0 : _beforeProtectionDirection);
    }

    /// <summary>
    /// Visibility changes must refresh protection, since RefreshBeforeSegmentProtection depends on
    /// _beforeVisible.
    /// </summary>
    private void UpdateBeforeVisibility(bool visible, bool showingBefore)
    {
        SetBeforeVisibility(visible, showingBefore);
        RefreshBeforeSegmentProtection();
    }
    /// <summary>
    /// Stores the flags without refreshing protection; UpdateBeforeVisibility adds the refresh.
    /// </summary>
    internal void SetBeforeVisibility(bool visible, bool showingBefore)
    {
        _beforeVisible = visible;
        _isShowingBefore = showingBefore;
    }
    /// <summary>
    /// A finished selection is queued again so the before view can be refreshed. Then any pending
    /// quiet wait is released so an unfinished run submits at once.
    /// </summary>
    internal void PrioritizeBefore()
    {
        if (_beforeFinished &&
            _beforeSelectionRequest is { } request)
            QueueBefore(request, Volatile.Read(ref _generation));
        _beforeImmediate?.TrySetResult();
    }
    /// <summary>
    /// Cancels the current before run and frees its resources. With updatePresentation false the
    /// visible image, busy flag and rescue selection are kept, which lets completion queue a retry
    /// without flicker.
    /// </summary>
    internal void CancelBefore(bool updatePresentation = true)
    {
        // The fallback text belongs to the request being cancelled. Clear it
        // even when presentation is deliberately preserved while a queued A+B
        // retry is submitted; otherwise a later target's hit could inherit the
        // previous attempt's rescue diagnostic.
        _beforeFallbackDiagnostic = "";
        // Presentation selections belong to the now-superseded request. A
        // new queue owns retry-loop protection from here onward.
        if (updatePresentation) _beforeRescueRetrySelection = null;
        if (PerfTrace.Enabled)
            PerfTrace.Write("vm.cancel.before", new { HadCancellation = _beforeCancellation is not null });
        // Cancelling and clearing the source under the lock keeps ObserveBeforePhysical and
        // ReleaseBefore from seeing a half-cancelled state.
        lock (_taskLock)
        {
            _beforeCancellation?.Cancel();
            _beforeCancellation = null;
            DropImage(ref _pendingBeforeImage);
            _beforePhysicalWindow = null;
        }
        // Release the cancelled context's Raw references.
        var previousContext = _beforeExecutionContext;
        // Only closures posted for the cancelled context are withdrawn; those of other contexts
        // stay queued.
        if (previousContext is not null)
        {
            // Withdraw unconsumed Raw already posted to the UI.
            DropRawPosts(context => ReferenceEquals(context, previousContext));
            previousContext.Segment = null;
        }
        // The context is detached before its image generation is bumped, so IsCurrent-style checks
        // in posted work fail from here on.
        Volatile.Write(ref _beforeExecutionContext, null);
        _beforeSelectionRequest = null;
        _beforeImmediate = null;
        _beforeFinished = false;
        Interlocked.Increment(ref _beforeImageGeneration);
        // Early return keeps pixels and the host image when the caller is about to queue a
        // replacement.
        if (!updatePresentation) return;
        ReleaseBeforePresentationPixels();
        _host.IsBeforeBusy = false;
        _host.ClearBeforeImage();
    }
    /// <summary>
    /// Drops the before interval together with its presentation segment, so cache protection is
    /// released at the same time.
    /// </summary>
    internal void ClearBeforeInterval()
    {
        SelectBeforePresentationSegment(null);
        _beforeIntervalRequest = null;
        _beforeIntervalSegment = null;
        SetBeforeIntervalFrames([], null);
    }

    /// <summary>
    /// Ignored unless the session is initialized, not suspended and not disposed; each recorded
    /// intent restarts the before quiet period.
    /// </summary>
    internal void RecordNavigationIntent()
    {
        if (!IsInitialized || IsSuspended || IsDisposed) return;
        var now = _clock.GetTimestamp();
        // Latest shared user/delayed intent.
        lock (_taskLock) _lastNavigationIntent = now;
    }
    /// <summary>
    /// For example, if BeforeQuietPeriod were 500 ms and the last intent was 200 ms ago, 300 ms
    /// remain. A zero or negative result means the wait is over, and no intent at all returns zero.
    /// </summary>
    private TimeSpan BeforeDelayRemaining()
    {
        long last;
        lock (_taskLock)
        {
            if (_lastNavigationIntent is null) return TimeSpan.Zero;
            last = _lastNavigationIntent.Value;
        }
        return BeforeQuietPeriod - _clock.GetElapsedTime(last);
    }
    /// <summary>
    /// The window is recorded only if the context is still the active before execution and not
    /// cancelled, so a late report cannot revive a superseded run.
    /// </summary>
    internal void ObserveBeforePhysical(RequestContext context, PreviewRequest physical)
    {
        lock (_taskLock)
        {
            if (ReferenceEquals(Volatile.Read(ref _beforeExecutionContext), context) &&
                context.BeforeCancellation?.IsCancellationRequested != true)
                _beforePhysicalWindow = new(context, physical);
        }
    }

    /// <summary>
    /// Cancels the active before run once it no longer covers the after request's target.
    /// </summary>
    internal void CheckBeforeInterval(PreviewRequest afterRequest)
    {
        var context = _beforeExecutionContext;
        if (context is not null && !ContainsBeforeTarget(context, afterRequest)) CancelBefore();
    }

    /// <summary>
    /// For example, after-request generation 7 gives correlation id -7. Continuous playback, the
    /// seek override and custom margins are reset so before windows use the default margins.
    /// </summary>
    private PreviewRequest BeforeRequest(PreviewRequest afterRequest, long generation) =>
        afterRequest with
        {
            // Before ignores VPP and is correlated by -generation.
            VppArgs = [], CorrelationId = -generation, Continuous = false,
            SeekSecondsOverride = null, PreMarginSeconds = PreviewRequest.DefaultPreMarginSeconds, PostMarginSeconds = PreviewRequest.DefaultPostMarginSeconds
        };
    /// <summary>
    /// Used when before runs alongside after. A before interval that already covers the target
    /// means nothing is queued.
    /// </summary>
    internal void QueueConcurrentBefore(PreviewRequest afterRequest, long generation)
    {
        var physical = BeforeRequest(afterRequest, generation);
        CheckBeforeInterval(physical);
        if (TryGetBeforeInterval(physical, out _)) return;
        QueueBefore(afterRequest, generation);
    }
    /// <summary>
    /// Shows a before frame for the after request, from a cache when possible, and otherwise starts
    /// a scheduled background run. cachedTarget retargets the physical request, and recoveryRequest
    /// replaces it with a widened window.
    /// </summary>
    internal void QueueBefore(PreviewRequest afterRequest, long generation,
        double? cachedTarget = null, PreviewRequest? recoveryRequest = null)
    {
        // Requests from an outdated generation are dropped without touching state.
        if (!IsCurrent(generation)) return;
        // With before disabled, the duration tracker is told before will not be available.
        if (!_beforeEnabled)
        {
            if (PerfTrace.Enabled) PerfTrace.Write("vm.queue.before.disabled", new { generation });
            BeforeUnavailableForDuration();
            return;
        }
        if (PerfTrace.Enabled) PerfTrace.Write("vm.queue.before", new { generation, cachedTarget });
        // A recovery request keeps its widened window but takes this generation's negated
        // correlation id.
        var physical = recoveryRequest is null ? BeforeRequest(afterRequest, generation) : recoveryRequest with { CorrelationId = -generation };
        if (cachedTarget is { } cached) physical = RetargetInterval(physical, cached);
        // Recovery and rescue markers only stay valid for the same input and target; any other
        // target clears them so it gets its own single retry.
        if (_beforeRecoverySelection is { } selected &&
            (!SameBeforeInput(selected, physical) || Math.Abs(selected.TargetSeconds - physical.TargetSeconds) > EarlyBeforeTargetToleranceSeconds))
            _beforeRecoverySelection = null;
        if (_beforeRescueRetrySelection is { } rescued &&
            (!SameBeforeInput(rescued, physical) || Math.Abs(rescued.TargetSeconds - physical.TargetSeconds) > EarlyBeforeTargetToleranceSeconds))
            _beforeRescueRetrySelection = null;
        // Cancels a running before run whose window no longer covers the new physical target.
        CheckBeforeInterval(physical);
        _beforeSelectionRequest = physical;
        // Set busy before the cache check; DisplayBeforeFrame on a hit is responsible for the
        // final state.
        _host.IsBeforeBusy = true;
        if (TryGetBeforeInterval(physical, out var cacheFrames))
        {
            if (PerfTrace.Enabled) PerfTrace.Write("vm.before.cache", new { generation });
            SetBeforeIntervalFrames(cacheFrames, null);
            // The selection ownership is disposed once the frame has been handed to the display.
            var frame = SelectBeforeFrame(physical, cacheFrames, out var displayOwnership);
            using (displayOwnership)
            {
                if (frame is not null)
                {
                    DisplayBeforeFrame(frame, generation, true, null, null, false);
                    return;
                }
            }
        }
        // An unfinished execution that already covers the target is left to
        // finish instead of being replaced.
        if (_beforeExecutionContext is { } existing &&
            !_beforeFinished && ContainsBeforeTarget(existing, physical))
            return;
        // Linked to the session lifetime, so disposal cancels every pending before run.
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        var context = new RequestContext(
            generation, physical, _clock.GetTimestamp(), RequestKind.Before,
            cancellation, Volatile.Read(ref _editEpoch));
        // Continuations run asynchronously so releasing the wait does not run the scheduler inline
        // on the caller's thread.
        var immediate = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_taskLock) _beforeCancellation = cancellation;
        _beforeImmediate = immediate;
        // A visible before view or a concurrent-background request skips the quiet period
        // entirely.
        if (_isShowingBefore || physical.AllowConcurrentBackground)
            immediate.TrySetResult();
        _beforeFinished = false;
        // The exchange makes the new context current before the old one is released, so late
        // callbacks for the old one fail their current checks.
        var previousContext = Interlocked.Exchange(
            ref _beforeExecutionContext, context);
        if (previousContext is not null) ReleaseDetachedContext(previousContext);
        // Tracked so session disposal can await the scheduler.
        Track(ScheduleBeforeAsync(context, immediate));
    }
    /// <summary>
    /// Waits out the navigation quiet period, then, on the UI post target, either completes from a
    /// cache or submits a background run. When a new intent arrives during the hop, retry loops
    /// back into the wait.
    /// </summary>
    private async Task ScheduleBeforeAsync(
        RequestContext context, TaskCompletionSource immediate)
    {
        var token = context.BeforeCancellation!.Token;
        var submitted = false;
        try
        {
            bool retry;
            do
            {
                // Each pass re-reads the remaining delay, because RecordNavigationIntent can
                // extend it while waiting.
                while (!immediate.Task.IsCompleted)
                {
                    var remaining = BeforeDelayRemaining();
                    if (remaining <= TimeSpan.Zero) break;
                    // A private linked source lets the delay be cancelled when immediate wins,
                    // without cancelling the run itself.
                    using var wait = CancellationTokenSource.CreateLinkedTokenSource(token);
                    var delay = Task.Delay(remaining, _clock, wait.Token);
                    // Whichever finishes first ends the wait; the delay is then cancelled and
                    // awaited so it does not leak.
                    await Task.WhenAny(delay, immediate.Task).ConfigureAwait(false);
                    wait.Cancel();
                    try { await delay.ConfigureAwait(false); }
                    catch (OperationCanceledException) when (wait.IsCancellationRequested) { }
                    token.ThrowIfCancellationRequested();
                }
                token.ThrowIfCancellationRequested();
                retry = false;
                // Selection, cache checks and submission run on the post target, where the other
                // before state is changed.
                await PostAsync(() =>
                {
                    if (!IsCurrent(context) ||
                        _beforeSelectionRequest is not { } physical) return;
                    // A cache-backed completion only takes a private copy when no segment has been
                    // attached yet.
                    if (TryGetBeforeInterval(physical, out var cacheFrames,
                        context.Segment is null))
                    {
                        // Current, bounded cache still covers the target. Show it
                        // without misclassifying an encoder submission as busy.
                        CompleteBefore(context, cacheFrames);
                        return;
                    }
                    // The quiet period restarted during the hop; retry sends control back to the
                    // wait loop.
                    if (!immediate.Task.IsCompleted &&
                        BeforeDelayRemaining() > TimeSpan.Zero)
                    {
                        retry = true;
                        return;
                    }
                    if (PerfTrace.Enabled) PerfTrace.Write("vm.before.execute", new { context.Generation });
                    // Once submitted, FinishBeforeAsync owns releasing the cancellation source;
                    // otherwise the finally block releases it.
                    Controller.Submit(context.Request, background: true, cancellationToken: token);
                    submitted = true;
                    Track(FinishBeforeAsync(context));
                }).ConfigureAwait(false);
                // A fresh intent restarts the quiet delay.
            }
            while (retry);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception exception)
        {
            // Any failure other than its own cancellation marks the run finished and clears the
            // image, but only if the context is still current.
            await PostAsync(() =>
            {
                if (!IsCurrent(context)) return;
                _beforeFinished = true;
                _host.IsBeforeBusy = false;
                _host.ClearBeforeImage();
                BeforeUnavailableForDuration();
                if (PerfTrace.Enabled) PerfTrace.Write("vm.before.error", new { exception.Message });
            }).ConfigureAwait(false);
        }
        finally { if (!submitted) ReleaseBefore(context); }
    }
    /// <summary>
    /// Keeps the cancellation source alive until the controller is idle, then releases it even if
    /// waiting throws.
    /// </summary>
    private async Task FinishBeforeAsync(RequestContext context)
    {
        try { await Controller.WaitForIdleAsync().ConfigureAwait(false); }
        finally { ReleaseBefore(context); }
    }
    /// <summary>
    /// The field is cleared only while it still refers to this context's source, so a newer run's
    /// source survives. This context's own source is disposed in every case.
    /// </summary>
    private void ReleaseBefore(RequestContext context)
    {
        lock (_taskLock)
        {
            if (ReferenceEquals(_beforeCancellation, context.BeforeCancellation))
                _beforeCancellation = null;
            context.BeforeCancellation?.Dispose();
        }
    }
    private void CompleteBefore(RequestContext context, IReadOnlyList<Y4mFrame> frames) =>
        CompleteBeforeWithWindows(context, frames, null, retryLimitedRescue: false);

    /// <summary>
    /// Records the completed window, picks the frame for the current time and displays or confirms
    /// it. With no usable frame it retries once, by a rescue when retryLimitedRescue is set and by
    /// a wider window otherwise; a repeated target is reported unavailable.
    /// </summary>
    internal void CompleteBeforeWithWindows(
        RequestContext context, IReadOnlyList<Y4mFrame> frames,
        CompletedWindowSources? sources, bool retryLimitedRescue = false)
    {
        _beforeIntervalRequest = context.Request;
        _beforeIntervalSegment = context.Segment;
        // Frames not already held by the window sources are adopted from the window; otherwise the
        // interval frames are bound to the context.
        using var uncached = sources?.ShareMatch(frames);
        if (uncached is not null) SetBeforeFramesFromWindow(frames, uncached);
        else SetBeforeIntervalFrames(frames, context);
        _beforeFinished = true;
        _host.IsBeforeBusy = false;
        // The run's request is retargeted to where the user is now, which may differ from the
        // target it was submitted for.
        var currentRequest = RetargetInterval(context.Request, CurrentSeconds);
        IDisposable? selectedOwnership = null;
        // Coverage is checked against the segment's physical request when one exists, since that
        // defines the window actually produced.
        Y4mFrame? frame = ContainsBeforeFrameTarget(
            _beforeIntervalSegment?.PhysicalRequest ?? context.Request,
            frames, currentRequest.TargetSeconds, _beforeIntervalSegment) ?
                SelectBeforeFrame(currentRequest, frames, out selectedOwnership) : null;
        using (selectedOwnership)
        {
        if (PerfTrace.Enabled)
            PerfTrace.Write("vm.before.selection", new
            {
                context.Generation,
                CurrentSeconds, context.Request.TargetSeconds,
                SafeStartSeconds = _beforeIntervalSegment?.SafeStartSeconds,
                SafeEndSeconds = _beforeIntervalSegment?.SafeEndSeconds,
                Xts = frame?.Xts, Missing = frame is null, _host.IsBeforeBusy
            });
        if (frame is not null)
        {
            // A confirmed early frame is already on screen; only an unconfirmed case redraws.
            if (!CompleteEarlyBeforeFrame(context, frame))
                DisplayBeforeFrame(frame, Volatile.Read(ref _generation), true, context);
        }
        else if (retryLimitedRescue)
        {
            // Preserve the A image. A completion rescue is retried at most
            // once per input and target.
            if (_beforeRescueRetrySelection is { } retried &&
                SameBeforeInput(retried, currentRequest) &&
                Math.Abs(retried.TargetSeconds - currentRequest.TargetSeconds) <= EarlyBeforeTargetToleranceSeconds)
            { BeforeUnavailableForDuration(); return; }
            // Recorded before the retry so a second failure at this target stops here.
            _beforeRescueRetrySelection = currentRequest;
            if (PerfTrace.Enabled) PerfTrace.Write(
                "vm.before.completion_rescue_retry", new
                {
                    context.Generation,
                    currentRequest.TargetSeconds, context.Request.CorrelationId,
                    frames.Count, RescueUnavailable = sources?.RescueUnavailable == true,
                    FirstXts = frames.FirstOrDefault()?.Xts
                });
            // Presentation is preserved, so the current image stays visible while the retry runs.
            CancelBefore(updatePresentation: false);
            ClearBeforeInterval();
            // Released immediately, so the retry skips the navigation quiet period.
            QueueBefore(currentRequest, Volatile.Read(ref _generation));
            _beforeImmediate?.TrySetResult();
        }
        else
        {
            // Attempt one wider window at the current target; a repeated
            // target is reported unavailable instead.
            if (_beforeRecoverySelection is { } selected &&
                SameBeforeInput(selected, currentRequest) &&
                Math.Abs(selected.TargetSeconds - currentRequest.TargetSeconds) <= EarlyBeforeTargetToleranceSeconds)
            { BeforeUnavailableForDuration(); return; }
            // A null shortfall, or a window that cannot be widened further, ends recovery with
            // before reported unavailable.
            var shortfall = PreviewWindowShortfall.FromSegment(
                currentRequest, _beforeIntervalSegment);
            if (shortfall is null ||
                !PreviewWindowRecovery.TryExpand(currentRequest, shortfall,
                    PreviewWindowRecovery.StagedBefore, out var expanded))
            { BeforeUnavailableForDuration(); return; }
            // Marks this target so an expanded run that still falls short is not expanded again.
            _beforeRecoverySelection = currentRequest;
            // Unlike the rescue path, this cancel clears the presentation before the widened run
            // is queued.
            CancelBefore();
            QueueBefore(currentRequest, Volatile.Read(ref _generation), recoveryRequest: expanded);
            _beforeImmediate?.TrySetResult();
        }
        }
    }

    /// <summary>
    /// Looks for frames that cover the target, in order: the timestamp-passthrough cache at the
    /// target, the exact cache entry, the after interval when it has no VPP arguments, then the
    /// current before interval. forCompletion makes a hit adopt a private window copy.
    /// </summary>
    private bool TryGetBeforeInterval(PreviewRequest request,
        out IReadOnlyList<Y4mFrame> frames,
        bool forCompletion = false)
    {
        ValidateNavigationState();
        // Completion needs an immutable private copy of the source frames.
        using var anchored = forCompletion && request.Capabilities.TimestampPassthrough
            ? ReadCacheAt(request, request.TargetSeconds, "VmId0BeforeWindow") : null;
        // Outside completion, a reference lookup replaces the owned read, so no copy is taken.
        var anchoredSegment = anchored?.Segment;
        if (!forCompletion && request.Capabilities.TimestampPassthrough &&
            _cache.TryGetAt(request, request.TargetSeconds, out var anchoredReferenceSegment))
            anchoredSegment = anchoredReferenceSegment;
        // Adopts the segment only when its safe range and frames cover the target; otherwise the
        // exact lookup is tried.
        if (anchoredSegment is not null)
        {
            var segment = anchoredSegment;
            if (ContainsBeforeFrameTarget(
                segment.PhysicalRequest, segment.Frames, request.TargetSeconds,
                segment))
            {
                _beforeIntervalRequest = segment.PhysicalRequest;
                _beforeIntervalSegment = segment;
                if (forCompletion)
                    SetBeforeIntervalWindow(anchored!.TakeWindow());
                else
                    SetBeforeIntervalFrames(segment.Frames);
                frames = _beforeIntervalFrames;
                return true;
            }
        }
        // The exact entry is validated against its own request and frame clock rather than the
        // segment's.
        using var exact = ReadCacheExact(request,
            forCompletion ? "VmId0BeforeWindow" : "VmBeforeExact",
            out var exactRequest);
        if (exact is not null && ContainsFrameTarget(
            exactRequest!, exact.Frames, request.TargetSeconds,
            ClockFor(exactRequest!, exact.Frames)))
        {
            // Every source requires its own frame coverage of the target.
            _beforeIntervalRequest = exactRequest!;
            _beforeIntervalSegment = null;
            if (forCompletion)
                SetBeforeIntervalWindow(exact.TakeWindow());
            else
                SetBeforeIntervalFrames(exact.Frames);
            frames = _beforeIntervalFrames;
            return true;
        }
        // The after interval can be reused only when it ran without VPP and reads the same input.
        if (_intervalRequest is { } currentRequest &&
            currentRequest.VppArgs?.Count == 0 &&
            SameBeforeInput(currentRequest, request) &&
            ContainsBeforeFrameTarget(
                currentRequest, _intervalFrames, request.TargetSeconds,
                _intervalSegment))
        {
            _beforeIntervalRequest = currentRequest;
            _beforeIntervalSegment = _intervalSegment;
            // A displayed segment with a positive id must be adopted as a separate window; failing
            // that, the whole lookup fails instead of falling through.
            if (forCompletion &&
                _intervalSegment is { SegmentId: > 0 } displayedSegment)
            {
                // Completion must copy the displayed segment into an
                // independent source.
                if (!TryAdoptBeforeCompletion(
                    displayedSegment.SegmentId, currentRequest,
                    request.TargetSeconds))
                {
                    frames = [];
                    return false;
                }
            }
            else SetBeforeIntervalFrames(_intervalFrames, null, _intervalRaw);
            frames = _beforeIntervalFrames;
            return true;
        }
        // The existing before interval counts only if its segment's safe range, when it has one,
        // still contains the target.
        if (_beforeIntervalRequest is { } activeRequest &&
            SameBeforeInput(activeRequest, request) &&
            ContainsBeforeFrameTarget(
                activeRequest, _beforeIntervalFrames, request.TargetSeconds,
                _beforeIntervalSegment) &&
            (_beforeIntervalSegment is null ||
             PreviewSafeRange.Contains(request.TargetSeconds,
                 _beforeIntervalSegment.SafeStartSeconds,
                 _beforeIntervalSegment.SafeEndSeconds)))
        {
            if (forCompletion &&
                _beforeIntervalSegment is { SegmentId: > 0 } idSegment &&
                !TryAdoptBeforeCompletion(idSegment.SegmentId, activeRequest,
                    request.TargetSeconds))
            {
                frames = [];
                return false;
            }
            frames = _beforeIntervalFrames;
            return true;
        }
        // No source covered the target; the caller then starts or keeps a run.
        frames = [];
        return false;
    }
    /// <summary>
    /// Reads the segment by id as its own window and adopts it only if it still covers the target.
    /// </summary>
    private bool TryAdoptBeforeCompletion(long id, PreviewRequest physical, double target)
    {
        using var adopted = ReadCacheSegment(id, "VmId0BeforeWindow");
        if (adopted?.Segment is not { } segment ||
            !ContainsBeforeFrameTarget(physical, adopted.Frames, target, segment)) return false;
        SetBeforeIntervalWindow(adopted.TakeWindow());
        return true;
    }
    /// <summary>
    /// Covered means inside the segment's safe range, with frames spanning the target and a
    /// selectable frame. Failing that, a target at the segment's known input end still counts, so
    /// the last frame can be shown.
    /// </summary>
    internal bool ContainsBeforeFrameTarget(
        PreviewRequest request, IReadOnlyList<Y4mFrame> frames, double target,
        PreviewSegmentSnapshot? segment)
    {
        if ((segment is null || PreviewSafeRange.Contains(
                target, segment.SafeStartSeconds, segment.SafeEndSeconds)) &&
            ContainsFrameTarget(request, frames, target, segment?.Clock) &&
            (segment is null || FrameSelector.Select(segment, target, request.Fps) >= 0)) return true;
        return segment is not null && PreviewSafeRange.IsKnownInputEnd(
            request, segment, target);
    }
    /// <summary>
    /// Inputs match when encoder, file, fps, OpenCL thread count and timestamp origin are equal and
    /// the arguments agree. A known legacy physical source may differ only in its
    /// timestamp-passthrough setting and argument.
    /// </summary>
    private bool SameBeforeInput(PreviewRequest a, PreviewRequest b)
    {
        if (a.EncoderPath != b.EncoderPath || a.InputFile != b.InputFile ||
            a.Fps != b.Fps || !(a.InputArgs.SequenceEqual(
                b.InputArgs, StringComparer.Ordinal) ||
                (IsKnownLegacyPhysicalSource(a, b) &&
                 SameArgumentsWithoutPassthrough(a.InputArgs, b.InputArgs))) ||
            a.Capabilities.OpenClTaskThreads != b.Capabilities.OpenClTaskThreads ||
            (a.Capabilities.TimestampPassthrough !=
                b.Capabilities.TimestampPassthrough &&
             !IsKnownLegacyPhysicalSource(a, b)) ||
            a.TimestampOriginSeconds != b.TimestampOriginSeconds) return false;
        return true;
    }
}
