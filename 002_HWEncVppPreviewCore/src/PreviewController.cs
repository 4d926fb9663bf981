/*
 * Runs preview requests against an encoder backend and turns the raw frames that come back into
 * frame, segment, completion and failure events. Submit copies each request and then tries
 * TrySubmitStreaming, which joins or starts one continuous StreamingSession run by RunStreamAsync
 * and StreamSink. A request that cannot stream becomes a finite window run by ScheduleAsync and
 * SelectionSink. Version counters kept under _sync decide in Notify and NotifyBackground whether a
 * result may still be published, so superseded work finishes without events. Foreground and
 * background runs each pass a one-slot semaphore, and navigation can start forward or reverse
 * prefetches near the edges of the cached range. DisposeAsync cancels all work, waits within a
 * grace period and a deadline, then aborts and disposes the backends.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace HWEncVppPreview.Core;

public sealed partial class PreviewController : IAsyncDisposable
{
    /// <summary>
    /// Backend for background window runs and input probes. When the caller injects only a
    /// foreground backend, this is the same instance as _backend.
    /// </summary>
    private readonly IPreviewBackend _backgroundBackend;
    /// <summary>
    /// Linked token source of the finite background run that has passed its gate and started;
    /// ScheduleAsync sets it and clears it in its finally block. Non-navigation streaming submits
    /// and DisposeAsync cancel it.
    /// </summary>
    private CancellationTokenSource? _backgroundActive;
    private PreviewRequest? _backgroundActiveRequest;
    /// <summary>
    /// True only when the two backends are different instances; ExecutionFor then gives background
    /// work its own gate so it does not queue behind foreground runs.
    /// </summary>
    private readonly bool _separateBackground;
    /// <summary>
    /// Output format memory ordered by recency, newest last, one entry per SameFormatSource key and
    /// at most 32 entries; all access is under _sync.
    /// </summary>
    private readonly List<OutputFormatInfo> _outputFormats = [];
    /// <summary>
    /// Last Y4M header seen for one source, plus tracking of timestamp steps so later runs can be
    /// given an output frame interval hint.
    /// </summary>
    private sealed class OutputFormatInfo(PreviewRequest request, Y4mHeader header)
    {
        internal PreviewRequest Request = request;
        internal Y4mHeader Header = header;
        /// <summary>
        /// Timestamp of the previous frame in the current run; cleared on each new header so a step
        /// across two runs is not counted as a gap.
        /// </summary>
        internal double? LastTimestamp;
        /// <summary>
        /// Largest forward step seen between consecutive frame timestamps; it is kept when a new
        /// header arrives, so it only grows for a source.
        /// </summary>
        internal double MaximumGap;
    }

    /// <summary>
    /// Records the header of an output stream under the request's source key. An existing entry is
    /// moved to the end so LastOrDefault lookups find it first. A new source pushes out the oldest
    /// entry once the list passes 32: a 33rd source is appended and index 0 is removed.
    /// </summary>
    private void RememberOutputHeader(PreviewRequest request, Y4mHeader header)
    {
        lock (_sync)
        {
            var existing = _outputFormats.FirstOrDefault(item =>
                SameFormatSource(item.Request, request));
            if (existing is null)
            {
                existing = new OutputFormatInfo(request, header);
            }
            else
            {
                // Removing and re-adding the same object moves it to the newest position while
                // keeping its MaximumGap.
                _outputFormats.Remove(existing);
                existing.Header = header;
                existing.LastTimestamp = null;
            }
            _outputFormats.Add(existing);
            if (_outputFormats.Count > 32)
            {
                _outputFormats.RemoveAt(0);
            }
        }
    }

    /// <summary>
    /// Updates gap tracking from one received frame. Frames without a finite Xts are ignored, and
    /// so is a source whose header was never recorded. Example: timestamps 10.00, 10.04 and 10.12
    /// leave MaximumGap at 0.08. A step that is equal or backward does not change the gap, but it
    /// still becomes LastTimestamp.
    /// </summary>
    private void RememberOutputFrame(PreviewRequest request, Y4mFrame frame)
    {
        if (frame.Xts is not { } timestamp || !double.IsFinite(timestamp))
        {
            return;
        }
        lock (_sync)
        {
            var formatInfo = _outputFormats.LastOrDefault(item => SameFormatSource(item.Request, request));
            if (formatInfo is null)
            {
                return;
            }
            if (formatInfo.LastTimestamp is { } previous && timestamp > previous)
            {
                formatInfo.MaximumGap = Math.Max(formatInfo.MaximumGap, timestamp - previous);
            }
            formatInfo.LastTimestamp = timestamp;
        }
    }

    /// <summary>
    /// Gives the physical request an OutputFrameIntervalHint equal to the larger of one frame
    /// duration and the largest observed gap. The frame rate comes from the remembered header when
    /// positive, otherwise from the logical request. Example: 25 fps gives 0.04 s; with a recorded
    /// gap of 0.08 the hint is 0.08. With no rate and no gap the hint is null.
    /// </summary>
    private PreviewRequest WithOutputStartHint(PreviewRequest logical, PreviewRequest physical)
    {
        var fps = OutputHeaderFor(logical) is { Fps: > 0 } header ? header.Fps : logical.Fps;
        lock (_sync)
        {
            var info = _outputFormats.LastOrDefault(item => SameFormatSource(item.Request, logical));
            var interval = Math.Max(fps > 0 ? 1.0 / fps : 0, info?.MaximumGap ?? 0);
            return physical with
            {
                OutputFrameIntervalHint = interval > 0 ? interval : null,
            };
        }
    }

    /// <summary>
    /// Source key shared by format memory and its lookups: encoder path, input file and both
    /// argument lists compared ordinally and in order. Target, margins and correlation ids are
    /// ignored, so every window of one source shares one entry.
    /// </summary>
    private static bool SameFormatSource(PreviewRequest first, PreviewRequest second) =>
        first.EncoderPath == second.EncoderPath
        && first.InputFile == second.InputFile
        && first.InputArgs.SequenceEqual(second.InputArgs, StringComparer.Ordinal)
        && first.VppArgs.SequenceEqual(second.VppArgs, StringComparer.Ordinal);

    /// <summary>
    /// Upper bound, 512 MiB, on the raw bytes one finite window may hold; it is applied together
    /// with the cache capacity, whichever is smaller.
    /// </summary>
    private const int MaximumRawRetentionBytes = 512 * 1024 * 1024;

    /// <summary>
    /// Shrinks a foreground finite window with a large pre-margin so its raw frames fit the byte
    /// limit. It applies only to non-continuous requests with a pre-margin of at least 3 s,
    /// timestamp passthrough, a known origin and no preset recovery window, and only once an output
    /// header is known. If no window with an overlap and a display frame fits, it throws instead of
    /// running a window that would be evicted.
    /// </summary>
    private PreviewRequest LimitReverseWindow(PreviewRequest logical, PreviewRequest physical, bool background)
    {
        if (background || logical.Continuous || logical.PreMarginSeconds < 3
            || !physical.Capabilities.TimestampPassthrough
            || physical.TimestampOriginSeconds is null
            || logical.RecoveryPhysicalWindow is not null)
        {
            return physical;
        }
        var header = OutputHeaderFor(logical);
        if (header is null)
        {
            return physical;
        }
        // A cache reporting zero or negative capacity falls back to the finite budget's own
        // capacity, so the limit is never zero here.
        var capacity = _cache.CapacityBytes > 0 ? _cache.CapacityBytes : PreviewFiniteBudget.CapacityBytes;
        var limit = Math.Min(capacity, MaximumRawRetentionBytes);
        if (!PreviewByteWindow.TryLimit(physical, header, limit, out var limited))
        {
            throw new InvalidOperationException("The preview raw byte budget cannot retain an overlap and a display frame.");
        }
        // Traced only when the limited window changes the command plan, so unchanged windows leave
        // no byte_window entry.
        if (PerfTrace.Enabled && CommandBuilder.Plan(limited) != CommandBuilder.Plan(physical))
        {
            PerfTrace.Write("core.byte_window", new
            {
                logical.CorrelationId,
                header.FrameBytes,
                header.Fps,
                byteLimit = limit,
                originalPlan = CommandBuilder.Plan(physical),
                limitedPlan = CommandBuilder.Plan(limited),
                totalSeconds = physical.WarmupSeconds,
            });
        }
        return limited;
    }

    /// <summary>
    /// Background work uses the second gate only when it has its own backend; with one shared
    /// backend both kinds of run are serialized on _execution.
    /// </summary>
    private SemaphoreSlim ExecutionFor(bool background) => background && _separateBackground
        ? _backgroundExecution
        : _execution;

    /// <summary>
    /// Becomes true once any shutdown stage fails or misses its deadline, and is never reset; read
    /// with Volatile because WaitForShutdownAsync sets it with Interlocked.
    /// </summary>
    public bool ShutdownIncomplete => Volatile.Read(ref _shutdownIncomplete) != 0;

    /// <summary>
    /// Public entry point: null timeouts take the defaults through ResolveFiniteTimeouts and a null
    /// clock uses the system time provider.
    /// </summary>
    public PreviewController(IPreviewBackend? backend = null, FrameCache? cache = null,
        TimeProvider? timeProvider = null, TimeSpan? debounce = null,
        TimeSpan? watchdog = null, IPreviewBackend? backgroundBackend = null,
        TimeSpan? disposeGrace = null, TimeSpan? disposeTimeout = null)
        : this(ResolveFiniteTimeouts(watchdog, disposeGrace, disposeTimeout), timeProvider ?? TimeProvider.System,
            backend, cache, debounce, backgroundBackend)
    {
    }

    /// <summary>
    /// Same as the public constructor but binds the controller to a raw ownership scope, which
    /// routes notifications to the Owned events and backend runs to RunOwnedAsync.
    /// </summary>
    internal PreviewController(RawOwnershipScope scope, IPreviewBackend? backend = null, FrameCache? cache = null,
        TimeProvider? timeProvider = null, TimeSpan? debounce = null,
        TimeSpan? watchdog = null, IPreviewBackend? backgroundBackend = null,
        TimeSpan? disposeGrace = null, TimeSpan? disposeTimeout = null)
        : this(ResolveFiniteTimeouts(watchdog, disposeGrace, disposeTimeout), timeProvider ?? TimeProvider.System,
            backend, cache, debounce, backgroundBackend, scope)
    {
    }

    /// <summary>
    /// Validates the timeouts and builds the backends and cache. Debounce defaults to 150 ms and a
    /// negative value throws. Of the three timeouts only the dispose grace may be infinite.
    /// </summary>
    internal PreviewController(PreviewTimeouts timeouts, TimeProvider clock,
        IPreviewBackend? backend = null, FrameCache? cache = null,
        TimeSpan? debounce = null, IPreviewBackend? backgroundBackend = null,
        RawOwnershipScope? ownershipScope = null)
    {
        _clock = clock;
        _debounce = debounce ?? TimeSpan.FromMilliseconds(150);
        if (_debounce < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(debounce));
        }
        _watchdog = PreviewTimeouts.Validate(timeouts.Watchdog, nameof(timeouts.Watchdog));
        _disposeGrace = PreviewTimeouts.Validate(timeouts.DisposeGrace, nameof(timeouts.DisposeGrace), allowInfinite: true);
        _disposeTimeout = PreviewTimeouts.Validate(timeouts.ControllerDispose, nameof(timeouts.ControllerDispose));
        // The controller owns requested backend instances. Product callers create one per consumer or inject a fake.
        _backend = backend ?? new ServerBackend(timeouts, clock);
        // With no backends given, foreground and background get separate ServerBackend instances.
        // With only a foreground backend given, it is reused for background work, which makes
        // _separateBackground false.
        _backgroundBackend = backgroundBackend ?? (backend is not null ? _backend : new ServerBackend(timeouts, clock));
        _separateBackground = !ReferenceEquals(_backgroundBackend, _backend);
        _rawScope = ownershipScope;
        // A cache built here is created in the ownership scope; an injected cache must report the
        // same scope or the constructor throws.
        _cache = cache ?? (ownershipScope is null
            ? new FrameCache()
            : new FrameCache(ownershipScope));
        if (ownershipScope is not null && !ReferenceEquals(_cache.OwnershipScope, ownershipScope))
        {
            throw new ArgumentException("raw scopeが異なるcacheです。", nameof(cache));
        }
    }

    /// <summary>
    /// Fills each null argument from PreviewTimeouts.Default through PreviewTimeouts.Finite; only
    /// the dispose grace may be infinite.
    /// </summary>
    private static PreviewTimeouts ResolveFiniteTimeouts(TimeSpan? watchdog,
        TimeSpan? disposeGrace, TimeSpan? disposeTimeout)
    {
        var defaults = PreviewTimeouts.Default;
        return defaults with
        {
            Watchdog = PreviewTimeouts.Finite(watchdog, defaults.Watchdog, nameof(watchdog)),
            ControllerDispose = PreviewTimeouts.Finite(disposeTimeout, defaults.ControllerDispose, nameof(disposeTimeout)),
            DisposeGrace = PreviewTimeouts.Finite(disposeGrace, defaults.DisposeGrace, nameof(disposeGrace), allowInfinite: true),
        };
    }
    /// <summary>
    /// Guards the version counters, the stream and prefetch state, _tasks, _backendRuns, format
    /// memory and every event raised through Notify.
    /// </summary>
    private readonly object _sync = new();
    /// <summary>
    /// Single slot for foreground backend runs; streaming sessions and foreground windows take it
    /// in turn.
    /// </summary>
    private readonly SemaphoreSlim _execution = new(1);
    private readonly SemaphoreSlim _backgroundExecution = new(1);
    /// <summary>
    /// Opens per-run byte windows that bound the raw frames a SelectionSink may hold.
    /// </summary>
    private readonly PreviewFiniteBudget _finiteBudget = new();
    private readonly FrameCache _cache;
    private readonly IPreviewBackend _backend;
    /// <summary>
    /// Completion tasks of all tracked work: runs, replays, prefetches, probes and initialization.
    /// WaitForIdleAsync and DisposeAsync wait on snapshots of this set.
    /// </summary>
    private readonly HashSet<Task> _tasks = [];
    /// <summary>
    /// Backend runs in progress, keyed by backend identity. DisposeCoreAsync aborts only backends
    /// that still have an unfinished run here.
    /// </summary>
    private readonly Dictionary<IPreviewBackend, List<BackendRun>> _backendRuns = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Task is assigned only after the backend call returns, so a run whose Task is still null
    /// counts as unfinished at dispose time.
    /// </summary>
    private sealed class BackendRun
    {
        public Task? Task { get; set; }
    }
    private readonly TimeProvider _clock;
    private readonly TimeSpan _debounce;
    private readonly TimeSpan _watchdog;
    private readonly TimeSpan _disposeGrace;
    private readonly TimeSpan _disposeTimeout;
    /// <summary>
    /// Int flag rather than bool so it can be set with Interlocked.Exchange from concurrent
    /// shutdown stages.
    /// </summary>
    private int _shutdownIncomplete;
    /// <summary>
    /// Token sources for work that is queued but not yet started; a newer submission cancels the
    /// previous one so only the latest reaches its gate.
    /// </summary>
    private CancellationTokenSource? _scheduled;
    private CancellationTokenSource? _backgroundScheduled;
    /// <summary>
    /// Completes when _foregroundPending returns to zero; each rise from zero installs a new unset
    /// signal, which background runs wait on.
    /// </summary>
    private TaskCompletionSource _foregroundIdle = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Counts background submissions; a background result is current only while its version equals
    /// this value and no edit has happened since.
    /// </summary>
    private long _backgroundVersion;
    private int _foregroundPending;
    /// <summary>
    /// Startup latency samples per backend and request, used by TryAdoptApproachingForward to
    /// estimate when a running forward prefetch reaches a target.
    /// </summary>
    private readonly ForwardStartupHistory _forwardStartups = new();
    private CancellationTokenSource? _active;
    /// <summary>
    /// _version rises with each foreground submission and each reuse of a stream; _lastEditVersion
    /// is the version of the last non-navigation submission; _lastNotifiedVersion is the highest
    /// version whose notification was delivered.
    /// </summary>
    private long _version, _lastEditVersion, _lastNotifiedVersion;
    private const double ForwardPrefetchThresholdSeconds = 1.5;
    /// <summary>
    /// Cancels encoder initialization and input probes at dispose; those do not use the scheduled
    /// or active token sources.
    /// </summary>
    private readonly CancellationTokenSource _auxiliaryLifetime = new();
    private bool _disposed;
    private Task? _disposeTask;
    /// <summary>
    /// Request of the last forward prefetch, so navigation does not start a second prefetch at the
    /// same boundary of the same content.
    /// </summary>
    private PreviewRequest? _lastForwardPrefetch;
    private readonly RawOwnershipScope? _rawScope;
    /// <summary>
    /// Sources whose absolute timestamps proved untrusted, with their reasons; IsLegacySource
    /// consults the first list and both are cleared when the foreground content changes.
    /// </summary>
    private readonly List<PreviewRequest> _untrustedClocks = [];
    private readonly List<(PreviewRequest Source, string? Reason)> _legacyDiagnostics = [];
    /// <summary>
    /// Pulsed by PulseStreamState: completed and replaced whenever stream state changes, so waiters
    /// loop and re-read the state.
    /// </summary>
    private TaskCompletionSource _streamStateChanged = NewSignal();
    private const double ReversePrefetchThresholdSeconds = 1.5;
    /// <summary>
    /// Shape of a reverse prefetch window around the cached range start: 2 s warmup plus 3 s
    /// display before the boundary, and 0.5 s guard plus 0.5 s overlap after it, giving margins of
    /// 5 s and 1 s.
    /// </summary>
    private const double ReversePrefetchWarmupSeconds = 2;
    private const double ReversePrefetchDisplaySeconds = 3;
    private const double ReversePrefetchGuardSeconds = 0.5;
    private const double ReversePrefetchOverlapSeconds = 0.5;
    /// <summary>
    /// One reverse prefetch in progress: its physical request, the cached range start it fills
    /// toward, its own cancellation and a completion signal tracked in _tasks.
    /// </summary>
    private sealed class ReversePrefetchState(PreviewRequest request, double boundary)
    {
        public PreviewRequest Request { get; } = request;
        public double Boundary { get; } = boundary;
        public CancellationTokenSource Cancellation { get; } = new();
        public TaskCompletionSource Completion { get; } = NewSignal();
    }
    /// <summary>
    /// At most one reverse prefetch at a time; replaced when a new one starts and cleared by
    /// CancelReversePrefetchCore.
    /// </summary>
    private ReversePrefetchState? _reversePrefetch;
    /// <summary>
    /// Baseline for navigation tracking: the last navigated request, how many consecutive backward
    /// steps followed it and the total seconds they covered.
    /// </summary>
    private PreviewRequest? _lastNavigationRequest;
    private int _reverseSteps;
    private double _reverseDistance;
    /// <summary>
    /// Shared counter; prefetch correlation ids are long.MinValue plus this serial, which puts them
    /// at the very bottom of the long range.
    /// </summary>
    private static long _prefetchSerial;
    /// <summary>
    /// The single continuous session, if any; cleared by its own RunStreamAsync finally block or by
    /// a replay that supersedes it.
    /// </summary>
    private StreamingSession? _stream;
    /// <summary>
    /// Content of the last foreground submission; a different content resets legacy diagnoses and
    /// cancels reverse prefetch.
    /// </summary>
    private PreviewRequest? _foregroundSource;

    /// <summary>
    /// Finds the output header for a source: first the remembered output format, then the request's
    /// input format hint, then the first frame of a cached segment at the target. Returns null when
    /// none is available.
    /// </summary>
    private Y4mHeader? OutputHeaderFor(PreviewRequest request)
    {
        lock (_sync)
        {
            var header = _outputFormats.LastOrDefault(item => SameFormatSource(item.Request, request))?.Header
                ?? request.InputFormatHint;
            if (header is not null)
            {
                return header;
            }
            return _cache.TryGetAt(request, request.TargetSeconds, out var segment)
                ? segment.Frames.FirstOrDefault()?.Header
                : null;
        }
    }

    /// <summary>
    /// Builds a reverse prefetch window that ends just past the cached range start, fitted to both
    /// the byte budget and the cache's free room. On success, request carries the fitted physical
    /// window as RecoveryPhysicalWindow plus a RetainedByteLimit, so PhysicalAfterRequest and the
    /// finite budget use them directly. Any misfit returns false and leaves request as the logical
    /// one.
    /// </summary>
    private bool TryPrepareReverseWindow(PreviewRequest logical, double boundary, out PreviewRequest request)
    {
        request = logical;
        var header = OutputHeaderFor(logical);
        if (header is null || header.FrameBytes <= 0)
        {
            return false;
        }
        var fps = header.Fps > 0 ? header.Fps : logical.Fps;
        if (fps <= 0)
        {
            return false;
        }
        // Targets the boundary itself; clearing the seek override, recovery window and byte limit
        // lets PreparePhysical derive a fresh physical window from the reverse margins.
        var window = logical with
        {
            TargetSeconds = boundary,
            Continuous = false,
            PreMarginSeconds = ReversePrefetchWarmupSeconds + ReversePrefetchDisplaySeconds,
            PostMarginSeconds = ReversePrefetchGuardSeconds + ReversePrefetchOverlapSeconds,
            SeekSecondsOverride = null,
            RecoveryPhysicalWindow = null,
            RetainedByteLimit = null,
        };
        var physical = PreviewWarmupPolicy.PreparePhysical(window, false);
        // Unlike LimitReverseWindow there is no fallback capacity here, so a cache with no
        // capacity disables reverse prefetch.
        var budget = Math.Min(_cache.CapacityBytes, MaximumRawRetentionBytes);
        if (budget <= 0)
        {
            return false;
        }
        if (!PreviewByteWindow.TryLimit(physical, header, budget, out var limited))
        {
            return false;
        }
        // At most two passes: the first may reduce the overlap or adopt a refitted post-margin;
        // the second must produce a window that fits, otherwise the method gives up.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Tail is the post-margin beyond the guard, the part that overlaps cached frames; the
            // cache reports how much room exists for the window and that overlap.
            var tail = Math.Max(0, limited.PostMarginSeconds - ReversePrefetchGuardSeconds);
            var room = _cache.ReverseWindowRoom(logical, boundary, logical.TargetSeconds, tail);
            var limit = Math.Min(budget, room);
            // When the room cannot hold the minimum number of retained frames, the overlap is cut
            // to the reduced frame count once; if it is already that short there is nothing left
            // to give.
            if (limit < (long)header.FrameBytes * PreviewByteWindow.MinimumRetainedFrameCount)
            {
                if (tail > PreviewByteWindow.ReducedOverlapFrameCount / fps)
                {
                    limited = limited with { PostMarginSeconds = ReversePrefetchGuardSeconds + PreviewByteWindow.ReducedOverlapFrameCount / fps };
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // Refits the physical window to the actual room, keeping the post-margin decided
                // so far.
                if (!PreviewByteWindow.TryLimit(physical with { PostMarginSeconds = limited.PostMarginSeconds },
                    header, limit, out var fitted))
                {
                    return false;
                }
                // If refitting changed the post-margin, the tail and thus the room change too, so
                // the loop runs again with the refitted window.
                if (Math.Abs(fitted.PostMarginSeconds - limited.PostMarginSeconds) > 1e-9)
                {
                    limited = fitted;
                }
                else
                {
                    // Asks the cache to free enough space for the window; if it cannot, no
                    // prefetch starts.
                    if (!_cache.TryTrimReverseWindow(logical, boundary, logical.TargetSeconds, tail, limit))
                    {
                        return false;
                    }
                    request = window with
                    {
                        PreMarginSeconds = fitted.PreMarginSeconds,
                        PostMarginSeconds = fitted.PostMarginSeconds,
                        SeekSecondsOverride = fitted.SeekSecondsOverride,
                        RecoveryPhysicalWindow = fitted,
                        RetainedByteLimit = limit,
                    };
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Reports a user step through the timeline in one direction; negative means backward. It
    /// updates the reverse counters and may start a forward or reverse prefetch. Ignored after
    /// dispose.
    /// </summary>
    public void NotifyNavigation(PreviewRequest logical, int direction)
    {
        ArgumentNullException.ThrowIfNull(logical);
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }
            // A step on content other than the current foreground source cancels any reverse
            // prefetch and keeps no tracking.
            if (_foregroundSource is null || !FrameCache.SameContent(_foregroundSource, logical))
            {
                CancelReversePrefetchCore();
                return;
            }
            var previous = _lastNavigationRequest;
            // A jump of more than 3 s resets the counters and starts a new baseline instead of
            // counting as a step.
            if (previous is not null && Math.Abs(logical.TargetSeconds - previous.TargetSeconds) > 3)
            {
                CancelReversePrefetchCore();
                _lastNavigationRequest = logical;
                return;
            }
            // Argument lists are copied so later changes to the caller's collections cannot alter
            // the stored baseline.
            _lastNavigationRequest = logical with
            {
                InputArgs = logical.InputArgs.ToArray(),
                VppArgs = logical.VppArgs.ToArray(),
            };
            // A forward or zero step clears the reverse counters; only a positive step can start a
            // forward prefetch.
            if (direction >= 0)
            {
                _reverseSteps = 0;
                _reverseDistance = 0;
                if (direction > 0)
                {
                    TryStartForwardPrefetchCore(logical);
                }
                return;
            }
            // Example: a previous target of 10.00 and a new one of 9.96 add one step and 0.04 s of
            // distance; a step that moves forward by mistake adds no distance.
            _reverseSteps++;
            if (previous is not null)
            {
                _reverseDistance += Math.Max(0, previous.TargetSeconds - logical.TargetSeconds);
            }
            TryStartReversePrefetchCore();
        }
    }

    /// <summary>
    /// Returns the completion task of a still-running reverse prefetch when the logical target
    /// falls inside the window it will deliver, so a caller can wait for it instead of submitting.
    /// The range runs from the prefetch window's safe start to the boundary plus 1.5 s, with 1e-7
    /// tolerance; otherwise null.
    /// </summary>
    public Task? GetPendingReversePrefetch(PreviewRequest logical)
    {
        lock (_sync)
        {
            var prefetch = _reversePrefetch;
            if (prefetch is null || prefetch.Completion.Task.IsCompleted
                || prefetch.Cancellation.IsCancellationRequested
                || !FrameCache.SameContent(prefetch.Request, logical))
            {
                return null;
            }
            var safeStart = PreviewWarmupPolicy.SafeStartSeconds(prefetch.Request.RecoveryPhysicalWindow ?? prefetch.Request, false);
            return logical.TargetSeconds >= safeStart - 1e-7
                && logical.TargetSeconds <= prefetch.Boundary + ReversePrefetchThresholdSeconds + 1e-7
                ? prefetch.Completion.Task
                : null;
        }
    }

    /// <summary>
    /// Starts a reverse prefetch when backward navigation nears the start of the connected cached
    /// range. It requires trusted absolute timestamps, a stitchable cache and a range start above
    /// zero, with the target no more than 1.5 s past that start. Example: range starts at 20.0 and
    /// target is 21.2, so 1.2 s qualifies; a target of 22.0 does not. Called under _sync.
    /// </summary>
    private void TryStartReversePrefetchCore()
    {
        if (_disposed || _reverseSteps == 0
            || _lastNavigationRequest is not { } request
            || IsLegacySource(request) || !request.Capabilities.TimestampPassthrough
            || request.TimestampOriginSeconds is null || !_cache.CanStitch(request)
            || _cache.GetConnectedSafeRange(request) is not { } available
            || available.Item1 <= 1e-7
            || request.TargetSeconds - available.Item1 > ReversePrefetchThresholdSeconds + 1e-7)
        {
            return;
        }
        var boundary = available.Item1;
        // A prefetch for the same content that is still running, or that finished at this same
        // boundary, is left alone.
        if (_reversePrefetch is { } current && FrameCache.SameContent(current.Request, request)
            && (!current.Completion.Task.IsCompleted || Math.Abs(current.Boundary - boundary) <= 1e-7))
        {
            return;
        }
        var activeForPrefetch = _stream;
        var stream = activeForPrefetch is { Cancellation.IsCancellationRequested: false }
            ? activeForPrefetch : null;
        // Never pre-empts a stream that is still reading. A paused stream is cancelled only after
        // 5 backward steps, or at least 2 steps covering 0.2 s. Example: 3 steps totalling 0.12 s
        // keep waiting; 3 steps totalling 0.24 s proceed.
        if (stream is { IsPaused: false }
            || (stream is not null && _reverseSteps < 5 && (_reverseSteps < 2 || _reverseDistance < 0.2 - 1e-8)))
        {
            return;
        }
        if (!TryPrepareReverseWindow(request, boundary, out var physical))
        {
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write("core.reverse_prefetch.skip", new
                {
                    boundary,
                    target = request.TargetSeconds,
                    reason = "byte_budget_or_bridge",
                });
            }
            return;
        }
        // Before the stream is cancelled, its partial segment is published so the display keeps
        // the frames it already holds.
        if (stream is not null)
        {
            var partial = _cache.GetSegment(stream.SegmentId);
            if (partial is not null)
            {
                Notify(stream.Version, stream.Navigation,
                    () => EmitSegment(new PreviewSegmentUpdate(stream.LatestRequest, partial, true, true)), currentOnly: true);
            }
            CancelStreamCore("reverse_prefetch");
        }
        _reversePrefetch?.Cancellation.Dispose();
        // A fresh correlation id is set on both the request and its recovery window, so traces of
        // the prefetch can be told apart from user requests.
        var prefetchCorrelationId = long.MinValue + Interlocked.Increment(ref _prefetchSerial);
        var physicalRequest = physical with
        {
            CorrelationId = prefetchCorrelationId,
            RecoveryPhysicalWindow = physical.RecoveryPhysicalWindow! with { CorrelationId = prefetchCorrelationId },
        };
        var state = new ReversePrefetchState(physicalRequest, boundary);
        _reversePrefetch = state;
        // Linked to the prefetch's own cancellation so CancelReversePrefetchCore stops it before
        // or after it has started.
        var scheduled = CancellationTokenSource.CreateLinkedTokenSource(state.Cancellation.Token);
        // The prefetch counts as pending foreground work, so background runs wait for it and
        // WaitForIdleAsync includes it.
        if (_foregroundPending++ == 0)
        {
            _foregroundIdle = NewSignal();
        }
        _tasks.Add(state.Completion.Task);
        if (PerfTrace.Enabled)
        {
            PerfTrace.Write("core.reverse_prefetch", new
            {
                physicalRequest.CorrelationId,
                boundary,
                seek = CommandBuilder.Plan(physicalRequest.RecoveryPhysicalWindow ?? physicalRequest).SeekSeconds,
                readLimit = boundary + physicalRequest.PostMarginSeconds,
                limit = physicalRequest.RetainedByteLimit,
            });
        }
        // Runs as a foreground navigation window that bypasses cache and debounce; passing the
        // prefetch state suppresses failure events and legacy replay for it.
        _ = TrackAsync(ScheduleAsync(physicalRequest, _version, scheduled, bypassCache: true,
            bypassDebounce: true, navigation: true, background: false, _lastEditVersion,
            state.Cancellation.Token, isReplay: false, prefetch: state), state.Completion);
    }

    /// <summary>
    /// Cancels an unfinished reverse prefetch and clears all navigation tracking, including the
    /// forward prefetch memory, so the next step starts from scratch.
    /// </summary>
    private void CancelReversePrefetchCore()
    {
        if (_reversePrefetch is { } current)
        {
            if (!current.Completion.Task.IsCompleted)
            {
                current.Cancellation.Cancel();
            }
            _ = DisposeReversePrefetchCancellationAsync(current);
        }
        _reversePrefetch = null;
        _lastNavigationRequest = null;
        _lastForwardPrefetch = null;
        _reverseSteps = 0;
        _reverseDistance = 0;
    }

    /// <summary>
    /// Disposes the prefetch's token source only after its run has finished, so the token is not
    /// disposed while the run still uses it; run failures are only traced.
    /// </summary>
    private static async Task DisposeReversePrefetchCancellationAsync(ReversePrefetchState state)
    {
        await ObserveShutdownTaskAsync(state.Completion.Task).ConfigureAwait(false);
        state.Cancellation.Dispose();
    }

    /// <summary>
    /// Continuations run asynchronously so completing a signal under _sync does not run waiter code
    /// inline while the lock is held.
    /// </summary>
    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// Public events are raised only when there is no raw ownership scope; with a scope the
    /// internal Owned events receive envelopes instead. All are raised from inside Notify or
    /// NotifyBackground, under _sync.
    /// </summary>
    public event Action<PreviewFrameResult>? FrameReady;
    public event Action<PreviewCompletion>? Completed;
    public event Action<PreviewSegmentUpdate>? SegmentUpdated;
    public event Action<PreviewRequest>? ReplayStarted;
    public event Action<PreviewFailure>? Failed;
    internal event Action<OwnedPreviewEnvelope>? OwnedFrameReady;
    internal event Action<OwnedPreviewEnvelope>? OwnedCompleted;
    internal event Action<OwnedPreviewEnvelope>? OwnedSegmentUpdated;

    /// <summary>
    /// Without a scope the frame is published as is and owned is null. With a scope an envelope
    /// must be created first; false means it could not be, and callers then skip publishing.
    /// </summary>
    private bool TryPrepareFrameNotification(PreviewFrameResult value, out OwnedPreviewEnvelope? owned)
    {
        owned = null;
        if (_rawScope is null)
        {
            return true;
        }
        return OwnedPreviewEnvelope.TryCreateFrame(value, out owned);
    }

    /// <summary>
    /// Uses the prepared envelope when there is one; otherwise falls back to EmitFrame.
    /// </summary>
    private void EmitPreparedFrame(PreviewFrameResult value, OwnedPreviewEnvelope? owned)
    {
        if (owned is not null)
        {
            OwnedFrameReady?.Invoke(owned);
            return;
        }
        EmitFrame(value);
    }

    /// <summary>
    /// With a scope the frame is wrapped in an envelope that is disposed as soon as the handlers
    /// return.
    /// </summary>
    private void EmitFrame(PreviewFrameResult value)
    {
        if (_rawScope is null)
        {
            FrameReady?.Invoke(value);
            return;
        }
        using var envelope = new OwnedPreviewEnvelope(value, null, null, "Notification");
        OwnedFrameReady?.Invoke(envelope);
    }

    private void EmitCompletion(PreviewCompletion value)
    {
        if (_rawScope is null)
        {
            Completed?.Invoke(value);
            return;
        }
        using var envelope = new OwnedPreviewEnvelope(null, value, null, "Notification");
        OwnedCompleted?.Invoke(envelope);
    }

    private void EmitSegment(PreviewSegmentUpdate value)
    {
        if (_rawScope is null)
        {
            SegmentUpdated?.Invoke(value);
            return;
        }
        using var envelope = new OwnedPreviewEnvelope(null, null, value, "Notification");
        OwnedSegmentUpdated?.Invoke(envelope);
    }

    /// <summary>
    /// Queues a preview request. Foreground requests first try the streaming path and otherwise
    /// become debounced finite runs; background requests always take the finite path. Throws on
    /// null, after dispose, or when CommandBuilder.Plan rejects the request.
    /// </summary>
    public void Submit(PreviewRequest request, bool bypassCache = false, bool bypassDebounce = false,
        bool navigation = false, bool background = false, CancellationToken cancellationToken = default,
        bool reuseActiveStream = false)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Normalize once so the queued command cannot observe a caller mutating its argv and VPP collections.
        request = request with { InputArgs = request.InputArgs.ToArray(), VppArgs = request.VppArgs.ToArray() };
        // Reject unsupported filters at the public boundary, not only after process start.
        CommandBuilder.Plan(request);
        // Foreground only: switching content resets legacy diagnoses, and an edit or a jump of
        // more than 3 s cancels a reverse prefetch, because its window would no longer match.
        if (!background)
        {
            PrepareForegroundSource(request);
            lock (_sync)
            {
                if (!navigation || (_lastNavigationRequest is { } previous
                    && Math.Abs(request.TargetSeconds - previous.TargetSeconds) > 3))
                {
                    CancelReversePrefetchCore();
                }
            }
        }
        // The streaming path handles the request completely when it returns true; otherwise it
        // falls through to a finite run.
        if (!background && TrySubmitStreaming(request, bypassCache, bypassDebounce,
            navigation, cancellationToken, reuseActiveStream))
        {
            return;
        }
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Cancelling the previous scheduled source drops queued work that has not started; a
            // run already past its gate keeps going until its own cancellation.
            var scheduled = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            long version;
            if (background)
            {
                _backgroundScheduled?.Cancel();
                _backgroundScheduled = scheduled;
                version = ++_backgroundVersion;
            }
            else
            {
                _scheduled?.Cancel();
                _scheduled = scheduled;
                version = ++_version;
                // A non-navigation submission is an edit; its version becomes the floor below
                // which Notify drops navigation results.
                if (!navigation)
                {
                    _lastEditVersion = version;
                }
                // Counts this run as pending foreground work; the first one installs a fresh idle
                // signal for background runs to wait on.
                if (_foregroundPending++ == 0)
                {
                    _foregroundIdle = new(TaskCreationOptions.RunContinuationsAsynchronously);
                }
            }
            var editVersion = _lastEditVersion;
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write("core.submit", new
                {
                    request.CorrelationId, version, navigation, background,
                    bypassCache, bypassDebounce, target = request.TargetSeconds,
                    preMargin = request.PreMarginSeconds,
                    postMargin = request.PostMarginSeconds,
                    vpp = request.VppArgs,
                });
            }
            // Completion is added to _tasks before the run starts, so WaitForIdleAsync and
            // DisposeAsync see it immediately.
            var completion = new TaskCompletionSource(
                TaskCreationOptions.RunContinuationsAsynchronously);
            _tasks.Add(completion.Task);
            _ = TrackAsync(ScheduleAsync(request, version, scheduled, bypassCache, bypassDebounce,
                navigation, background, editVersion, cancellationToken), completion);
        }
    }

    /// <summary>
    /// Mirrors a run's outcome onto its completion signal and removes that signal from _tasks when
    /// done, whether the run succeeded or failed.
    /// </summary>
    private async Task TrackAsync(Task work, TaskCompletionSource completion)
    {
        try
        {
            await work.ConfigureAwait(false);
            completion.TrySetResult();
        }
        catch (Exception exception)
        {
            completion.TrySetException(exception);
        }
        finally
        {
            lock (_sync)
            {
                _tasks.Remove(completion.Task);
            }
        }
    }

    /// <summary>
    /// Waits until no tracked work remains, treating a paused stream whose demand is met as idle.
    /// It loops because new work or state changes can appear while waiting.
    /// </summary>
    public async Task WaitForIdleAsync()
    {
        while (true)
        {
            Task wait;
            StreamingSession? paused = null;
            lock (_sync)
            {
                if (_stream is { } stream)
                {
                    // A paused stream that has already answered its demand counts as idle, so only
                    // the other tasks are awaited.
                    if (stream.IsPaused && stream.Demand.Task.IsCompleted && !stream.Cancellation.IsCancellationRequested)
                    {
                        paused = stream;
                        wait = Task.WhenAll(_tasks.Where(task => task != stream.PhysicalCompletion).ToArray());
                    }
                    else
                    {
                        // A reading stream is awaited until it ends or its state changes, then the
                        // loop re-evaluates.
                        wait = Task.WhenAny(stream.PhysicalCompletion, _streamStateChanged.Task);
                    }
                }
                else
                {
                    wait = Task.WhenAll(_tasks.ToArray());
                    paused = null;
                }
            }
            await wait.ConfigureAwait(false);
            lock (_sync)
            {
                // Exit needs either no stream and every task done, or the same paused stream still
                // satisfied with all other tasks done.
                if (_stream is null && _tasks.All(task => task.IsCompleted))
                {
                    break;
                }
                if (paused is not null && ReferenceEquals(_stream, paused) && paused.IsPaused
                    && !paused.Cancellation.IsCancellationRequested && paused.Demand.Task.IsCompleted
                    && _tasks.Where(task => task != paused.PhysicalCompletion).All(task => task.IsCompleted))
                {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// For a live stream this is the current demand signal, completed when the latest target's
    /// frame is published or the session ends; otherwise it waits for all tracked tasks.
    /// </summary>
    public Task WaitForCurrentDemandAsync()
    {
        lock (_sync)
        {
            return _stream is { Cancellation.IsCancellationRequested: false } stream
                ? stream.Demand.Task
                : Task.WhenAll(_tasks.ToArray());
        }
    }

    /// <summary>
    /// Foreground results are current only while no later foreground version exists and the
    /// controller is not disposed.
    /// </summary>
    private bool IsCurrent(long version) => !_disposed && version == _version;

    /// <summary>
    /// Background results are also dropped after any edit, because they were computed for the
    /// settings before it.
    /// </summary>
    private bool IsRequestedCurrent(long version, bool background, long editVersion)
    {
        if (!background)
        {
            return IsCurrent(version);
        }
        return !_disposed && version == _backgroundVersion && editVersion == _lastEditVersion;
    }

    /// <summary>
    /// Runs a background notification under _sync only while it is still current, tracing the
    /// reason when it is suppressed.
    /// </summary>
    private void NotifyBackground(long version, long editVersion, Action notification)
    {
        lock (_sync)
        {
            if (!IsRequestedCurrent(version, true, editVersion))
            {
                if (PerfTrace.Enabled)
                {
                    PerfTrace.Write("core.notify_suppressed", new
                    {
                        version,
                        background = true,
                        currentBackgroundVersion = _backgroundVersion,
                        editVersion,
                        currentEditVersion = _lastEditVersion,
                        reason = _disposed ? "disposed" : "background_replaced_or_edited",
                    });
                }
                return;
            }
            notification();
        }
    }

    /// <summary>
    /// Holds a background run until no foreground work is pending and no stream is reading. It
    /// waits on the idle signal or the stream state signal and then checks again.
    /// </summary>
    private async Task WaitForForegroundAsync(CancellationToken token)
    {
        while (true)
        {
            Task wait;
            lock (_sync)
            {
                if (CanStartBackgroundCore())
                {
                    break;
                }
                wait = _foregroundPending > 0 ? _foregroundIdle.Task : _streamStateChanged.Task;
            }
            await wait.WaitAsync(token).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Turns a logical request into the one sent to the backend. Legacy sources drop timestamp
    /// passthrough and its command-line flag and use fixed margins: 3 s before, 0.5 s after, 2 s
    /// warmup. Other sources use the recovery window when set, otherwise the prepared window, then
    /// apply the byte limit and the frame interval hint.
    /// </summary>
    private PreviewRequest PhysicalAfterRequest(PreviewRequest request, bool background) =>
        IsLegacySource(request)
            ? request with
            {
                Capabilities = request.Capabilities with { TimestampPassthrough = false },
                Continuous = false,
                SeekSecondsOverride = null,
                PreMarginSeconds = 3,
                PostMarginSeconds = .5,
                RecoveryPhysicalWindow = null,
                WarmupSeconds = 2,
                InputArgs = request.InputArgs
                    .Where(argument => !argument.Equals("--timestamp-passthrough", StringComparison.OrdinalIgnoreCase))
                    .ToArray(),
                VppArgs = request.VppArgs
                    .Where(argument => !argument.Equals("--timestamp-passthrough", StringComparison.OrdinalIgnoreCase))
                    .ToArray(),
            }
            : WithOutputStartHint(request, LimitReverseWindow(request,
                request.RecoveryPhysicalWindow ?? PreviewWarmupPolicy.PreparePhysical(request, background),
                background));

    /// <summary>
    /// Background may start only when no foreground work is pending and any stream is paused.
    /// </summary>
    private bool CanStartBackgroundCore() => _foregroundPending == 0 && (_stream is null || _stream.IsPaused);

    /// <summary>
    /// Runs a foreground notification under _sync unless it is stale. Anything older than the last
    /// delivered version is dropped. A non-current version passes only for a navigation result not
    /// marked currentOnly and not older than the last edit. Example: current 7, last edit 5:
    /// navigation version 6 passes, version 4 and edit results are dropped.
    /// </summary>
    private void Notify(long version, bool navigation, Action notification, bool currentOnly = false)
    {
        lock (_sync)
        {
            if (_disposed || version < _lastNotifiedVersion)
            {
                if (PerfTrace.Enabled)
                {
                    PerfTrace.Write("core.notify_suppressed", new
                    {
                        version, navigation, currentOnly,
                        currentVersion = _version,
                        editVersion = _lastEditVersion,
                        lastNotifiedVersion = _lastNotifiedVersion,
                        reason = _disposed ? "disposed" : "older_than_notified",
                    });
                }
                return;
            }
            if (!IsCurrent(version) && (currentOnly || !navigation || version < _lastEditVersion))
            {
                if (PerfTrace.Enabled)
                {
                    PerfTrace.Write("core.notify_suppressed", new
                    {
                        version, navigation, currentOnly,
                        currentVersion = _version,
                        editVersion = _lastEditVersion,
                        lastNotifiedVersion = _lastNotifiedVersion,
                        reason = currentOnly ? "current_only" : (!navigation ? "edit_replaced" : "older_than_edit"),
                    });
                }
                return;
            }
            // Recording the delivered version stops an older result that arrives later from
            // overwriting this one.
            _lastNotifiedVersion = version;
            notification();
        }
    }

    /// <summary>
    /// Starts shutdown once and returns the same task on later calls. It marks the controller
    /// disposed, bumps the version so no run is current, cancels every known token source and hands
    /// the rest to DisposeCoreAsync.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            if (_disposeTask is not null)
            {
                return new ValueTask(_disposeTask);
            }
            _disposed = true;
            ++_version;
            TraceDispose("enter", new { tasks = _tasks.Count });
            var deadline = new ShutdownDeadline(_clock, _disposeTimeout);
            // Distinct avoids cancelling one source twice, since the stream's source can also be
            // registered elsewhere.
            var cancellations = new[]
            {
                _auxiliaryLifetime,
                _scheduled,
                _backgroundScheduled,
                _active,
                _backgroundActive,
                _stream?.Cancellation,
                _reversePrefetch?.Cancellation,
            }
                .Where(source => source is not null)
                .Distinct()
                .Select(source => source!.CancelAsync())
                .ToArray();
            // Wakes loops waiting on stream state so they see the disposed state.
            _streamStateChanged.TrySetResult();
            TraceDispose("cancelled");
            _disposeTask = DisposeCoreAsync(_tasks.ToArray(), cancellations, deadline);
            return new ValueTask(_disposeTask);
        }
    }

    /// <summary>
    /// Runs one backend call and records it in _backendRuns so shutdown knows which backends to
    /// abort. With a raw scope it uses the owned path unless forceLegacy is set, as it is for
    /// probes. The entry is removed when the call ends.
    /// </summary>
    private async Task<PreviewRunResult> RunTrackedBackendAsync(
        IPreviewBackend backend, PreviewRequest request, IPreviewSink sink, CancellationToken token,
        bool forceLegacy = false)
    {
        token.ThrowIfCancellationRequested();
        var running = new BackendRun();
        lock (_sync)
        {
            if (!_backendRuns.TryGetValue(backend, out var runs))
            {
                _backendRuns.Add(backend, runs = []);
            }
            runs.Add(running);
        }
        try
        {
            Task<PreviewRunResult> task;
            if (_rawScope is null || forceLegacy)
            {
                task = backend.RunAsync(request, sink, token);
            }
            else if (backend is IRawOwnedBackend ownedBackend && sink is IRawOwnedSink ownedSink)
            {
                task = ownedBackend.RunOwnedAsync(
                    request,
                    ownedSink,
                    _rawScope,
                    token);
            }
            else
            {
                // Throws when a raw scope is set but the backend or sink cannot take the owned
                // path.
                throw new InvalidOperationException("owned経路を公開sinkへ接続できません。");
            }
            lock (_sync)
            {
                running.Task = task;
            }
            return await task.ConfigureAwait(false);
        }
        finally
        {
            lock (_sync)
            {
                if (_backendRuns.TryGetValue(backend, out var runs))
                {
                    runs.Remove(running);
                    if (runs.Count == 0)
                    {
                        _backendRuns.Remove(backend);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Trace entry for one shutdown stage with the caller's synchronization context; flushed each
    /// time so the stage is recorded before a later stage can hang.
    /// </summary>
    private static void TraceDispose(string stage, object? data = null)
    {
        if (!PerfTrace.Enabled)
        {
            return;
        }
        PerfTrace.Write("core.dispose.stage", new
        {
            stage,
            data,
            synchronizationContext = SynchronizationContext.Current?.GetType().FullName,
        });
        PerfTrace.Flush();
    }

    // Keep a caller's foreground Dispose from blocking its own encoder process tree exit.
    private async Task DisposeCoreAsync(Task[] tasks, Task[] cancellations, ShutdownDeadline deadline)
    {
        // Order: wait for cooperative completion within the grace, abort backends that still run,
        // dispose all backends, then wait for tasks; each stage is bounded by the shared deadline.
        try
        {
            // Forced yield moves the rest of shutdown off the caller's context before any waiting
            // begins.
            await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
            var finished = Task.WhenAll(tasks);
            var cooperative = Task.WhenAll(cancellations.Append(finished));
            TraceDispose("grace_begin", new { tasks = tasks.Length, graceMS = _disposeGrace.TotalMilliseconds });
            // An infinite grace waits for cooperative completion or the deadline. A positive grace
            // waits at most that long. A zero grace, or work already done, goes straight on to the
            // backends.
            if (_disposeGrace == Timeout.InfiniteTimeSpan)
            {
                await Task.WhenAny(cooperative, deadline.Expiration).ConfigureAwait(false);
            }
            else if (!cooperative.IsCompleted && !deadline.Expiration.IsCompleted && _disposeGrace > TimeSpan.Zero)
            {
                using var timer = new CancellationTokenSource();
                await Task.WhenAny([cooperative, deadline.Expiration, Task.Delay(_disposeGrace, _clock, timer.Token)])
                    .ConfigureAwait(false);
                // The grace timer is cancelled once any wait ends so its delay does not linger.
                await timer.CancelAsync().ConfigureAwait(false);
            }
            TraceDispose("grace_end", new { cooperative = cooperative.IsCompleted });
            var backends = new[] { _backend, _backgroundBackend }
                .Distinct(ReferenceEqualityComparer.Instance)
                .OfType<IPreviewBackend>()
                .ToArray();
            HashSet<IPreviewBackend> pending;
            lock (_sync)
            {
                // Snapshot of backends with an unfinished run, taken under _sync; only these are
                // aborted.
                pending = _backendRuns
                    .Where(pair => pair.Value.Any(run => run.Task?.IsCompleted != true))
                    .Select(pair => pair.Key)
                    .ToHashSet<IPreviewBackend>(ReferenceEqualityComparer.Instance);
            }
            // Each backend is shut down on its own task so one slow backend does not delay the
            // other; every stage is bounded by the deadline.
            await Task.WhenAll(backends.Select((backend, index) => Task.Run(async () =>
            {
                if (pending.Contains(backend))
                {
                    TraceDispose("backend_abort_begin", new { index, backend = backend.GetType().Name });
                    await WaitForShutdownAsync(Task.Run(async () =>
                        await backend.AbortAsync().ConfigureAwait(false)), deadline, $"backend_abort_{index}")
                        .ConfigureAwait(false);
                    TraceDispose("backend_abort_end", new { index });
                }
                TraceDispose("backend_dispose_begin", new { index, backend = backend.GetType().Name });
                await WaitForShutdownAsync(Task.Run(async () =>
                    await backend.DisposeAsync().ConfigureAwait(false)), deadline, $"backend_dispose_{index}")
                    .ConfigureAwait(false);
                TraceDispose("backend_dispose_end", new { index });
            })).ToArray()).ConfigureAwait(false);
            // Tracked tasks are awaited last, after backends were aborted, so runs blocked on a
            // backend can finish.
            await WaitForShutdownAsync(cooperative, deadline, "tasks").ConfigureAwait(false);
            // Gates and token sources are released only after all tracked work ended; otherwise
            // release waits in the background for late work.
            if (finished.IsCompleted)
            {
                ReleaseExecutionResources();
            }
            else
            {
                _ = ReleaseExecutionResourcesLaterAsync(finished);
            }
            TraceDispose("complete", new { incomplete = ShutdownIncomplete });
        }
        finally
        {
            deadline.Dispose();
        }
    }

    /// <summary>
    /// Awaits a stage within the deadline. A timeout or failure sets ShutdownIncomplete and traces
    /// it, and the task keeps being observed so a later failure does not go unobserved.
    /// </summary>
    private async Task WaitForShutdownAsync(Task task, ShutdownDeadline deadline, string stage)
    {
        try
        {
            await deadline.WaitAsync(task).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Interlocked.Exchange(ref _shutdownIncomplete, 1);
            Trace.TraceWarning("Preview shutdown incomplete ({0}): {1}", stage, exception.Message);
            TraceDispose("incomplete", new { stage, exception.Message });
            _ = ObserveShutdownTaskAsync(task);
        }
    }

    /// <summary>
    /// Awaits a task only to observe it; a failure is written as a trace warning and not rethrown.
    /// </summary>
    private static async Task ObserveShutdownTaskAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("Preview shutdown late failure: {0}", exception.Message);
        }
    }

    private async Task ReleaseExecutionResourcesLaterAsync(Task finished)
    {
        await ObserveShutdownTaskAsync(finished).ConfigureAwait(false);
        ReleaseExecutionResources();
    }

    /// <summary>
    /// Disposes the reverse prefetch source, the auxiliary lifetime and both gates; called only
    /// once all tracked work has finished.
    /// </summary>
    private void ReleaseExecutionResources()
    {
        _reversePrefetch?.Cancellation.Dispose();
        _auxiliaryLifetime.Dispose();
        _execution.Dispose();
        _backgroundExecution.Dispose();
    }

    /// <summary>
    /// Starts encoder initialization on each distinct backend, linked to the auxiliary lifetime,
    /// and tracks each call in _tasks and _backendRuns. Failures are only traced, so the returned
    /// task completes normally. Throws after dispose.
    /// </summary>
    public Task InitializeEncoderAsync(string encoder, CancellationToken token = default)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return Task.WhenAll(new[] { _backend, _backgroundBackend }.Distinct().Select(async backend =>
            {
                using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, _auxiliaryLifetime.Token);
                var completion = new TaskCompletionSource(
                    TaskCreationOptions.RunContinuationsAsynchronously);
                var running = new BackendRun();
                lock (_sync)
                {
                    _tasks.Add(completion.Task);
                    if (!_backendRuns.TryGetValue(backend, out var runs))
                    {
                        _backendRuns.Add(backend, runs = []);
                    }
                    runs.Add(running);
                }
                try
                {
                    var task = backend.InitializeEncoderAsync(encoder, cancellation.Token);
                    lock (_sync)
                    {
                        running.Task = task;
                    }
                    await task.ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    if (PerfTrace.Enabled)
                    {
                        PerfTrace.Write("core.initialize.failed", new { encoder, exception.Message });
                    }
                }
                finally
                {
                    completion.TrySetResult();
                    lock (_sync)
                    {
                        _tasks.Remove(completion.Task);
                        if (_backendRuns.TryGetValue(backend, out var runs))
                        {
                            runs.Remove(running);
                            if (runs.Count == 0)
                            {
                                _backendRuns.Remove(backend);
                            }
                        }
                    }
                }
            }).ToArray());
        }
    }

    /// <summary>
    /// Probes an input on the background gate so foreground startup and recovery are not blocked.
    /// The probe gets a lease on the background backend whose runs are tracked, and the work is
    /// registered in _tasks so dispose waits for it.
    /// </summary>
    public async Task<InputInfo?> ProbeInputAsync(InputProbe probe, string encoder, string input,
        IReadOnlyList<string> inputArgs, PreviewCapabilities capabilities, CancellationToken token = default)
    {
        var completed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        CancellationTokenSource cancellation;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            cancellation = CancellationTokenSource.CreateLinkedTokenSource(token, _auxiliaryLifetime.Token);
            _tasks.Add(completed.Task);
        }
        var entered = false;
        try
        {
            // Use the independent background server; foreground startup and recovery must remain available.
            await ExecutionFor(true).WaitAsync(cancellation.Token).ConfigureAwait(false);
            entered = true;
            return await probe.ProbeAsync(encoder, input, inputArgs, cancellation.Token, capabilities,
                new ProbeBackendLease(this, _backgroundBackend)).ConfigureAwait(false);
        }
        finally
        {
            if (entered)
            {
                // Do not dispose here because concurrent callers retain the gate during their finally blocks.
                ExecutionFor(true).Release();
            }
            cancellation.Dispose();
            completed.TrySetResult();
            lock (_sync)
            {
                _tasks.Remove(completed.Task);
            }
        }
    }

    /// <summary>
    /// Gives a probe tracked, non-owned runs on the controller's backend; its DisposeAsync does
    /// nothing, so a probe cannot dispose the controller's backend.
    /// </summary>
    private sealed class ProbeBackendLease(PreviewController owner, IPreviewBackend backend) : IPreviewBackend
    {
        public Task<PreviewRunResult> RunAsync(PreviewRequest request, IPreviewSink sink,
            CancellationToken token = default) =>
            owner.RunTrackedBackendAsync(backend, request, sink, token, forceLegacy: true);
        public ValueTask AbortAsync() => backend.AbortAsync();
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// Resets the startup sample for a session just before its backend call, so the first observed
    /// frame measures the time from the call.
    /// </summary>
    private void BeginForwardObservation(StreamingSession session, IPreviewBackend backend)
    {
        // Hold the same lock as read-state callbacks so startup samples never include read-wait idle time.
        lock (_sync)
        {
            session.ObservationBackend = backend;
            session.BackendCallStarted = _clock.GetTimestamp();
            session.BackendFirstObserved = false;
            session.ReadProgress.SetReading(false);
        }
    }

    /// <summary>
    /// Decides whether a reading forward prefetch may serve a navigation target that lies beyond
    /// its last frame but is already cached in a segment directly connected to it. All request
    /// flags must allow reuse, timestamps must be trusted and the stream must be reading. A startup
    /// sample and a read-progress estimate must exist, and the stream must be able to append one
    /// more frame.
    /// </summary>
    private bool TryAdoptApproachingForward(StreamingSession? active, PreviewSegmentSnapshot? current,
        PreviewRequest request, bool reuseActiveStream, bool bypassCache, bool navigation, bool capable,
        bool withinJump, bool notBeforeRetained)
    {
        if (!reuseActiveStream || !bypassCache || !navigation || !capable || !withinJump || !notBeforeRetained
            || !request.TimestampOriginTrusted || active is null || !active.IsForwardPrefetch || active.IsPaused
            || active.Ended || !active.ClockChecked || current is null || !current.IsActive || !current.CanStitch
            || current.Clock is not { TrustedAbsolute: true } || current.Frames.Count == 0
            || active.ObservationBackend is null || !active.ReadProgress.Reading
            || !FrameCache.SameContent(active.PhysicalRequest, request))
        {
            return false;
        }
        var last = current.Frames[^1];
        if (last.Xts is not { } lastTimestamp || !double.IsFinite(lastTimestamp))
        {
            return false;
        }
        // The target must lie beyond the prefetch's newest frame; a target at or before it is
        // handled by ordinary reuse.
        var lastSeconds = current.Clock.ToInputSeconds(last, current.Frames.Count - 1, request.Fps);
        if (!(request.TargetSeconds > lastSeconds))
        {
            return false;
        }
        // Needs a recorded startup time and a read-rate estimate of when the stream reaches the
        // target; without both, adoption is refused.
        if (!_forwardStartups.TryMinimum(_clock, active.ObservationBackend, active.PhysicalRequest, last.Header, out var startup)
            || !active.ReadProgress.TryEstimate(_clock, request.TargetSeconds, startup,
                out var estimatedArrival, out var readSeconds, out var readRate, out var remainingSeconds))
        {
            return false;
        }
        if (!_cache.TryGetAt(request, request.TargetSeconds, out var targetSegment)
            || targetSegment.SegmentId == current.SegmentId)
        {
            return false;
        }
        // The cached frame must lie within half a frame of the target. Example at 25 fps: duration
        // 0.04 s, so it must be within 0.02 s.
        var index = FrameSelector.Select(targetSegment, request.TargetSeconds, request.Fps);
        if (index < 0 || Math.Abs(targetSegment.Clock.ToInputSeconds(targetSegment.Frames[index], index, request.Fps)
            - request.TargetSeconds) > FrameSelector.Duration(targetSegment.Frames[index], request.Fps) / 2 + 1e-7)
        {
            return false;
        }
        if (!_cache.AreDirectlyConnected(current.SegmentId, targetSegment.SegmentId))
        {
            return false;
        }
        // The paused stream must still be able to append one frame of the last frame's size, or it
        // could not keep reading.
        if (!_cache.CanAppend(active.SegmentId, active.LastFrameBytes))
        {
            return false;
        }
        if (PerfTrace.Enabled)
        {
            PerfTrace.Write("core.stream.forward_adopt", new
            {
                segment = active.SegmentId,
                request.CorrelationId,
                target = request.TargetSeconds,
                lastSeconds,
                estimatedArrival,
                readSeconds,
                readRate,
                remainingSeconds,
                startup,
            });
        }
        return true;
    }

    /// <summary>
    /// Starts a continuous forward prefetch at the end of the connected cached range when forward
    /// navigation comes within 1.5 s of it. It needs no stream, no pending foreground work, no
    /// running reverse prefetch and trusted timestamps. Example: range [10, 12] and target 10.8 are
    /// 1.2 s short of the end and start a prefetch at 12; target 10.2 is 1.8 s short and does not.
    /// A range ending at the input duration does not start one.
    /// </summary>
    private void TryStartForwardPrefetchCore(PreviewRequest logical)
    {
        if (_disposed || _stream is not null || _foregroundPending != 0
            || _reversePrefetch is { Completion.Task.IsCompleted: false }
            || IsLegacySource(logical) || !logical.Capabilities.TimestampPassthrough
            || logical.TimestampOriginSeconds is not { } origin || !double.IsFinite(origin)
            || !_cache.CanStitch(logical))
        {
            return;
        }
        if (_cache.GetConnectedSafeRange(logical) is not { } available
            || !double.IsFinite(available.Item2)
            || !PreviewSafeRange.Contains(logical.TargetSeconds, available.Item1, available.Item2)
            || available.Item2 - logical.TargetSeconds > ForwardPrefetchThresholdSeconds + 1e-7
            || (logical.InputDurationSeconds is { } duration && available.Item2 >= duration - 1e-7))
        {
            return;
        }
        var boundary = available.Item2;
        if (_lastForwardPrefetch is { } previous && FrameCache.SameContent(previous, logical)
            && Math.Abs(previous.TargetSeconds - boundary) <= 1e-7)
        {
            return;
        }
        // Prefetch reads from the boundary with 2 s of pre-margin and 0.5 s of post-margin; copied
        // argument lists keep the stored request independent of the caller.
        var prefetch = logical with
        {
            TargetSeconds = boundary,
            Continuous = true,
            SeekSecondsOverride = null,
            PreMarginSeconds = 2,
            PostMarginSeconds = .5,
            InputArgs = logical.InputArgs.ToArray(),
            VppArgs = logical.VppArgs.ToArray(),
        };
        _lastForwardPrefetch = prefetch;
        var cancellation = new CancellationTokenSource();
        var scheduled = new CancellationTokenSource();
        var physical = PhysicalAfterRequest(prefetch, false) with { Continuous = true };
        // Created already satisfied with its demand completed, so nothing waits on it until
        // navigation adopts it.
        var session = new StreamingSession(physical, prefetch, _version, true, cancellation, CancellationToken.None)
        {
            LatestRequest = logical,
            IsForwardPrefetch = true,
            Satisfied = true,
        };
        session.Demand.TrySetResult();
        _stream = session;
        // A later submission cancels this scheduled source and so the prefetch if it has not
        // started yet.
        _scheduled = scheduled;
        PulseStreamState();
        var completion = NewSignal();
        session.PhysicalCompletion = completion.Task;
        _tasks.Add(completion.Task);
        if (PerfTrace.Enabled)
        {
            PerfTrace.Write("core.forward_prefetch", new
            {
                logical.CorrelationId,
                target = logical.TargetSeconds,
                boundary,
            });
        }
        _ = TrackAsync(RunStreamAsync(session, scheduled, true), completion);
    }

    /// <summary>
    /// Serves a navigation target from the cache while a forward prefetch keeps reading, without
    /// touching the prefetch. It returns false when the prefetch's own trusted segment already
    /// covers the target, so the caller's reuse path handles it there. On success the version is
    /// bumped and the cached frame is published.
    /// </summary>
    private bool TryKeepForwardPrefetchCore(StreamingSession session, PreviewRequest request,
        PreviewSegmentSnapshot? cached, PreviewSegmentSnapshot? physicalSegment, bool bypassCache,
        bool navigation, CancellationToken externalToken)
    {
        if (!session.IsForwardPrefetch || !navigation || bypassCache || cached is null
            || IsLegacySource(request) || !FrameCache.SameContent(session.PhysicalRequest, request)
            || !_cache.CanStitch(request))
        {
            return false;
        }
        if (_cache.GetConnectedSafeRange(session.LatestRequest) is not { } range
            || !PreviewSafeRange.Contains(request.TargetSeconds, range.Item1, range.Item2))
        {
            return false;
        }
        if (physicalSegment is { CanStitch: true, Clock.TrustedAbsolute: true }
            && PreviewSafeRange.Contains(request.TargetSeconds, physicalSegment.SafeStartSeconds, physicalSegment.SafeEndSeconds)
            && FrameSelector.Select(physicalSegment, request.TargetSeconds, request.Fps) >= 0)
        {
            return false;
        }
        if (!TryPrepareSegmentFrame(request, cached, externalToken, out var frame, out var owned))
        {
            return false;
        }
        using (owned)
        {
            session.LatestRequest = request;
            session.Version = ++_version;
            session.Navigation = true;
            session.ExternalToken = externalToken;
            if (externalToken.CanBeCanceled)
            {
                session.Registrations.Add(externalToken.Register(() => session.Cancellation.Cancel()));
            }
            // Pins the cached segment at the new target so eviction keeps the frames now shown.
            _cache.PinCurrent(cached.SegmentId, request.TargetSeconds);
            return PublishPreparedSegmentSelection(frame, owned, session.Version, true, false, _lastEditVersion, true);
        }
    }

    /// <summary>
    /// After a stream ended with no frames, backtracks the window and queues it as a finite replay
    /// on the stream's version. The empty segment is dropped and the stream slot is cleared first.
    /// Returns null if the session is stale, cancelled or cannot backtrack.
    /// </summary>
    private Task? QueueEmptyReplay(StreamingSession session)
    {
        lock (_sync)
        {
            if (_disposed || session.ExternalToken.IsCancellationRequested || session.Version != _version
                || !PreviewWindowRecovery.TryBacktrackEmpty(session.LatestRequest, session.PhysicalRequest, 0, out var replay))
            {
                return null;
            }
            _cache.RemoveSegment(session.SegmentId);
            if (ReferenceEquals(_stream, session))
            {
                _stream = null;
            }
            PulseStreamState();
            var scheduled = CancellationTokenSource.CreateLinkedTokenSource(session.ExternalToken);
            _scheduled = scheduled;
            if (_foregroundPending++ == 0)
            {
                _foregroundIdle = NewSignal();
            }
            var completion = NewSignal();
            _tasks.Add(completion.Task);
            _ = TrackAsync(ScheduleAsync(replay with { Continuous = false }, session.Version, scheduled, true, true,
                session.Navigation, false, _lastEditVersion, session.ExternalToken, emptyRecoveryAttempt: 1), completion);
            return completion.Task;
        }
    }

    /// <summary>
    /// Replaces a stream whose window fell short with a finite replay. If the head was cut by the
    /// output start, it reruns the same physical window with output start disabled; otherwise it
    /// widens the window. When widening is impossible, FrameUnavailable is published with the
    /// shortfall.
    /// </summary>
    private Task? QueueWindowReplay(StreamingSession session, bool withoutOutputStart = false)
    {
        lock (_sync)
        {
            if (_disposed || session.ExternalToken.IsCancellationRequested || session.Version != _version
                || session.WindowShortfall is not { } shortage)
            {
                return null;
            }
            var logical = session.LatestRequest;
            PreviewRequest replay;
            if (withoutOutputStart && !session.PhysicalRequest.DisableOutputStart)
            {
                replay = logical with
                {
                    Continuous = false,
                    RecoveryPhysicalWindow = session.PhysicalRequest with
                    {
                        TargetSeconds = logical.TargetSeconds,
                        CorrelationId = logical.CorrelationId,
                        Continuous = false,
                        DisableOutputStart = true,
                    },
                };
                if (PerfTrace.Enabled)
                {
                    PerfTrace.Write("core.output_start_replay", new
                    {
                        logical.CorrelationId,
                        seek = CommandBuilder.Plan(session.PhysicalRequest).SeekSeconds,
                    });
                }
            }
            else if (!PreviewWindowRecovery.TryExpand(logical, shortage, 0, out replay))
            {
                Notify(session.Version, session.Navigation, () =>
                    Failed?.Invoke(new PreviewFailure(logical, CoreText.FrameUnavailable) { WindowShortfall = shortage }),
                    currentOnly: true);
                return null;
            }
            _cache.RemoveSegment(session.SegmentId);
            if (ReferenceEquals(_stream, session))
            {
                _stream = null;
            }
            PulseStreamState();
            var scheduled = CancellationTokenSource.CreateLinkedTokenSource(session.ExternalToken);
            _scheduled = scheduled;
            if (_foregroundPending++ == 0)
            {
                _foregroundIdle = NewSignal();
            }
            var completion = NewSignal();
            _tasks.Add(completion.Task);
            // The output-start retry passes window attempt 0 so widening is still available later;
            // a widened window passes 1.
            _ = TrackAsync(ScheduleAsync(replay, session.Version, scheduled, true, true, session.Navigation, false,
                _lastEditVersion, session.ExternalToken, withoutOutputStart, null, withoutOutputStart ? 0 : 1), completion);
            return completion.Task;
        }
    }

    /// <summary>
    /// Builds the clock mapping for a run from its first frame. It is trusted only with
    /// passthrough, a finite origin and a finite first timestamp no earlier than the origin, lying
    /// at most 0.5 s before the seek point. Example: origin 100 and seek 30: a first timestamp of
    /// 129.6 is trusted, 129.4 is not.
    /// </summary>
    private static PreviewClockMap ClockFor(PreviewRequest request, Y4mFrame first)
    {
        var seek = CommandBuilder.Plan(request).SeekSeconds ?? 0;
        var trusted = request.Capabilities.TimestampPassthrough
            && request.TimestampOriginSeconds is { } origin && double.IsFinite(origin)
            && first.Xts is { } timestamp && double.IsFinite(timestamp)
            && timestamp >= origin - 1e-6
            && timestamp - origin >= seek - 0.5;
        return new PreviewClockMap(request.TimestampOriginSeconds, seek, trusted);
    }

    private bool KnownUntrusted(PreviewRequest request)
    {
        lock (_sync)
        {
            return _untrustedClocks.Any(source => FrameCache.SameContent(source, request));
        }
    }

    /// <summary>
    /// Passthrough requests fall back to legacy timing when their origin is untrusted, lies near
    /// the timestamp wrap, or was already marked untrusted. Requests without passthrough are never
    /// legacy.
    /// </summary>
    public bool IsLegacySource(PreviewRequest request) =>
        request.Capabilities.TimestampPassthrough
        && (!request.TimestampOriginTrusted
            || (request.TimestampOriginSeconds is { } origin && PreviewClockMap.IsNearTimestampWrap(origin))
            || KnownUntrusted(request));

    /// <summary>
    /// Switches the foreground content. The same content returns at once. Otherwise it cancels
    /// reverse prefetch, resets the cache's diagnosis for the untrusted sources and for both the
    /// old and new source, and clears the legacy lists.
    /// </summary>
    private void PrepareForegroundSource(PreviewRequest request)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_foregroundSource is not null && FrameCache.SameContent(_foregroundSource, request))
            {
                return;
            }
            CancelReversePrefetchCore();
            foreach (var untrusted in _untrustedClocks)
            {
                _cache.ResetSourceDiagnosis(untrusted, true);
            }
            _untrustedClocks.Clear();
            _legacyDiagnostics.Clear();
            if (_foregroundSource is not null)
            {
                _cache.ResetSourceDiagnosis(_foregroundSource, false);
            }
            _cache.ResetSourceDiagnosis(request, false);
            _foregroundSource = request;
        }
    }

    /// <summary>
    /// The first matching reason wins: near-wrap origin, then untrusted origin, then the recorded
    /// reason for the source, then a generic one.
    /// </summary>
    private string LegacyReason(PreviewRequest request)
    {
        lock (_sync)
        {
            if (request.TimestampOriginSeconds is { } origin && PreviewClockMap.IsNearTimestampWrap(origin))
            {
                return "入力原点が33bit/90k境界の前後10秒以内です";
            }
            if (!request.TimestampOriginTrusted)
            {
                return "入力原点の信頼性を確認できませんでした";
            }
            return _legacyDiagnostics.FirstOrDefault(entry => FrameCache.SameContent(entry.Source, request)).Reason
                ?? "absolute時刻の信頼性を確認できませんでした";
        }
    }

    /// <summary>
    /// Appends a single fallback line to the standard error of a legacy run, unless one is already
    /// there. The line names the encoder, the input file and the VPP arguments, with CR and LF
    /// replaced by spaces so it stays on one line.
    /// </summary>
    private PreviewRunResult WithLegacyDiagnostic(PreviewRequest request, PreviewRunResult result)
    {
        if (!IsLegacySource(request)
            || result.StandardError.Contains("[preview] timestamp fallback: ", StringComparison.Ordinal))
        {
            return result;
        }
        var source = $"{Path.GetFileName(request.EncoderPath)}; {Path.GetFileName(request.InputFile)}; vpp={string.Join(" ", request.VppArgs)}";
        var line = ("[preview] timestamp fallback: " + LegacyReason(request) + "; " + source)
            .Replace('\r', ' ').Replace('\n', ' ');
        return result with { StandardError = result.StandardError.TrimEnd('\r', '\n') + "\n" + line + "\n" };
    }

    /// <summary>
    /// Builds a diagnostic for legacy failures from the stopped result, or from a backend
    /// exception's standard error; null for non-legacy requests.
    /// </summary>
    private string? LegacyFailureDiagnostic(PreviewRequest request, Exception? exception = null,
        PreviewRunResult? stoppedResult = null)
    {
        if (!IsLegacySource(request))
        {
            return null;
        }
        var result = stoppedResult
            ?? new PreviewRunResult(-1, (exception as PreviewBackendException)?.StandardError ?? "", false);
        return WithLegacyDiagnostic(request, result).StandardError;
    }

    /// <summary>
    /// Records a source as untrusted once with its reason, and on every call invalidates its cached
    /// frames so they are not reused.
    /// </summary>
    private void MarkLegacySource(PreviewRequest request, string? reason = null)
    {
        lock (_sync)
        {
            if (!_untrustedClocks.Any(source => FrameCache.SameContent(source, request)))
            {
                _untrustedClocks.Add(request);
                _legacyDiagnostics.Add((request, reason ?? "absolute時刻の信頼性を確認できませんでした"));
            }
            _cache.InvalidateSource(request);
        }
    }

    /// <summary>
    /// Marks the source legacy and queues a finite replay of the same request with cache and
    /// debounce bypassed. Returns null when the run is stale or cancelled. ReplayStarted is raised
    /// first, and scheduling sits in finally so the replay is queued even if a handler throws.
    /// </summary>
    private Task? QueueLegacyReplay(PreviewRequest request, long version, bool navigation, bool background,
        long editVersion, CancellationToken token)
    {
        lock (_sync)
        {
            if (!IsRequestedCurrent(version, background, editVersion) || token.IsCancellationRequested)
            {
                return null;
            }
            MarkLegacySource(request);
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write("core.clock_replay", new
                {
                    request.CorrelationId,
                    version,
                    background,
                    reason = LegacyReason(request),
                    request.EncoderPath,
                    request.InputFile,
                    vpp = request.VppArgs,
                });
            }
            var scheduled = CancellationTokenSource.CreateLinkedTokenSource(token);
            if (background)
            {
                _backgroundScheduled = scheduled;
            }
            else
            {
                _scheduled = scheduled;
                if (_foregroundPending++ == 0)
                {
                    _foregroundIdle = NewSignal();
                }
            }
            var completion = NewSignal();
            _tasks.Add(completion.Task);
            try
            {
                if (background)
                {
                    NotifyBackground(version, editVersion, () => ReplayStarted?.Invoke(request));
                }
                else
                {
                    Notify(version, navigation, () => ReplayStarted?.Invoke(request), currentOnly: true);
                }
            }
            finally
            {
                _ = TrackAsync(ScheduleAsync(request, version, scheduled, true, true, navigation, background,
                    editVersion, token, isReplay: true), completion);
            }
            return completion.Task;
        }
    }

    /// <summary>
    /// Wakes everything waiting for a stream state change and installs a new signal for the next
    /// change.
    /// </summary>
    private void PulseStreamState()
    {
        _streamStateChanged.TrySetResult();
        _streamStateChanged = NewSignal();
    }

    /// <summary>
    /// Cancels the current stream without clearing _stream; its RunStreamAsync finally block does
    /// that. Completing ReadAllowed and Demand wakes a reader blocked in BeforeReadAsync and anyone
    /// waiting on the demand.
    /// </summary>
    private void CancelStreamCore(string reason = "unspecified")
    {
        if (_stream is not { } stream)
        {
            return;
        }
        if (PerfTrace.Enabled)
        {
            PerfTrace.Write("core.stream.cancel", new
            {
                reason,
                physical = stream.PhysicalRequest.CorrelationId,
                segment = stream.SegmentId,
                paused = stream.IsPaused,
            });
        }
        // Forgetting the prefetch request lets the same boundary be prefetched again later.
        if (ReferenceEquals(_lastForwardPrefetch, stream.InitialRequest))
        {
            _lastForwardPrefetch = null;
        }
        stream.Cancellation.Cancel();
        stream.ReadAllowed.TrySetResult();
        stream.Demand.TrySetResult();
        PulseStreamState();
    }

    /// <summary>
    /// Tries to answer a foreground request through streaming: keep a forward prefetch, reuse or
    /// adopt the active stream, serve a cached frame, or start a new session. Returns false only
    /// for requests that cannot stream, which then take the finite path. Any incompatible stream is
    /// cancelled on the way.
    /// </summary>
    private bool TrySubmitStreaming(PreviewRequest request, bool bypassCache, bool bypassDebounce,
        bool navigation, CancellationToken externalToken, bool reuseActiveStream)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Streaming needs a continuous request with timestamp passthrough, a finite origin and
            // a source not marked legacy.
            var capable = request.Continuous && request.Capabilities.TimestampPassthrough
                && request.TimestampOriginSeconds is { } origin && double.IsFinite(origin)
                && !IsLegacySource(request);
            var active = _stream is { Cancellation.IsCancellationRequested: false } stream ? stream : null;
            PreviewSegmentSnapshot? cached = null;
            if (!bypassCache && !IsLegacySource(request)
                && _cache.TryGetAt(request, request.TargetSeconds, out var hit))
            {
                cached = hit;
            }
            var physicalSegment = active is null || active.SegmentId == 0 ? null : _cache.GetSegment(active.SegmentId);
            if (active is not null && TryKeepForwardPrefetchCore(active, request, cached, physicalSegment,
                bypassCache, navigation, externalToken))
            {
                return true;
            }
            // A forward prefetch survives only a navigation that stays inside its connected range
            // on the same content, and only if that navigation uses the cache or asks to reuse the
            // stream.
            if (active is { IsForwardPrefetch: true })
            {
                var kept = _cache.GetConnectedSafeRange(active.LatestRequest);
                if (!(navigation && (!bypassCache || reuseActiveStream)
                    && FrameCache.SameContent(active.PhysicalRequest, request)
                    && kept is { } keptRange
                    && PreviewSafeRange.Contains(request.TargetSeconds, keptRange.Item1, keptRange.Item2)))
                {
                    CancelStreamCore("forward_prefetch_left_range");
                    active = null;
                    physicalSegment = null;
                }
            }
            // Jump limit: the target may be at most 3 s beyond the later of the retained end and
            // the stream's latest target. Example: retained end 40 and latest target 38 allow
            // targets up to 43.
            var retainedEnd = physicalSegment?.SafeEndSeconds
                ?? active?.LatestRequest.TargetSeconds
                ?? request.TargetSeconds;
            var withinJump = active is not null
                && request.TargetSeconds <= Math.Max(retainedEnd, active.LatestRequest.TargetSeconds) + 3;
            // Lower limit: the segment's safe start, widened to include its first frame, or the
            // stream's warmup safe start before any frames exist.
            var retainedStart = physicalSegment?.SafeStartSeconds
                ?? (active is null ? request.TargetSeconds : PreviewWarmupPolicy.SafeStartSeconds(active.PhysicalRequest, false));
            if (physicalSegment is { Frames.Count: > 0 })
            {
                retainedStart = FrameCache.SafeStartIncludingFirst(retainedStart, physicalSegment.Clock,
                    physicalSegment.Frames[0], request.Fps);
            }
            var notBeforeRetained = active is not null
                && PreviewSafeRange.Contains(request.TargetSeconds, retainedStart, double.PositiveInfinity);
            // Reuse of the running stream needs an explicit reuse request with cache bypass on
            // trusted, active, same-content segments, and the target within the jump and retained
            // limits and not past the safe end.
            var reusable = reuseActiveStream && bypassCache && navigation && capable && request.TimestampOriginTrusted
                && active is { Ended: false }
                && physicalSegment is { IsActive: true, Clock.TrustedAbsolute: true }
                && withinJump && notBeforeRetained
                && FrameCache.SameContent(active.PhysicalRequest, request)
                && PreviewSafeRange.Contains(request.TargetSeconds, double.NegativeInfinity, physicalSegment.SafeEndSeconds);
            if (reusable)
            {
                // The selected frame must lie within half a frame of the target, so a gap in the
                // segment does not show a distant frame.
                var index = FrameSelector.Select(physicalSegment!, request.TargetSeconds, request.Fps);
                reusable = index >= 0
                    && Math.Abs(physicalSegment!.Clock.ToInputSeconds(physicalSegment.Frames[index], index, request.Fps)
                        - request.TargetSeconds) <= FrameSelector.Duration(physicalSegment.Frames[index], request.Fps) / 2 + 1e-7;
                // A paused stream must be able to append another frame of its last size, or
                // resuming could not store anything.
                if (reusable && active!.IsPaused && active.LastFrameBytes > 0)
                {
                    reusable = _cache.CanAppend(active.SegmentId, active.LastFrameBytes);
                }
            }
            var adopted = !reusable && TryAdoptApproachingForward(active, physicalSegment, request,
                reuseActiveStream, bypassCache, navigation, capable, withinJump, notBeforeRetained);
            // Joins the existing stream: it becomes a plain stream, completes the old demand for
            // earlier waiters, takes the new target and a new version, and pins the segment at the
            // target.
            if (active is not null && navigation && (!bypassCache || reusable || adopted)
                && FrameCache.SameContent(active.PhysicalRequest, request)
                && withinJump && notBeforeRetained
                && (capable || cached is not null))
            {
                active.IsForwardPrefetch = false;
                active.Demand.TrySetResult();
                active.Demand = NewSignal();
                active.LatestRequest = request;
                active.Satisfied = false;
                active.Version = ++_version;
                active.Navigation = true;
                active.ExternalToken = externalToken;
                if (externalToken.CanBeCanceled)
                {
                    active.Registrations.Add(externalToken.Register(() => active.Cancellation.Cancel()));
                }
                if (active.SegmentId != 0)
                {
                    _cache.PinCurrent(active.SegmentId, request.TargetSeconds);
                }
                var lastRetained = physicalSegment is { Frames.Count: > 0 }
                    ? physicalSegment.Clock.ToInputSeconds(physicalSegment.Frames[^1],
                        physicalSegment.Frames.Count - 1, request.Fps)
                    : double.NegativeInfinity;
                // Resumes reading when less than 2 s is buffered past the target. Example: target
                // 50 with the last retained frame at 51.5 resumes; 52.1 stays paused.
                if (lastRetained < request.TargetSeconds + 2 - 1e-8)
                {
                    active.IsPaused = false;
                    PulseStreamState();
                    active.ReadAllowed.TrySetResult();
                }
                // If the selected frame cannot be published, the stream is cancelled and the
                // request goes on as a new session with cache bypassed.
                if (TryPublishDemand(active))
                {
                    return true;
                }
                CancelStreamCore("selection_source_lost");
                active = null;
                cached = null;
                bypassCache = true;
            }
            if (active is not null)
            {
                CancelStreamCore("submit_incompatible_or_before_retained");
            }
            // Cancelling an incompatible stream happens first; only then does a request that
            // cannot stream return to the finite path.
            if (!capable)
            {
                return false;
            }
            _scheduled?.Cancel();
            var version = ++_version;
            // An edit also cancels the running finite foreground and background runs, since their
            // settings are outdated.
            if (!navigation)
            {
                _lastEditVersion = version;
                _active?.Cancel();
                _backgroundActive?.Cancel();
            }
            // A cached frame is published directly; if publishing fails, a new session is started
            // instead.
            if (cached is not null && !bypassCache)
            {
                _cache.PinCurrent(cached.SegmentId, request.TargetSeconds);
                if (PublishSegmentSelection(request, cached, version, navigation, false, _lastEditVersion,
                    externalToken, true))
                {
                    return true;
                }
            }
            // New session: the physical request is computed now and recomputed in RunStreamAsync
            // once the history requirement is known; navigation or bypassDebounce skips the
            // debounce.
            var physical = PhysicalAfterRequest(request, false) with { Continuous = true };
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(externalToken);
            var scheduled = new CancellationTokenSource();
            _scheduled = scheduled;
            var created = new StreamingSession(physical, request, version, navigation, cancellation, externalToken);
            _stream = created;
            PulseStreamState();
            var completion = NewSignal();
            created.PhysicalCompletion = completion.Task;
            _tasks.Add(completion.Task);
            _ = TrackAsync(RunStreamAsync(created, scheduled, bypassDebounce || navigation), completion);
            return true;
        }
    }

    /// <summary>
    /// Selects the frame nearest the target in a segment and prepares its notification. Returns
    /// false when cancelled, when the segment is empty, when no frame is selectable or when the
    /// envelope cannot be made.
    /// </summary>
    private bool TryPrepareSegmentFrame(PreviewRequest request, PreviewSegmentSnapshot segment,
        CancellationToken token, [NotNullWhen(true)] out PreviewFrameResult? frame, out OwnedPreviewEnvelope? owned)
    {
        frame = null;
        owned = null;
        if (token.IsCancellationRequested || segment.Frames.Count == 0)
        {
            return false;
        }
        var index = FrameSelector.Select(segment, request.TargetSeconds, request.Fps);
        if (index < 0)
        {
            return false;
        }
        frame = new PreviewFrameResult(request, segment.Frames[index], false) { Segment = segment };
        return TryPrepareFrameNotification(frame, out owned);
    }

    private bool PublishSegmentSelection(PreviewRequest request, PreviewSegmentSnapshot segment, long version,
        bool navigation, bool background, long editVersion, CancellationToken token, bool fromCache)
    {
        if (!TryPrepareSegmentFrame(request, segment, token, out var frame, out var owned))
        {
            return false;
        }
        using (owned)
        {
            return PublishPreparedSegmentSelection(frame, owned, version, navigation, background, editVersion, fromCache);
        }
    }

    /// <summary>
    /// Emits the frame, a paused and confirmed segment update and a completion in one notification.
    /// Returns whether Notify or NotifyBackground actually delivered it; foreground delivery is
    /// currentOnly.
    /// </summary>
    private bool PublishPreparedSegmentSelection(PreviewFrameResult frame, OwnedPreviewEnvelope? owned,
        long version, bool navigation, bool background, long editVersion, bool fromCache)
    {
        var published = false;
        Action publish = () =>
        {
            EmitPreparedFrame(frame, owned);
            EmitSegment(new PreviewSegmentUpdate(frame.Request, frame.Segment!, true, true));
            EmitCompletion(new PreviewCompletion(frame.Request, new PreviewRunResult(0, "", false), fromCache, false)
            {
                Frames = frame.Segment!.Frames,
                Segment = frame.Segment,
            });
            published = true;
        };
        if (background)
        {
            NotifyBackground(version, editVersion, publish);
        }
        else
        {
            Notify(version, navigation, publish, currentOnly: true);
        }
        return published;
    }

    /// <summary>
    /// Runs one finite (--frames) window, the twin of RunStreamAsync: after the debounce (and, for
    /// background work, the foreground) it answers from cache or runs the encoder under the
    /// execution gate, publishes the selected frame and the stored window, and replays untrusted,
    /// empty or short windows. A started run is cancelled only through _active/_backgroundActive,
    /// its caller's token or disposal; later submissions cancel what has not started.
    /// </summary>
    private async Task ScheduleAsync(PreviewRequest request, long version, CancellationTokenSource scheduled,
        bool bypassCache, bool bypassDebounce, bool navigation, bool background, long editVersion,
        CancellationToken cancellationToken, bool isReplay = false, ReversePrefetchState? prefetch = null,
        int windowRecoveryAttempt = 0, int emptyRecoveryAttempt = 0)
    {
        // Background runs use the background backend, and its own gate when the backends differ.
        var backend = background ? _backgroundBackend : _backend;
        var execution = ExecutionFor(background);
        var hasExecutionSlot = false;
        CancellationTokenSource? active = null;
        Task? replay = null;
        // Background results go through NotifyBackground; foreground results through Notify, where
        // navigation results may land after newer ones.
        void Publish(Action notification)
        {
            if (background)
            {
                NotifyBackground(version, editVersion, notification);
            }
            else
            {
                Notify(version, navigation, notification);
            }
        }
        // No listener waits on a prefetch, so its failures are not reported.
        void Fail(PreviewFailure failure)
        {
            if (prefetch is null)
            {
                Publish(() => Failed?.Invoke(failure));
            }
        }
        try
        {
            // Debounce delay using the injected clock; cancelling the scheduled source here drops
            // the request silently.
            await Task.Delay(bypassDebounce ? TimeSpan.Zero : _debounce, _clock, scheduled.Token).ConfigureAwait(false);
            // Background runs wait for foreground idle unless the request allows running alongside
            // it.
            if (background && !request.AllowConcurrentBackground)
            {
                await WaitForForegroundAsync(scheduled.Token).ConfigureAwait(false);
            }
            await execution.WaitAsync(scheduled.Token).ConfigureAwait(false);
            hasExecutionSlot = true;
            // The cache is read inside the gate, so a request queued behind a run of the same
            // window is answered by that run's stored frames.
            if (!bypassCache)
            {
                // Trusted sources use the stitched cache lookup at the target; legacy sources fall
                // back to exact-request storage, rebuilt into an unstitchable snapshot.
                PreviewSegmentSnapshot? cached = null;
                if (!IsLegacySource(request) && _cache.TryGetAt(request, request.TargetSeconds, out var hit))
                {
                    cached = hit;
                }
                else if (_cache.TryGet(request, out var frames, out var stored) && frames.Count > 0)
                {
                    // Legacy windows are cached per exact request; their clock is rebuilt from the
                    // first frame.
                    cached = new PreviewSegmentSnapshot(0, stored, ClockFor(stored, frames[0]), frames,
                        PreviewWarmupPolicy.SafeStartSeconds(stored, background), double.PositiveInfinity, false, false)
                    {
                        CanStitch = false,
                    };
                }
                if (cached is not null)
                {
                    // Only foreground hits on a stitched segment, whose id is above zero, are
                    // pinned; background hits must not move the foreground's pin.
                    if (!background && cached.SegmentId > 0)
                    {
                        _cache.PinCurrent(cached.SegmentId, request.TargetSeconds);
                    }
                    if (PublishSegmentSelection(request, cached, version, navigation, background, editVersion,
                        cancellationToken, true))
                    {
                        return;
                    }
                }
            }
            // The active source is published under _sync after the gate, so a cancellation that
            // arrived meanwhile still stops the run here.
            lock (_sync)
            {
                scheduled.Token.ThrowIfCancellationRequested();
                active = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                if (background)
                {
                    _backgroundActive = active;
                }
                else
                {
                    _active = active;
                }
            }
            var token = active.Token;
            // The backend reports whether the request depends on earlier frames; this feeds into
            // PhysicalAfterRequest's window.
            var dependsOnHistory = await backend.GetHistoryRequirementAsync(request, token).ConfigureAwait(false);
            var physical = PhysicalAfterRequest(request with { DependsOnHistory = dependsOnHistory }, background);
            // Byte window for this run: the cache capacity, further capped by the request's
            // retained limit when a reverse prefetch set one.
            using var budget = _finiteBudget.Open(_cache.CapacityBytes, request.RetainedByteLimit);
            // The bag disposes the sink, and with it its retained raw frames, when this run leaves
            // scope.
            using var bag = new RawDisposableBag();
            using var progress = new OutputWatchdog(_clock, _watchdog);
            using var run = CancellationTokenSource.CreateLinkedTokenSource(token);
            var received = 0;
            var stopped = false;
            // The sink's frame callback publishes selected frames, marked as replays when this run
            // is a replay.
            var sink = new SelectionSink(bag, request,
                frame => Publish(() => EmitFrame(frame with { IsReplay = isReplay })), background, physical, budget)
            {
                Progress = progress.Touch,
                HeaderObserved = header => RememberOutputHeader(physical, header),
                ReplayRequired = reason =>
                {
                    // As with a forward prefetch, a prefetch with bad timestamps is only dropped.
                    if (prefetch is null)
                    {
                        MarkLegacySource(request, reason);
                    }
                    run.Cancel();
                },
            };
            sink.FrameObserved = frame =>
            {
                received++;
                RememberOutputFrame(physical, frame);
                // A continuous recovery window has no --frames, so it is stopped once it covers the
                // tail.
                if (physical.Continuous && sink.Segment?.SafeEndSeconds >= request.TargetSeconds + physical.PostMarginSeconds)
                {
                    stopped = true;
                    run.Cancel();
                }
            };
            var runTask = RunTrackedBackendAsync(backend, physical, sink, run.Token);
            // On stalled output the backend is aborted and the run is still awaited, so the
            // process has ended before the window is released.
            if (await Task.WhenAny(runTask, progress.Expired).ConfigureAwait(false) == progress.Expired)
            {
                run.Cancel();
                await backend.AbortAsync().ConfigureAwait(false);
                PreviewRunResult? stoppedResult = null;
                Exception? stoppedException = null;
                try
                {
                    stoppedResult = await runTask.ConfigureAwait(false);
                }
                catch (Exception exception)
                {
                    stoppedException = exception;
                }
                Fail(new PreviewFailure(request, CoreText.OutputTimedOut)
                {
                    TimedOut = true,
                    Diagnostic = LegacyFailureDiagnostic(request, stoppedException, stoppedResult),
                });
                return;
            }
            PreviewRunResult result;
            try
            {
                result = await runTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (run.IsCancellationRequested && !token.IsCancellationRequested)
            {
                result = new PreviewRunResult(-12, "", true);
            }
            // A source found untrusted stops this run and, unless it is a prefetch, queues a
            // legacy replay that is awaited in finally.
            if (sink.NeedsLegacyReplay)
            {
                replay = prefetch is null
                    ? QueueLegacyReplay(request, version, navigation, background, editVersion, cancellationToken)
                    : null;
                return;
            }
            // A failed or cancelled run ends here; a failure event is sent only when the encoder
            // exited on its own.
            if (!stopped && (result.ExitCode != 0 || result.IsCancelled))
            {
                if (!result.IsCancelled && !token.IsCancellationRequested)
                {
                    Fail(new PreviewFailure(request, EncoderErrorDetails.Append(CoreText.EncoderExited(result.ExitCode),
                        result.StandardError), result));
                }
                return;
            }
            // Fewer frames than --frames asked for means the input ended; an output start may drop
            // frames, so it proves nothing.
            sink.Finish(!stopped && (physical.Continuous
                || (!result.OutputStartApplied && received < CommandBuilder.Plan(physical).FrameCount)));
            // After Finish, an unconfirmed selection means the window was empty or short.
            var segment = sink.Segment;
            if (!sink.HasSelection)
            {
                // An empty window seeks further back; a short one first drops the output start that
                // cut its head, then widens its margins.
                var shortfall = segment is null ? null : PreviewWindowShortfall.FromSegment(request, segment);
                PreviewRequest? next = null;
                var nextWindow = windowRecoveryAttempt;
                var nextEmpty = emptyRecoveryAttempt;
                if (segment is null
                    && PreviewWindowRecovery.TryBacktrackEmpty(request, physical, emptyRecoveryAttempt, out var backtrack))
                {
                    next = backtrack with { Continuous = false };
                    nextEmpty++;
                }
                else if (shortfall is { MissingHead: true } && result.OutputStartApplied && !physical.DisableOutputStart)
                {
                    next = request with { RecoveryPhysicalWindow = physical with { DisableOutputStart = true } };
                }
                else if (shortfall is not null
                    && PreviewWindowRecovery.TryExpand(request, shortfall, windowRecoveryAttempt, out var expanded))
                {
                    next = expanded;
                    nextWindow++;
                }
                lock (_sync)
                {
                    // A recovery run is queued only for non-prefetch runs that are still current
                    // and not cancelled; it keeps this run's version and edit version so its
                    // results count as this request's.
                    if (next is not null && prefetch is null && IsRequestedCurrent(version, background, editVersion)
                        && !cancellationToken.IsCancellationRequested)
                    {
                        var nextScheduled = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        if (background)
                        {
                            _backgroundScheduled = nextScheduled;
                        }
                        else
                        {
                            // This run still counts as pending, so the idle signal stays unset.
                            _scheduled = nextScheduled;
                            // The recovery adds to _foregroundPending on top of this run's count,
                            // so the finally decrement cannot reach zero in between.
                            _foregroundPending++;
                        }
                        var completion = NewSignal();
                        _tasks.Add(completion.Task);
                        _ = TrackAsync(ScheduleAsync(next, version, nextScheduled, true, true, navigation, background,
                            editVersion, cancellationToken, isReplay, null, nextWindow, nextEmpty), completion);
                        replay = completion.Task;
                        return;
                    }
                }
                // Reached when no recovery applies or the run is stale; Fail still passes through
                // the version checks and skips prefetches.
                Fail(new PreviewFailure(request, CoreText.FrameUnavailable, result) { WindowShortfall = shortfall });
                return;
            }
            // Trusted windows join the stitched cache (a reverse prefetch must link to the cached
            // range); a window the cache refuses keeps only the selection and its neighbours.
            // Untrusted windows are cached per exact request.
            PreviewSegmentSnapshot? storedSegment = null;
            // A reverse prefetch is stored as one, and only foreground non-prefetch segments ask
            // the cache to pin them.
            if (segment!.Clock.TrustedAbsolute)
            {
                storedSegment = _cache.StoreSegment(physical, segment.Frames, segment.Clock, segment.SafeStartSeconds,
                    segment.SafeEndSeconds, segment.ReachedInputEnd, prefetch is not null, sink.FirstOutputInputSeconds,
                    !background && prefetch is null);
                if (storedSegment is null)
                {
                    sink.KeepSelectionOnly();
                }
            }
            else
            {
                _cache.Store(request, segment.Frames, physical);
            }
            segment = storedSegment ?? sink.Segment!;
            // Completion carries the stored segment when the cache took it, otherwise the sink's,
            // possibly trimmed to the selection.
            Publish(() => EmitCompletion(new PreviewCompletion(request, WithLegacyDiagnostic(request, result), false,
                sink.TargetNotReached)
            {
                Frames = segment.Frames,
                Segment = segment,
                IsReplay = isReplay,
                EarlyDisplayFallbackReason = sink.EarlyDisplayFallbackReason,
            }));
        }
        catch (OperationCanceledException) when (scheduled.IsCancellationRequested
            || active?.IsCancellationRequested == true)
        {
        }
        catch (Exception exception)
        {
            Fail(new PreviewFailure(request, exception.Message, Exception: exception)
            {
                Diagnostic = LegacyFailureDiagnostic(request, exception),
            });
        }
        finally
        {
            // Clears only the sources this run installed, since a newer run may have replaced
            // them.
            lock (_sync)
            {
                if (ReferenceEquals(_active, active))
                {
                    _active = null;
                }
                if (ReferenceEquals(_backgroundActive, active))
                {
                    _backgroundActive = null;
                }
                if (ReferenceEquals(_scheduled, scheduled))
                {
                    _scheduled = null;
                }
                if (ReferenceEquals(_backgroundScheduled, scheduled))
                {
                    _backgroundScheduled = null;
                }
                // Only foreground runs were counted; the last one to finish releases background
                // work.
                if (!background && --_foregroundPending == 0)
                {
                    _foregroundIdle.TrySetResult();
                }
            }
            active?.Dispose();
            scheduled.Dispose();
            if (hasExecutionSlot)
            {
                execution.Release();
            }
            // A replay waits for this run's slot, so it is awaited only after the release.
            if (replay is not null)
            {
                await replay.ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Runs one continuous session on the foreground backend and gate. It creates a cache segment,
    /// streams frames into it through StreamSink, watches for stalls, and on the way out either
    /// queues a replay, completes the segment or reports failure. The finally block always clears
    /// the session and releases its resources.
    /// </summary>
    private async Task RunStreamAsync(StreamingSession session, CancellationTokenSource scheduled, bool bypassDebounce)
    {
        var backend = _backend;
        var hasExecutionSlot = false;
        try
        {
            try
            {
                await Task.Delay(bypassDebounce ? TimeSpan.Zero : _debounce, _clock, scheduled.Token)
                    .ConfigureAwait(false);
                // Either a newer submission, through scheduled, or the session's own cancellation
                // aborts waiting for the gate.
                using var active = CancellationTokenSource.CreateLinkedTokenSource(scheduled.Token, session.Cancellation.Token);
                await _execution.WaitAsync(active.Token).ConfigureAwait(false);
                hasExecutionSlot = true;
                session.Cancellation.Token.ThrowIfCancellationRequested();
                var dependsOnHistory = await backend.GetHistoryRequirementAsync(session.InitialRequest,
                    session.Cancellation.Token).ConfigureAwait(false);
                var physical = PhysicalAfterRequest(session.InitialRequest with { DependsOnHistory = dependsOnHistory }, false)
                    with { Continuous = true };
                session.PhysicalRequest = physical;
                // The clock starts out trusted; StreamSink checks the first frame and requests a
                // replay if it is not.
                var clock = new PreviewClockMap(physical.TimestampOriginSeconds,
                    CommandBuilder.Plan(physical).SeekSeconds ?? 0, true);
                session.SegmentId = _cache.BeginSegment(physical, clock,
                    PreviewWarmupPolicy.SafeStartSeconds(physical, false), true);
                // A forward prefetch does not pin its segment, so it does not move the display's
                // eviction anchor.
                if (!session.IsForwardPrefetch)
                {
                    _cache.PinCurrent(session.SegmentId, session.LatestRequest.TargetSeconds);
                }
                using var progress = new OutputWatchdog(_clock, _watchdog);
                var sink = new StreamSink(this, session, progress);
                if (PerfTrace.Enabled)
                {
                    PerfTrace.Write("core.backend_start", new
                    {
                        physical.CorrelationId,
                        version = session.Version,
                        backend = backend.GetType().Name,
                        physical.Continuous,
                        absoluteScenePts = physical.Capabilities.TimestampPassthrough,
                        legacyTimestamps = false,
                    });
                }
                // Startup measurement starts just before the backend call, so the first frame
                // yields the startup latency sample.
                BeginForwardObservation(session, backend);
                var runTask = RunTrackedBackendAsync(backend, session.PhysicalRequest, sink, session.Cancellation.Token);
                if (await Task.WhenAny(runTask, progress.Expired).ConfigureAwait(false) == progress.Expired)
                {
                    // On stall the session is cancelled, a blocked reader is released and the
                    // backend aborted; the run is awaited so the process has ended before the
                    // segment is removed.
                    session.Cancellation.Cancel();
                    session.ReadAllowed.TrySetResult();
                    await backend.AbortAsync().ConfigureAwait(false);
                    PreviewRunResult? stoppedResult = null;
                    Exception? stoppedException = null;
                    try
                    {
                        stoppedResult = await runTask.ConfigureAwait(false);
                    }
                    catch (Exception exception)
                    {
                        stoppedException = exception;
                    }
                    _cache.RemoveSegment(session.SegmentId);
                    lock (_sync)
                    {
                        if (!session.IsForwardPrefetch && ReferenceEquals(_stream, session))
                        {
                            Notify(session.Version, session.Navigation, () =>
                                Failed?.Invoke(new PreviewFailure(session.LatestRequest, CoreText.OutputTimedOut)
                                {
                                    TimedOut = true,
                                    Diagnostic = LegacyFailureDiagnostic(session.LatestRequest, stoppedException, stoppedResult),
                                }), currentOnly: true);
                        }
                    }
                    return;
                }
                PreviewRunResult result;
                try
                {
                    result = await runTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (session.NeedsLegacyReplay || session.WindowShortfall is not null)
                {
                    result = new PreviewRunResult(-12, "", true);
                }
                // Replays release the gate before they are awaited, because the replay needs that
                // same gate to run.
                if (!session.IsForwardPrefetch && session.NeedsLegacyReplay
                    && !scheduled.IsCancellationRequested && !session.ExternalToken.IsCancellationRequested)
                {
                    var replay = QueueLegacyReplay(session.LatestRequest, session.Version, session.Navigation, false,
                        _lastEditVersion, session.ExternalToken);
                    if (hasExecutionSlot)
                    {
                        _execution.Release();
                        hasExecutionSlot = false;
                    }
                    if (replay is not null)
                    {
                        await replay.ConfigureAwait(false);
                    }
                    return;
                }
                // The output start is dropped only when it was applied and the window lacks its
                // head; otherwise the window is widened.
                if (!session.IsForwardPrefetch && session.WindowShortfall is not null
                    && !scheduled.IsCancellationRequested && !session.ExternalToken.IsCancellationRequested)
                {
                    var replay = QueueWindowReplay(session,
                        result.OutputStartApplied && session.WindowShortfall.MissingHead);
                    if (hasExecutionSlot)
                    {
                        _execution.Release();
                        hasExecutionSlot = false;
                    }
                    if (replay is not null)
                    {
                        await replay.ConfigureAwait(false);
                    }
                    return;
                }
                var succeeded = result.ExitCode == 0 && !result.IsCancelled && !session.Cancellation.IsCancellationRequested;
                // A successful run that stored no frames backtracks its window; if nothing can be
                // queued, the code goes on to the success path.
                if (succeeded && !(_cache.GetSegment(session.SegmentId)?.Frames.Count > 0) && !session.IsForwardPrefetch)
                {
                    var replay = QueueEmptyReplay(session);
                    if (hasExecutionSlot)
                    {
                        _execution.Release();
                        hasExecutionSlot = false;
                    }
                    if (replay is not null)
                    {
                        await replay.ConfigureAwait(false);
                        return;
                    }
                }
                if (succeeded)
                {
                    _cache.CompleteSegment(session.SegmentId, true, 0);
                    // After completion the whole window is known; a missing head still triggers a
                    // window replay.
                    if (!session.IsForwardPrefetch
                        && PreviewWindowShortfall.FromSegment(session.LatestRequest, _cache.GetSegment(session.SegmentId))
                            is { MissingHead: true } shortfall)
                    {
                        session.WindowShortfall = shortfall;
                        var replay = QueueWindowReplay(session);
                        if (hasExecutionSlot)
                        {
                            _execution.Release();
                            hasExecutionSlot = false;
                        }
                        if (replay is not null)
                        {
                            await replay.ConfigureAwait(false);
                        }
                        return;
                    }
                    lock (_sync)
                    {
                        // At the end of input the demand is published with the finish flag. If the
                        // latest version still got no frame, FrameUnavailable with the shortfall
                        // follows; otherwise the completion event follows.
                        session.Ended = true;
                        var published = TryPublishDemand(session, true);
                        if (!session.IsForwardPrefetch && ReferenceEquals(_stream, session)
                            && session.LastNotifiedVersion != session.Version)
                        {
                            Notify(session.Version, session.Navigation, () =>
                                Failed?.Invoke(new PreviewFailure(session.LatestRequest, CoreText.FrameUnavailable, result)
                                {
                                    WindowShortfall = PreviewWindowShortfall.FromSegment(session.LatestRequest,
                                        _cache.GetSegment(session.SegmentId)),
                                }), currentOnly: true);
                        }
                        else if (published && !session.IsForwardPrefetch && ReferenceEquals(_stream, session))
                        {
                            var segment = _cache.GetSegment(session.SegmentId);
                            if (segment is not null)
                            {
                                Notify(session.Version, session.Navigation, () =>
                                    EmitCompletion(new PreviewCompletion(session.LatestRequest, result, false, !session.Satisfied)
                                    {
                                        Frames = segment.Frames,
                                        Segment = segment,
                                    }), currentOnly: true);
                            }
                        }
                    }
                }
                else if (!session.Cancellation.IsCancellationRequested && !result.IsCancelled)
                {
                    _cache.RemoveSegment(session.SegmentId);
                    if (!session.IsForwardPrefetch)
                    {
                        Notify(session.Version, session.Navigation, () =>
                            Failed?.Invoke(new PreviewFailure(session.LatestRequest,
                                EncoderErrorDetails.Append(CoreText.EncoderExited(result.ExitCode),
                                    result.StandardError), result)), currentOnly: true);
                    }
                }
            }
            catch (OperationCanceledException) when (scheduled.IsCancellationRequested
                || session.Cancellation.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                _cache.RemoveSegment(session.SegmentId);
                if (!session.IsForwardPrefetch)
                {
                    Notify(session.Version, session.Navigation, () =>
                        Failed?.Invoke(new PreviewFailure(session.LatestRequest, exception.Message, Exception: exception)
                        {
                            Diagnostic = LegacyFailureDiagnostic(session.LatestRequest, exception),
                        }), currentOnly: true);
                }
            }
        }
        finally
        {
            // The segment is completed as ended only when the session reached its end; a segment
            // whose clock turned out untrusted is removed instead of kept.
            _cache.CompleteSegment(session.SegmentId, session.Ended, 0);
            if (_cache.GetSegment(session.SegmentId) is { Clock.TrustedAbsolute: false })
            {
                _cache.RemoveSegment(session.SegmentId);
            }
            lock (_sync)
            {
                // Completing the demand releases any waiter even when no frame was published.
                session.Demand.TrySetResult();
                if (ReferenceEquals(_stream, session))
                {
                    _stream = null;
                }
                if (ReferenceEquals(_scheduled, scheduled))
                {
                    _scheduled = null;
                }
                PulseStreamState();
            }
            foreach (var registration in session.Registrations)
            {
                registration.Dispose();
            }
            session.Cancellation.Dispose();
            scheduled.Dispose();
            if (hasExecutionSlot)
            {
                _execution.Release();
            }
        }
    }

    /// <summary>
    /// Publishes the frame for the session's latest target when it is confirmed, or when finishing.
    /// Returns false only when the segment vanished after being assigned or the frame could not be
    /// prepared; callers then treat the frame as unavailable. Stale, cancelled, empty and prefetch
    /// sessions return true without publishing.
    /// </summary>
    private bool TryPublishDemand(StreamingSession session, bool finish = false)
    {
        if (!ReferenceEquals(_stream, session) || _disposed || session.Cancellation.IsCancellationRequested
            || session.ExternalToken.IsCancellationRequested)
        {
            return true;
        }
        var segment = _cache.GetSegment(session.SegmentId);
        if (segment is null)
        {
            return session.SegmentId == 0;
        }
        if (segment.Frames.Count == 0)
        {
            return true;
        }
        if (session.IsForwardPrefetch)
        {
            return true;
        }
        var request = session.LatestRequest;
        var index = FrameSelector.Select(segment, request.TargetSeconds, request.Fps);
        var lastSeconds = segment.Clock.ToInputSeconds(segment.Frames[^1], segment.Frames.Count - 1, request.Fps);
        var halfFrame = FrameSelector.Duration(segment.Frames[^1], request.Fps) / 2;
        var inRange = PreviewSafeRange.Contains(request.TargetSeconds, segment.SafeStartSeconds, segment.SafeEndSeconds);
        // Confirmed means the target is in the safe range and selected and either a later frame
        // exists, a frame sits exactly on the target, the stream paused short of it or input
        // ended. Example at 25 fps with target 10.00: a last frame at 10.04 exceeds 10.02 and
        // confirms.
        var confirmed = inRange && index >= 0
            && (lastSeconds > request.TargetSeconds + halfFrame
                || Math.Abs(segment.Clock.ToInputSeconds(segment.Frames[index], index, request.Fps) - request.TargetSeconds) < 1e-8
                || (session.IsPaused && request.TargetSeconds < lastSeconds + halfFrame - 1e-8)
                || (finish && request.TargetSeconds <= lastSeconds + halfFrame));
        // At the end of input, an unconfirmed target in a window with a shortfall is left to the
        // window replay.
        if (finish && !confirmed && PreviewWindowShortfall.FromSegment(request, segment) is not null)
        {
            return true;
        }
        // A frame is published once per version; an unconfirmed one at the end of input is marked
        // not reached.
        var publish = (confirmed || finish) && index >= 0 && session.LastNotifiedVersion != session.Version;
        if (publish)
        {
            var frame = new PreviewFrameResult(request, segment.Frames[index], !confirmed) { Segment = segment };
            if (!TryPublishSelectedFrame(session, frame, confirmed))
            {
                return false;
            }
        }
        // Segment updates follow publication, pauses, finish or confirmation, so the view learns
        // the buffered range.
        if (publish || session.IsPaused || finish || confirmed)
        {
            Notify(session.Version, session.Navigation, () =>
                EmitSegment(new PreviewSegmentUpdate(request, segment, session.IsPaused, confirmed)), currentOnly: true);
        }
        return true;
    }

    /// <summary>
    /// Publishes a selected frame for the session's current version and, if delivered, records that
    /// version, completes the demand and updates Satisfied.
    /// </summary>
    private bool TryPublishSelectedFrame(StreamingSession session, PreviewFrameResult frame, bool confirmed)
    {
        if (!TryPrepareFrameNotification(frame, out var owned))
        {
            return false;
        }
        using (owned)
        {
            var published = false;
            Notify(session.Version, session.Navigation, () =>
            {
                session.LastNotifiedVersion = session.Version;
                session.Satisfied = confirmed;
                EmitPreparedFrame(frame, owned);
                session.Demand.TrySetResult();
                published = true;
            }, currentOnly: true);
            return published;
        }
    }

    /// <summary>
    /// Collects the frames of one finite window within a byte budget, tracks the candidate frame
    /// nearest the target and publishes it once confirmed. It also checks timestamps for a legacy
    /// replay and keeps a segment snapshot with safe start and end. Single use, disposed with the
    /// run's bag.
    /// </summary>
    private sealed class SelectionSink : IRawOwnedSink, IPreviewSink, IDisposable
    {
        private readonly PreviewRequest request;
        private readonly Action<PreviewFrameResult> emit;
        private readonly bool background;
        private readonly PreviewFiniteBudget.Window? budget;
        private bool _rawClosed;
        private readonly PreviewRequest _physicalRequest;
        private readonly PreviewTimestampGuard _timestampGuard;
        /// <summary>
        /// Target in output frame seconds; it starts as the planned pre-margin and is recomputed
        /// from the clock when the first frame arrives.
        /// </summary>
        private double _target;
        private PreviewClockMap _clock;
        private const double EarlyTimingRelativeTolerance = 0.01;
        private const int MinimumEarlyTimedFrames = 2;
        private double? _earlyPreviousTimestamp;
        private double? _earlyDuration;
        private int _earlyTimedFrames;
        private bool _finishing;
        private bool _earlyOffered;
        private bool _confirmed;
        private bool _hasTimestamp;
        private int _receivedFrames;
        private bool _guardMetadataOnly;
        private double? _firstOutputInputSeconds;
        private bool _discardedRetainedPrefix;
        private readonly object _rawGate = new();
        /// <summary>
        /// Index into Frames of the best candidate so far, or -1; kept in step when prefix frames
        /// are evicted.
        /// </summary>
        private int _candidate = -1;
        private double _candidateTime = double.NegativeInfinity;
        private double _lastTime = double.NegativeInfinity;
        private bool _earlyTimingEligible = true;
        private double _receivedEnd = double.NegativeInfinity;

        public RawFrameList Frames { get; } = new("Finite", null);

        /// <summary>
        /// Registers itself in the bag so disposing the run releases all retained raw frames.
        /// </summary>
        internal SelectionSink(RawDisposableBag? bag, PreviewRequest request, Action<PreviewFrameResult> emit,
            bool background = false, PreviewRequest? physicalRequest = null, PreviewFiniteBudget.Window? budget = null)
        {
            this.request = request;
            this.emit = emit;
            this.background = background;
            this.budget = budget;
            _physicalRequest = physicalRequest ?? request;
            _timestampGuard = new PreviewTimestampGuard(request.Fps);
            _target = CommandBuilder.Plan(_physicalRequest).ActualPreMargin;
            _clock = new PreviewClockMap(request.TimestampOriginSeconds,
                CommandBuilder.Plan(_physicalRequest).SeekSeconds ?? 0, false);
            bag?.Add(this);
        }

        public Action<string>? ReplayRequired { get; set; }
        public bool NeedsLegacyReplay { get; private set; }
        public PreviewSegmentSnapshot? Segment { get; set; }
        public Action<bool>? ReadState { get; set; }

        public void OnReadStateChanged(bool reading)
        {
            ReadState?.Invoke(reading);
        }

        public string? EarlyDisplayFallbackReason { get; private set; }
        public bool RetentionLimited { get; private set; }
        public double? FirstOutputInputSeconds => _firstOutputInputSeconds;
        public long ReceivedBytes { get; private set; }
        public Action? Progress { get; set; }
        public bool TargetNotReached { get; private set; }
        public bool HasSelection => _confirmed;

        public void OnOutput()
        {
            Progress?.Invoke();
        }

        public Action<Y4mHeader>? HeaderObserved { get; set; }
        public Action<Y4mFrame>? FrameObserved { get; set; }

        public void OnHeader(Y4mHeader header)
        {
            HeaderObserved?.Invoke(header);
        }

        /// <summary>
        /// Owned frames are handled under the raw gate so none is stored after Dispose has closed
        /// the list; frames without an owner skip the gate.
        /// </summary>
        public void OnFrame(Y4mFrame frame)
        {
            if (frame.RawOwner is null)
            {
                OnFrameCore(frame);
                return;
            }
            lock (_rawGate)
            {
                if (!_rawClosed)
                {
                    OnFrameCore(frame);
                }
            }
        }

        /// <summary>
        /// Handles one frame: timing checks, the replay decision, first-frame setup, candidate
        /// tracking, budget eviction, then segment update and confirmation. Frames dropped before
        /// the safe start or in the tail only advance the clock offset.
        /// </summary>
        private void OnFrameCore(Y4mFrame frame)
        {
            var index = _receivedFrames;
            ObserveEarlyTiming(frame);
            if (index == 0)
            {
                HeaderObserved?.Invoke(frame.Header);
            }
            if (_physicalRequest.Capabilities.TimestampPassthrough)
            {
                // With passthrough, a first frame whose clock is untrusted, or any frame the
                // timestamp guard rejects, stops processing and asks for a legacy replay.
                var reason = index == 0 && !ClockFor(_physicalRequest, frame).TrustedAbsolute
                    ? "要求先頭のabsolute時刻が入力原点と一致しません"
                    : null;
                if (reason is null && _timestampGuard.IsInvalid(frame))
                {
                    reason = _timestampGuard.Reason;
                }
                if (reason is not null)
                {
                    NeedsLegacyReplay = true;
                    ReplayRequired?.Invoke(reason);
                    return;
                }
            }
            FrameObserved?.Invoke(frame);
            if (PerfTrace.Enabled)
            {
                ReceivedBytes += frame.RawByteLength;
                if (index == 0)
                {
                    PerfTrace.Write("core.first_frame", new
                    {
                        request.CorrelationId,
                        frame.Xts,
                        frame.RawByteLength,
                        frame.Header.Width,
                        frame.Header.Height,
                    });
                }
            }
            _receivedFrames++;
            // First frame fixes the clock, the target and the first input time, and decides
            // whether the window exceeds the budget. Example: 3 s retained at 25 fps plus 2 gives
            // 77 frames; at 3 MB each that is 231 MB, over a 200 MB budget, so tail frames are
            // kept out.
            if (index == 0)
            {
                _clock = ClockFor(_physicalRequest, frame);
                _target = _clock.ToFrameSeconds(request.TargetSeconds);
                var firstInput = _clock.ToInputSeconds(frame, 0, request.Fps);
                _firstOutputInputSeconds = double.IsFinite(firstInput) ? firstInput : null;
                var plan = CommandBuilder.Plan(_physicalRequest);
                var warmup = plan.SeekSeconds > 0 ? _physicalRequest.WarmupSeconds : 0;
                var retainedSeconds = Math.Max(0, plan.ActualPreMargin + _physicalRequest.PostMarginSeconds - warmup);
                _guardMetadataOnly = budget is not null
                    && (Math.Ceiling(retainedSeconds * FrameSelector.FrameRate(frame, request.Fps)) + 2) * frame.RawByteLength
                        > budget.CapacityBytes;
            }
            // The first timed frame discards a candidate chosen from untimed frames, since
            // timestamps now decide.
            var timed = frame.Xts.HasValue;
            if (timed && !_hasTimestamp)
            {
                _candidate = -1;
                _candidateTime = double.NegativeInfinity;
            }
            var tolerance = FrameSelector.Duration(frame, request.Fps) / 2;
            // A timed frame is a candidate if it is no more than half a frame past the target and
            // later than the current candidate. Untimed frames use their index against the target
            // times the frame rate.
            var isCandidate = frame.Xts is { } timestamp
                ? timestamp <= _target + tolerance && timestamp > _candidateTime
                : !_hasTimestamp && index <= Math.Floor(_target * FrameSelector.FrameRate(frame, request.Fps) + 0.5 + 1e-9);
            var inputSeconds = _clock.ToInputSeconds(frame, index - _clock.FrameIndexOffset, request.Fps);
            _receivedEnd = inputSeconds + FrameSelector.Duration(frame, request.Fps);
            if (timed)
            {
                _hasTimestamp = true;
            }
            if (frame.Xts is { } received)
            {
                _lastTime = Math.Max(_lastTime, received);
            }
            // With a budget and a trusted clock, frames before the warmup safe start are not
            // stored; the offset keeps later indexes mapped correctly.
            if (budget is not null && _clock.TrustedAbsolute && !background
                && PreviewSafeRange.IsAfter(PreviewWarmupPolicy.SafeStartSeconds(_physicalRequest, background), inputSeconds))
            {
                _clock = _clock with { FrameIndexOffset = _clock.FrameIndexOffset + 1 };
                return;
            }
            var absoluteTail = !background && _physicalRequest.Capabilities.TimestampPassthrough
                && request.TimestampOriginSeconds.HasValue;
            var tailEnd = request.TargetSeconds + _physicalRequest.PostMarginSeconds - (absoluteTail ? 0.5 : 0);
            // When the budget is tight, frames past the tail end are not stored but still update
            // the segment and can confirm.
            if (_guardMetadataOnly && budget is not null && absoluteTail && Frames.Count > 0 && !isCandidate
                && inputSeconds > tailEnd + tolerance)
            {
                UpdateSegment(false);
                TryConfirm(frame, tolerance);
                return;
            }
            if (budget is not null)
            {
                // Evicts the oldest frames until the new one fits, moving the candidate and the
                // offset with them. It throws when nothing is left to evict, or when evicting
                // would drop the candidate while this frame is not one.
                while (!budget.TryAdd(frame.RawByteLength))
                {
                    if (Frames.Count == 0 || (!isCandidate && _candidate <= 0))
                    {
                        throw new InvalidOperationException("The preview raw byte budget cannot retain the selected frame and its tail guard.");
                    }
                    budget.Remove(Frames[0].RawByteLength);
                    Frames.RemoveAt(0);
                    _discardedRetainedPrefix = true;
                    _candidate--;
                    _clock = _clock with { FrameIndexOffset = _clock.FrameIndexOffset + 1 };
                    MarkLimited();
                }
            }
            Frames.Add(frame);
            if (isCandidate)
            {
                _candidate = Frames.Count - 1;
                if (frame.Xts is { } candidateTime)
                {
                    _candidateTime = candidateTime;
                }
            }
            UpdateSegment(false);
            TryConfirm(frame, tolerance);
        }

        /// <summary>
        /// Decides whether the window qualifies for early display: timestamps must be finite and
        /// strictly rising, each duration must match the first within 1 percent, and steps must
        /// equal the duration. Example: 0.04 s frames give a 0.0004 tolerance; 1.00, 1.04, 1.08
        /// pass, 1.13 fails. Any failure disables it for the rest of the run.
        /// </summary>
        private void ObserveEarlyTiming(Y4mFrame frame)
        {
            if (!_earlyTimingEligible)
            {
                return;
            }
            string? reason = null;
            var duration = FrameSelector.Duration(frame, request.Fps);
            if (frame.Xts is not { } timestamp || !double.IsFinite(timestamp))
            {
                reason = "受信時刻が欠損または非有限";
            }
            else if (!double.IsFinite(duration) || duration <= 0)
            {
                reason = "表示時間を確定できない";
            }
            else
            {
                var tolerance = _earlyDuration.GetValueOrDefault(duration) * EarlyTimingRelativeTolerance;
                if (_earlyPreviousTimestamp is { } previous && timestamp <= previous)
                {
                    reason = "受信時刻が単調増加していない";
                }
                else if (_earlyDuration is { } expected && Math.Abs(duration - expected) > tolerance)
                {
                    reason = "受信した表示時間が一致しない";
                }
                else if (_earlyPreviousTimestamp is { } last && Math.Abs(timestamp - last - duration) > tolerance)
                {
                    reason = "受信時刻の間隔が一定でない";
                }
                _earlyPreviousTimestamp = timestamp;
                _earlyDuration ??= duration;
                _earlyTimedFrames++;
            }
            if (reason is null)
            {
                return;
            }
            _earlyTimingEligible = false;
            // If early display was already offered, the reason is kept so the completion reports
            // why it fell back.
            if (_earlyOffered)
            {
                EarlyDisplayFallbackReason = reason;
            }
        }

        /// <summary>
        /// Confirms once a timed frame passes the target with a candidate present. Foreground
        /// passthrough windows also need the safe end to have reached the target.
        /// </summary>
        private void TryConfirm(Y4mFrame frame, double tolerance)
        {
            if (frame.Xts is { } timestamp && timestamp > _target + tolerance && _candidate >= 0
                && (background || !request.Capabilities.TimestampPassthrough
                    || Segment!.SafeEndSeconds >= request.TargetSeconds - tolerance))
            {
                Confirm(false);
            }
        }

        private void MarkLimited()
        {
            if (RetentionLimited)
            {
                return;
            }
            RetentionLimited = true;
            if (PerfTrace.Enabled)
            {
                PerfTrace.Write("core.retention_limited", new
                {
                    request.CorrelationId,
                    capacity = budget?.CapacityBytes,
                    reason = "rolling_prefix",
                });
            }
        }

        public void Dispose()
        {
            lock (_rawGate)
            {
                _rawClosed = true;
                Frames.Dispose();
            }
        }

        /// <summary>
        /// Shrinks retention to the candidate and its two neighbours, releasing the rest from the
        /// budget, for when the cache refused the segment. Example: candidate 10 of 20 frames keeps
        /// frames 9 to 11, moves the candidate to 1 and raises the offset by 9.
        /// </summary>
        public void KeepSelectionOnly()
        {
            if (_candidate < 0 || Segment is null)
            {
                return;
            }
            var start = Math.Max(0, _candidate - 1);
            var count = Math.Min(Frames.Count - start, 3);
            if (start == 0 && count == Frames.Count)
            {
                return;
            }
            var reachedEnd = Segment.ReachedInputEnd && start + count == Frames.Count;
            var kept = Frames.Skip(start).Take(count).ToArray();
            var released = Frames.Sum(item => item.RawByteLength) - kept.Sum(item => item.RawByteLength);
            budget?.Remove(released);
            using var lease = RawFrameSetLease.Capture(kept, "FiniteCandidate");
            Frames.Clear();
            Frames.AddRange(lease.Frames);
            _candidate -= start;
            _clock = _clock with { FrameIndexOffset = _clock.FrameIndexOffset + start };
            Segment = Segment with
            {
                Frames = Array.AsReadOnly(kept),
                Clock = _clock,
                ReachedInputEnd = reachedEnd,
                SafeStartSeconds = Math.Max(Segment.SafeStartSeconds, _clock.ToInputSeconds(kept[0], 0, request.Fps)),
                SafeEndSeconds = Math.Min(Segment.SafeEndSeconds,
                    _clock.ToInputSeconds(kept[^1], count - 1, request.Fps) + FrameSelector.Duration(kept[^1], request.Fps)),
            };
            MarkLimited();
        }

        /// <summary>
        /// Ends the window: updates the segment and, if nothing was confirmed, chooses the frame by
        /// index for untimed output or the last frame when the target was never reached, then
        /// confirms.
        /// </summary>
        public void Finish(bool reachedInputEnd = false)
        {
            _finishing = true;
            if (Frames.Count == 0)
            {
                return;
            }
            UpdateSegment(reachedInputEnd);
            if (_confirmed)
            {
                return;
            }
            if (!_hasTimestamp)
            {
                _candidate = FrameSelector.Select(Frames,
                    _target - _clock.FrameIndexOffset / FrameSelector.FrameRate(Frames[0], request.Fps), request.Fps);
                _lastTime = (_receivedFrames - 1) / FrameSelector.FrameRate(Frames[Frames.Count - 1], request.Fps);
            }
            var last = Frames.LastOrDefault(item => item.Xts.HasValue) ?? Frames[Frames.Count - 1];
            var tolerance = FrameSelector.Duration(last, request.Fps) / 2;
            // Not reached when the last time plus half a frame is still before the target.
            // Example: last 9.90, half frame 0.02, target 10.00 means not reached, so the last
            // frame is shown.
            TargetNotReached = _lastTime + tolerance < _target;
            if (TargetNotReached)
            {
                _candidate = Frames.Count - 1;
            }
            UpdateSegment(reachedInputEnd);
            Confirm(TargetNotReached);
        }

        /// <summary>
        /// Rebuilds the snapshot from the retained frames. Safe start is the warmup start, raised
        /// to the first output and to the first kept frame after eviction; safe end is the last
        /// frame's end, held 0.5 s back for absolute foreground tails until input ends.
        /// </summary>
        private void UpdateSegment(bool reachedEnd)
        {
            if (Frames.Count == 0)
            {
                return;
            }
            var safeStart = PreviewWarmupPolicy.SafeStartSeconds(_physicalRequest, background);
            if (_firstOutputInputSeconds is { } firstOutput)
            {
                safeStart = Math.Max(safeStart, firstOutput);
            }
            if (_discardedRetainedPrefix)
            {
                safeStart = Math.Max(safeStart, _clock.ToInputSeconds(Frames[0], 0, request.Fps));
            }
            var absoluteTail = !background && _physicalRequest.Capabilities.TimestampPassthrough
                && request.TimestampOriginSeconds.HasValue;
            var lastFrame = Frames[Frames.Count - 1];
            var lastStart = _clock.ToInputSeconds(lastFrame, Frames.Count - 1, request.Fps);
            var safeEnd = Math.Min(lastStart + FrameSelector.Duration(lastFrame, request.Fps),
                _receivedEnd - (absoluteTail && !reachedEnd ? 0.5 : 0));
            Segment = new PreviewSegmentSnapshot(0, _physicalRequest, _clock,
                Array.AsReadOnly(Frames.ToArray()), safeStart, safeEnd, false, reachedEnd)
            {
                CanStitch = false,
            };
        }

        /// <summary>
        /// Emits the candidate once. A window shortfall or a foreground passthrough candidate
        /// outside the safe range only marks TargetNotReached and leaves the selection for a
        /// replay.
        /// </summary>
        private void Confirm(bool notReached)
        {
            if (_confirmed || _candidate < 0)
            {
                return;
            }
            if (PreviewWindowShortfall.FromSegment(request, Segment) is not null)
            {
                TargetNotReached = true;
                return;
            }
            if (!background && _physicalRequest.Capabilities.TimestampPassthrough && Segment is { } segment
                && !PreviewSafeRange.Contains(segment.Clock.ToInputSeconds(Frames[_candidate], _candidate, request.Fps),
                    segment.SafeStartSeconds, segment.SafeEndSeconds))
            {
                TargetNotReached = true;
                return;
            }
            _confirmed = true;
            TargetNotReached = notReached;
            var reference = Segment is null ? null : new PreviewFrameReference(Segment, _candidate).RetainFrameOnly();
            // Early display is offered only before finishing, with the target reached, a clean
            // timing record of at least two frames and a trusted clock.
            var early = !_finishing && !notReached && _earlyTimingEligible
                && _earlyTimedFrames >= MinimumEarlyTimedFrames && _clock.TrustedAbsolute;
            _earlyOffered = early;
            emit(new PreviewFrameResult(request, Frames[_candidate], notReached)
            {
                Segment = reference?.Segment,
                CanDisplayBeforeEnd = early,
            });
        }
    }

    /// <summary>
    /// Completes Expired when no output arrived for the timeout; an infinite timeout has no timer.
    /// The one-shot timer is re-armed by Touch and rescheduled by Check for the time remaining.
    /// </summary>
    private sealed class OutputWatchdog : IDisposable
    {
        private readonly ITimer? _timer;
        private readonly TimeSpan _timeout;
        private readonly TimeProvider _clock;
        private long _lastProgress;
        private bool _disposed;
        private bool _suspended;
        private readonly object _sync = new();
        private readonly TaskCompletionSource _expired = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public OutputWatchdog(TimeProvider clock, TimeSpan timeout)
        {
            _clock = clock;
            _timeout = timeout;
            _lastProgress = clock.GetTimestamp();
            if (timeout != Timeout.InfiniteTimeSpan)
            {
                _timer = clock.CreateTimer(_ => Check(), null, timeout, Timeout.InfiniteTimeSpan);
            }
        }

        public Task Expired => _expired.Task;

        public void Touch()
        {
            lock (_sync)
            {
                if (_disposed || _suspended)
                {
                    return;
                }
                _lastProgress = _clock.GetTimestamp();
                _timer?.Change(_timeout, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// While suspended, as when a stream pauses reading by choice, neither Touch nor Check
        /// counts toward expiry.
        /// </summary>
        public void Suspend()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _suspended = true;
                _timer?.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        public void Resume()
        {
            lock (_sync)
            {
                if (_disposed)
                {
                    return;
                }
                _suspended = false;
                _lastProgress = _clock.GetTimestamp();
                _timer?.Change(_timeout, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Fires on the timer; if progress came after arming, it waits the rest of the timeout
        /// instead of expiring.
        /// </summary>
        private void Check()
        {
            lock (_sync)
            {
                if (_disposed || _suspended)
                {
                    return;
                }
                var remaining = _timeout - _clock.GetElapsedTime(_lastProgress);
                if (remaining > TimeSpan.Zero)
                {
                    _timer?.Change(remaining, Timeout.InfiniteTimeSpan);
                    return;
                }
                _expired.TrySetResult();
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                _disposed = true;
                _timer?.Dispose();
            }
        }
    }

    /// <summary>
    /// Disposes everything added, in order, and empties itself so a second Dispose does nothing.
    /// </summary>
    private sealed class RawDisposableBag : IDisposable
    {
        private readonly List<IDisposable> _items = [];

        internal void Add(IDisposable item)
        {
            _items.Add(item);
        }

        public void Dispose()
        {
            foreach (var item in _items)
            {
                item.Dispose();
            }
            _items.Clear();
        }
    }

    /// <summary>
    /// Mutable state of one continuous run, shared between the controller under _sync and
    /// StreamSink callbacks.
    /// </summary>
    private sealed class StreamingSession(PreviewRequest physical, PreviewRequest logical, long version,
        bool navigation, CancellationTokenSource cancellation, CancellationToken externalToken)
    {
        /// <summary>
        /// InitialRequest is what the stream was started for; LatestRequest follows navigation;
        /// PhysicalRequest is the command actually run.
        /// </summary>
        public PreviewRequest InitialRequest { get; } = logical;
        public PreviewRequest PhysicalRequest { get; set; } = physical;
        public PreviewRequest LatestRequest { get; set; } = logical;
        public long Version { get; set; } = version;
        public bool Navigation { get; set; } = navigation;
        public bool IsForwardPrefetch { get; set; }
        public CancellationTokenSource Cancellation { get; } = cancellation;
        public CancellationToken ExternalToken { get; set; } = externalToken;
        public Task PhysicalCompletion { get; set; } = Task.CompletedTask;
        /// <summary>
        /// Replaced on each new target; completed when a frame for it is published, the session
        /// ends or it is cancelled.
        /// </summary>
        public TaskCompletionSource Demand { get; set; } = NewSignal();
        /// <summary>
        /// Completed to let a paused reader continue; BeforeReadAsync installs a new one before
        /// blocking again.
        /// </summary>
        public TaskCompletionSource ReadAllowed { get; set; } = NewSignal();
        public List<CancellationTokenRegistration> Registrations { get; } = [];
        public long SegmentId { get; set; }
        /// <summary>
        /// Starts at -1 so the first version always publishes a frame.
        /// </summary>
        public long LastNotifiedVersion { get; set; } = -1;
        public bool IsPaused { get; set; }
        public bool Satisfied { get; set; }
        public bool NeedsLegacyReplay { get; set; }
        public PreviewWindowShortfall? WindowShortfall { get; set; }
        public bool Ended { get; set; }
        public bool ClockChecked { get; set; }
        public long LastFrameBytes { get; set; }
        public IPreviewBackend? ObservationBackend { get; set; }
        public long BackendCallStarted { get; set; }
        public bool BackendFirstObserved { get; set; }
        public ForwardReadProgress ReadProgress { get; } = new();
    }

    /// <summary>
    /// Streams frames of one session into its cache segment: checks the clock on the first frame,
    /// appends frames, publishes demand and pauses reading by the read-ahead budget.
    /// </summary>
    private sealed class StreamSink : IRawOwnedSink, IPreviewSink
    {
        private readonly PreviewController _owner;
        private readonly StreamingSession _session;
        private readonly OutputWatchdog _watchdog;
        private readonly PreviewTimestampGuard _timestampGuard;
        private bool? _lastTraceReading;
        private PreviewClockMap? _observedClock;
        private string? _lastBudgetStopReason;

        public StreamSink(PreviewController owner, StreamingSession session, OutputWatchdog watchdog)
        {
            _owner = owner;
            _session = session;
            _watchdog = watchdog;
            _timestampGuard = new PreviewTimestampGuard(_session.PhysicalRequest.Fps);
        }

        public void OnHeader(Y4mHeader header)
        {
            _owner.RememberOutputHeader(_session.PhysicalRequest, header);
        }

        public void OnOutput()
        {
            _watchdog.Touch();
        }

        /// <summary>
        /// Ignores a pause report once reading was already allowed again. It suspends or resumes
        /// the watchdog, updates the pause state and wakes waiters; on pause it publishes the
        /// demand and may start a reverse prefetch.
        /// </summary>
        public void OnReadStateChanged(bool reading)
        {
            lock (_owner._sync)
            {
                if (!reading && _session.ReadAllowed.Task.IsCompleted)
                {
                    return;
                }
                if (reading)
                {
                    _watchdog.Resume();
                }
                else
                {
                    _watchdog.Suspend();
                }
                if (PerfTrace.Enabled && _lastTraceReading != reading)
                {
                    _lastTraceReading = reading;
                    PerfTrace.Write("core.read_state", new
                    {
                        physical = _session.PhysicalRequest.CorrelationId,
                        logical = _session.LatestRequest.CorrelationId,
                        segment = _session.SegmentId,
                        reading,
                        target = _session.LatestRequest.TargetSeconds,
                    });
                }
                _session.ReadProgress.SetReading(reading);
                _session.IsPaused = !reading;
                _owner.PulseStreamState();
                if (!reading)
                {
                    if (!_owner.TryPublishDemand(_session))
                    {
                        throw new InvalidOperationException(CoreText.FrameUnavailable);
                    }
                    _owner.TryStartReversePrefetchCore();
                }
            }
        }

        /// <summary>
        /// Decides before each read whether the stream may continue. It reads when the clock is
        /// untrusted or the budget wants more and the cache can append. Otherwise it blocks on
        /// ReadAllowed, or throws when the cache is full and the target cannot be served. A
        /// cancelled or replaced session returns at once.
        /// </summary>
        public ValueTask BeforeReadAsync(CancellationToken token)
        {
            lock (_owner._sync)
            {
                if (token.IsCancellationRequested || !ReferenceEquals(_owner._stream, _session))
                {
                    return ValueTask.CompletedTask;
                }
                var segment = _owner._cache.GetSegment(_session.SegmentId);
                var trusted = segment?.Clock.TrustedAbsolute ?? true;
                var lastSeconds = segment is { Frames.Count: > 0 }
                    ? segment.Clock.ToInputSeconds(segment.Frames[^1], segment.Frames.Count - 1, _session.LatestRequest.Fps)
                    : double.NegativeInfinity;
                var demand = _session.IsForwardPrefetch
                    ? _session.InitialRequest.TargetSeconds
                    : _session.LatestRequest.TargetSeconds;
                var state = PreviewForwardReadBudget.Evaluate(segment, demand, lastSeconds, _owner._cache.CapacityBytes);
                var needsRead = !trusted || state.NeedsRead;
                if (needsRead)
                {
                    _lastBudgetStopReason = null;
                }
                else if (_lastBudgetStopReason != state.Reason)
                {
                    _lastBudgetStopReason = state.Reason;
                    if (PerfTrace.Enabled)
                    {
                        PerfTrace.Write("core.stream.read_ahead_budget", new
                        {
                            segment = _session.SegmentId,
                            _session.PhysicalRequest.CorrelationId,
                            demand,
                            lastSeconds,
                            state.AheadBytes,
                            state.AheadFrames,
                            capacity = _owner._cache.CapacityBytes,
                            state.ByteLimit,
                            state.Reason,
                        });
                    }
                }
                var target = _session.LatestRequest.TargetSeconds;
                var fps = _session.LatestRequest.Fps;
                if (!_session.IsForwardPrefetch && !needsRead && segment is not null
                    && FrameSelector.Select(segment, target, fps) < 0)
                {
                    throw new InvalidOperationException(CoreText.FrameUnavailable);
                }
                var canAppend = !needsRead || _session.LastFrameBytes == 0
                    || _owner._cache.CanAppend(_session.SegmentId, _session.LastFrameBytes);
                if (needsRead && canAppend)
                {
                    return ValueTask.CompletedTask;
                }
                // With no room to append and an unsatisfied target that lies beyond what is held,
                // the stream can never reach it, so it fails with TargetCacheFull.
                if (!canAppend && !_session.Satisfied
                    && (segment is null || PreviewSafeRange.IsAfter(target, segment.SafeEndSeconds)
                        || target >= lastSeconds + FrameSelector.Duration(segment.Frames[^1], fps) / 2 - 1e-8
                        || FrameSelector.Select(segment, target, fps) < 0))
                {
                    throw new InvalidOperationException(CoreText.TargetCacheFull);
                }
                if (_session.ReadAllowed.Task.IsCompleted)
                {
                    _session.ReadAllowed = NewSignal();
                }
                return new ValueTask(_session.ReadAllowed.Task.WaitAsync(token));
            }
        }

        /// <summary>
        /// A forward prefetch with a bad clock is just dropped; a user stream marks its source
        /// legacy and is cancelled so RunStreamAsync queues a legacy replay.
        /// </summary>
        private void RequestReplay(string reason)
        {
            if (_session.IsForwardPrefetch)
            {
                _owner._cache.RemoveSegment(_session.SegmentId);
                _session.Cancellation.Cancel();
                _session.ReadAllowed.TrySetResult();
                return;
            }
            _session.NeedsLegacyReplay = true;
            _owner.MarkLegacySource(_session.LatestRequest, reason);
            _session.Cancellation.Cancel();
            _session.ReadAllowed.TrySetResult();
        }

        /// <summary>
        /// Handles one frame under _sync for the current, uncancelled session. The first frame
        /// checks the clock and fixes it on the segment; every frame is guarded, appended and
        /// measured for read progress. A frame that cannot be appended ends the run with
        /// ReadAheadCacheFull.
        /// </summary>
        public void OnFrame(Y4mFrame frame)
        {
            lock (_owner._sync)
            {
                if (!ReferenceEquals(_owner._stream, _session) || _session.Cancellation.IsCancellationRequested)
                {
                    return;
                }
                var first = !_session.ClockChecked;
                if (first)
                {
                    _session.ClockChecked = true;
                    _owner.RememberOutputHeader(_session.PhysicalRequest, frame.Header);
                    var clock = ClockFor(_session.PhysicalRequest, frame);
                    if (!clock.TrustedAbsolute)
                    {
                        RequestReplay("要求先頭のabsolute時刻が入力原点と一致しません");
                        return;
                    }
                    _owner._cache.SetClock(_session.SegmentId, clock);
                    _observedClock = clock;
                }
                if (_timestampGuard.IsInvalid(frame))
                {
                    RequestReplay(_timestampGuard.Reason);
                    return;
                }
                _owner.RememberOutputFrame(_session.PhysicalRequest, frame);
                if (!_owner._cache.Append(_session.SegmentId, frame))
                {
                    throw new InvalidOperationException(CoreText.ReadAheadCacheFull);
                }
                _session.LastFrameBytes = frame.RawByteLength;
                if (_observedClock is { TrustedAbsolute: true } observed
                    && frame.Xts is { } timestamp && double.IsFinite(timestamp))
                {
                    var inputSeconds = observed.ToInputSeconds(frame, 0, _session.PhysicalRequest.Fps);
                    _session.ReadProgress.Observe(_owner._clock, inputSeconds);
                    // The first trusted frame records how long the backend took to start, for
                    // later adoption estimates.
                    if (!_session.BackendFirstObserved && _session.ObservationBackend is not null)
                    {
                        _session.BackendFirstObserved = true;
                        _owner._forwardStartups.Remember(_session.ObservationBackend, _session.PhysicalRequest,
                            frame.Header, _owner._clock.GetTimestamp(),
                            _owner._clock.GetElapsedTime(_session.BackendCallStarted).TotalSeconds);
                    }
                }
                // A first frame that shows the window's head missing cancels the stream for a
                // window replay; the tail is not counted as missing because reading stopped early.
                if (first && !_session.IsForwardPrefetch && !_session.Satisfied
                    && PreviewWindowShortfall.FromSegment(_session.LatestRequest, _owner._cache.GetSegment(_session.SegmentId))
                        is { MissingHead: true } shortfall)
                {
                    _session.WindowShortfall = shortfall with { MissingTail = false };
                    _session.Cancellation.Cancel();
                    _session.ReadAllowed.TrySetResult();
                    return;
                }
                if (!_owner.TryPublishDemand(_session))
                {
                    throw new InvalidOperationException(CoreText.FrameUnavailable);
                }
            }
        }
    }
}
