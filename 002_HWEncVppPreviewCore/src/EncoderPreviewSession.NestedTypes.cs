/*
 * Nested helper types of the preview session carry raw-frame ownership across backend runs, queued
 * operations and UI posts, so that frames stay alive exactly as long as some holder needs them.
 * ObservedBackend sits in front of a backend, links each physical run to its request context and
 * records standard error there. HeadlessHost runs queued operations one at a time on a worker and
 * publishes a state and per-subscriber views whenever the captured state changes. ImageWork, the
 * window holders, RawCacheRead and OwnedUiPost each own a lease that is released once by Dispose,
 * Execute, Drop or an ownership transfer. The session-level helpers at the end register and drop
 * UI posts, release the segment of detached contexts and route shutdown through the headless
 * worker when there is one.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace HWEncVppPreview.Core;

public sealed partial class EncoderPreviewSession : IAsyncDisposable
{
    sealed record EncoderInitialization(CancellationTokenSource Cancellation, Task Completion);
    /// <summary>
    /// Because this is a record, two identities with equal encoder, input and arguments compare
    /// equal.
    /// </summary>
    sealed record DurationIdentity(string Encoder, string Input, string Arguments);
    sealed record NeighborIntent(long Generation, int Direction);

    /// <summary>
    /// Forwards every call to the inner backend; only the two run methods add behaviour, through
    /// RunObservedAsync, which looks up the owner's context for the physical request.
    /// </summary>
    sealed class ObservedBackend(IPreviewBackend inner, EncoderPreviewSession owner)
        : IPreviewBackend, IRawOwnedBackend
    {
        public Task InitializeEncoderAsync(string encoderPath,
            CancellationToken cancellationToken = default)
        {
            return inner.InitializeEncoderAsync(encoderPath, cancellationToken);
        }
        public Task<bool?> GetHistoryRequirementAsync(PreviewRequest request, CancellationToken cancellationToken = default)
        {
            return inner.GetHistoryRequirementAsync(request, cancellationToken);
        }
        public Task<PreviewRunResult> RunAsync(PreviewRequest request, IPreviewSink sink,
            CancellationToken cancellationToken = default)
        {
            return RunObservedAsync(request, token => inner.RunAsync(request, sink, token),
                cancellationToken);
        }
        /// <summary>
        /// A backend without IRawOwnedBackend yields a faulted task rather than a synchronous
        /// throw; the InvalidOperationException is not a PreviewBackendException, so it leaves
        /// Diagnostics untouched.
        /// </summary>
        public Task<PreviewRunResult> RunOwnedAsync(PreviewRequest request, IRawOwnedSink sink,
            RawOwnershipScope scope, CancellationToken cancellationToken = default)
        {
            return RunObservedAsync(request, token => inner is IRawOwnedBackend owned
                ? owned.RunOwnedAsync(request, sink, scope, token)
                : Task.FromException<PreviewRunResult>(
                    new InvalidOperationException("owned backendが必要です。")),
                cancellationToken);
        }
        async Task<PreviewRunResult> RunObservedAsync(PreviewRequest request,
            Func<CancellationToken, Task<PreviewRunResult>> run,
            CancellationToken cancellationToken)
        {
            // A null context means the request matches no known context; the run then uses the
            // caller's token unchanged and nothing is recorded.
            var context = owner.ContextForPhysical(request);
            if (context?.Kind == RequestKind.Before)
                owner.ObserveBeforePhysical(context, request);
            // When the context has a Before cancellation source, the linked token stops the run if
            // either the caller or that source cancels; the linked source is disposed only after
            // the awaited run finishes.
            using var cancellation = context?.BeforeCancellation is null
                ? null
                : CancellationTokenSource.CreateLinkedTokenSource(
                    cancellationToken, context.BeforeCancellation.Token);
            try
            {
                var result = await run(cancellation?.Token ?? cancellationToken)
                    .ConfigureAwait(false);
                // Each run overwrites Diagnostics, so after several runs for one context only the
                // last standard error remains.
                if (context is not null)
                    context.Diagnostics = result.StandardError;
                return result;
            }
            catch (PreviewBackendException failure) when (context is not null)
            {
                context.Diagnostics = failure.StandardError;
                throw;
            }
        }
        public ValueTask AbortAsync() => inner.AbortAsync();
        public ValueTask DisposeAsync() => inner.DisposeAsync();
    }

    /// <summary>
    /// Host with no UI: operations are actions in a single-reader unbounded channel, executed in
    /// order by RunAsync, and the properties below are plain state read by CaptureOperationState.
    /// </summary>
    internal sealed class HeadlessHost : IEncoderPreviewHost
    {
        /// <summary>
        /// For an unbounded channel TryWrite fails only after the writer is completed, which
        /// StopAsync does.
        /// </summary>
        readonly Channel<Action> _operations = Channel.CreateUnbounded<Action>(
            new UnboundedChannelOptions { SingleReader = true });
        readonly object _shutdownSync = new();
        Task? _shutdown;
        Task _worker = Task.CompletedTask;
        EncoderPreviewSession? _owner;

        internal EncoderPreviewConfiguration? Configuration { get; set; }
        internal EncoderPreviewDisplayMode DisplayMode { get; set; }
        public PreviewProgress Progress { get; set; } = PreviewProgress.SelectEncoderAndInput;
        public bool IsBusy { get; set; }
        public bool IsBeforeBusy { get; set; }
        public string? ErrorText { get; set; }
        public string LogText { get; set; } = "";
        public string EncoderPath => Configuration?.Encoder ?? "";
        public string InputPath => Configuration?.Input ?? "";

        /// <summary>
        /// _owner is assigned before the worker starts because RunAsync dereferences it before its
        /// first await; actions written before Start stay buffered and run once the worker reads
        /// them.
        /// </summary>
        internal void Start(EncoderPreviewSession owner)
        {
            _owner = owner;
            _worker = RunAsync();
        }
        /// <summary>
        /// Once StopAsync has completed the writer, posting throws ObjectDisposedException instead
        /// of silently losing the action.
        /// </summary>
        internal void Post(Action operation)
        {
            if (!_operations.Writer.TryWrite(operation))
                throw new ObjectDisposedException(nameof(EncoderPreviewSession));
        }
        /// <summary>
        /// The wrapper carries the operation's result, cancellation or exception into the returned
        /// task; asynchronous continuations keep awaiters from running inline on the worker and
        /// holding up the queue.
        /// </summary>
        internal Task<T> DispatchAsync<T>(Func<T> operation)
        {
            var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_operations.Writer.TryWrite(() =>
            {
                try { result.SetResult(operation()); }
                catch (OperationCanceledException failure)
                { result.SetCanceled(failure.CancellationToken); }
                catch (Exception failure) { result.SetException(failure); }
            }))
                result.SetException(new ObjectDisposedException(nameof(EncoderPreviewSession)));
            return result.Task;
        }
        /// <summary>
        /// The first caller's delegate wins; later calls return the same task even with another
        /// delegate, and Unwrap makes that task finish when the shutdown task itself completes, not
        /// when the delegate returns it.
        /// </summary>
        internal Task StartShutdown(Func<Task> shutdown)
        {
            lock (_shutdownSync)
                return _shutdown ??= DispatchAsync(shutdown).Unwrap();
        }
        /// <summary>
        /// Completing the writer lets the worker drain every action already queued and then leave
        /// its loop, so the returned task ends after the last one; a repeated call is harmless
        /// because TryComplete just returns false.
        /// </summary>
        internal Task StopAsync()
        {
            _operations.Writer.TryComplete();
            return _worker;
        }
        async Task RunAsync()
        {
            // The baseline snapshot is taken before any operation runs, so the first notification
            // is sent only if an operation changes something.
            var previous = _owner!.CaptureOperationState(this);
            await foreach (var operation in _operations.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                // A failing operation is traced and the loop goes on, so one exception does not
                // stop later operations.
                try { operation(); }
                catch (Exception failure)
                { Trace.TraceError("プレビューの配送処理に失敗しました: {0}", failure); }
                var current = _owner!.CaptureOperationState(this);
                // Notifications are skipped when the new snapshot equals the previous one under
                // ==.
                if (current == previous ) continue;
                previous = current;
                try { _owner.StateChanged?.Invoke(current); }
                catch (Exception failure)
                { Trace.TraceError("プレビューの状態通知に失敗しました: {0}", failure); }
                var views = _owner.ViewChanged;
                if (views is null) continue;
                // Each subscriber gets its own captured view with its own lease, so one subscriber
                // disposing its view does not release another's frames; a view whose delivery
                // throws is disposed here, otherwise the subscriber owns it.
                foreach (Action<EncoderPreviewView> deliver in views.GetInvocationList())
                {
                    var view = _owner.CaptureView(current);
                    try { deliver(view); }
                    catch (Exception failure)
                    {
                        view.Dispose();
                        Trace.TraceError("プレビューの画像通知に失敗しました: {0}", failure);
                    }
                }
            }
        }
        /// <summary>
        /// Assumes Configuration has been set; the with-expression copies it and replaces only the
        /// encoder and input.
        /// </summary>
        public EncoderPreviewConfiguration GetConfiguration(string encoder, string input)
        {
            return Configuration! with { Encoder = encoder, Input = input };
        }
        public IReadOnlyList<string> GetInputArgs() => Configuration?.InputArgs ?? Array.Empty<string>();
        public void ApplyMetadata(string encoder, EncoderPreviewMetadata metadata) => _ = (encoder, metadata);
        public void MetadataReady() { }
        /// <summary>
        /// The message replaces the whole log text rather than being appended.
        /// </summary>
        public void MetadataUnavailable(string message) => LogText = message;
        public void ShowInputInfo(InputInfo info) => _ = info;
        /// <summary>
        /// Turns IsBusy off and moves progress to Error, overwriting both texts; IsBeforeBusy is
        /// left as it was.
        /// </summary>
        public void ShowExceptionError(string message, string diagnostics, Exception? exception)
        {
            IsBusy = false;
            Progress = PreviewProgress.Error;
            ErrorText = message;
            LogText = diagnostics;
        }
        /// <summary>
        /// NoDisplayableFrames gets its own message; every other kind shares the general message.
        /// </summary>
        public void ShowPreviewFailure(PreviewFailureKind kind, string diagnostics, Exception? exception = null)
        {
            ShowExceptionError(kind == PreviewFailureKind.NoDisplayableFrames
                ? "表示できるフレームがありません。" : "フレームを表示できませんでした。",
                diagnostics, exception);
        }
        public Task ConvertAndPresentAsync(ImageWork image)
        {
            // Applying the image is posted through the owner rather than done inline, so it runs
            // in the session's dispatch order.
            return _owner!.PostAsync(() => _owner.ApplyImage(image, null));
        }
        public void CancelInputEdit() { }
        /// <summary>
        /// Both clear calls change the owner's presentation state, which CaptureView reads for the
        /// next view.
        /// </summary>
        public void ClearBeforeImage() => _owner!.ClearBeforePresentation();
        public void StateChanged(string property) => _ = property;
        public void ShowTime(double seconds) => _ = seconds;
        public void ShowDuration(double? seconds) => _ = seconds;
        public void ShowElapsed(double seconds) => _ = seconds;
        public void BeginShutdown() { }
        public void ClearAfterImage() => _owner!.ClearAfterPresentation();
        public void RefreshColorInfo() { }
    }

    /// <summary>
    /// Takes a lease on its frame when constructed, so the frame stays alive until Dispose; TraceId
    /// is the only property that can change afterwards.
    /// </summary>
    internal sealed class ImageWork(Y4mFrame Frame, long Generation, long EditEpoch,
        bool Before = false, long BeforeVersion = 0, bool FinishBeforeBusy = false,
        double? DisplaySeconds = null, long? SegmentId = null, bool TrustedAbsolute = false,
        RequestContext? RevisionContext = null, long DisplayRevision = 0, long TraceId = 0,
        bool DisplayOnly = false, EncoderPreviewFrameTiming Timing = default,
        bool IsProvisional = false) : IDisposable
    {
        IDisposable? _raw = RawFrameSetLease.Capture([Frame], "VmWork");
        public Y4mFrame Frame { get; } = Frame;
        public long Generation { get; } = Generation;
        public long EditEpoch { get; } = EditEpoch;
        public bool Before { get; } = Before;
        public long BeforeVersion { get; } = BeforeVersion;
        public bool FinishBeforeBusy { get; } = FinishBeforeBusy;
        public double? DisplaySeconds { get; } = DisplaySeconds;
        public long? SegmentId { get; } = SegmentId;
        public bool TrustedAbsolute { get; } = TrustedAbsolute;
        public RequestContext? RevisionContext { get; } = RevisionContext;
        public long DisplayRevision { get; } = DisplayRevision;
        public long TraceId { get; set; } = TraceId;
        public bool DisplayOnly { get; } = DisplayOnly;
        public EncoderPreviewFrameTiming Timing { get; } = Timing;
        public bool IsProvisional { get; } = IsProvisional;
        /// <summary>
        /// The copy takes its own lease, so the original and the copy can be disposed independently
        /// and in either order.
        /// </summary>
        public ImageWork Retain() => new(Frame, Generation, EditEpoch, Before,
            BeforeVersion, FinishBeforeBusy, DisplaySeconds, SegmentId, TrustedAbsolute,
            RevisionContext, DisplayRevision, TraceId, DisplayOnly, Timing, IsProvisional);
        /// <summary>
        /// The exchange makes Dispose idempotent even under concurrent calls: only the first caller
        /// gets the lease and releases it.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _raw, null)?.Dispose();
    }

    internal abstract class RawSegmentHold : IDisposable
    {
        public abstract IReadOnlyList<Y4mFrame> Frames { get; }
        public abstract void Dispose();
    }
    /// <summary>
    /// Copies the list into a read-only array and holds no lease, so its Dispose releases nothing
    /// and does not keep frames alive.
    /// </summary>
    internal sealed class CachedSegmentMetadata : RawSegmentHold
    {
        public CachedSegmentMetadata(IReadOnlyList<Y4mFrame> frames)
        {
            Frames = Array.AsReadOnly(frames.ToArray());
        }
        public override IReadOnlyList<Y4mFrame> Frames { get; }
        public override void Dispose()
        {
        }
    }
    /// <summary>
    /// Owns one RawFrameWindow and disposes it with itself; every factory goes through AdoptShared.
    /// </summary>
    internal sealed class OwnedUncachedWindow : RawSegmentHold
    {
        readonly RawFrameWindow _window;
        OwnedUncachedWindow(RawFrameWindow window) => _window = window;
        public override IReadOnlyList<Y4mFrame> Frames => _window.Frames;
        internal static OwnedUncachedWindow Capture(IReadOnlyList<Y4mFrame> frames, string kind)
        {
            return AdoptShared(RawFrameWindow.Capture(frames, kind));
        }
        internal static bool TryCapture(IReadOnlyList<Y4mFrame> frames, string kind,
            [NotNullWhen(true)] out OwnedUncachedWindow? window)
        {
            window = null;
            if (!RawFrameWindow.TryCapture(frames, kind, out var ownership)) return false;
            window = AdoptShared(ownership);
            return true;
        }
        internal static OwnedUncachedWindow Adopt(IReadOnlyList<Y4mFrame> frames,
            IDisposable? ownership)
        {
            return AdoptShared(RawFrameWindow.Adopt(frames, ownership));
        }
        /// <summary>
        /// If wrapping fails, the window that was passed in is disposed rather than leaked, then
        /// the exception is rethrown.
        /// </summary>
        internal static OwnedUncachedWindow AdoptShared(RawFrameWindow window)
        {
            try { return new OwnedUncachedWindow(window); }
            catch
            {
                window.Dispose();
                throw;
            }
        }
        /// <summary>
        /// A new holder comes back only when the frames match the window; the caller owns and must
        /// dispose it, and null means no match.
        /// </summary>
        internal OwnedUncachedWindow? ShareIfSame(IReadOnlyList<Y4mFrame> frames)
        {
            var exact = _window.ShareIfSame(frames);
            return exact is null ? null : AdoptShared(exact);
        }
        public override void Dispose() => _window.Dispose();
    }
    /// <summary>
    /// Holds up to two candidate windows plus an optional rescue segment; disposing it releases
    /// both windows.
    /// </summary>
    internal sealed class CompletedWindowSources(OwnedUncachedWindow? notification,
        OwnedUncachedWindow? cached, PreviewSegmentSnapshot? rescue = null,
        bool rescueUnavailable = false) : IDisposable
    {
        OwnedUncachedWindow? _notification = notification, _cached = cached;
        public PreviewSegmentSnapshot? RescueSegment { get; } = rescue;
        public bool RescueUnavailable { get; } = rescueUnavailable;
        /// <summary>
        /// The notification window is tried first, and the cached window only when the notification
        /// is missing or does not match.
        /// </summary>
        public OwnedUncachedWindow? ShareMatch(IReadOnlyList<Y4mFrame> frames) =>
            _notification?.ShareIfSame(frames) ?? _cached?.ShareIfSame(frames);
        public void Dispose()
        {
            _notification?.Dispose();
            _cached?.Dispose();
        }
    }
    /// <summary>
    /// Holds a cache lease until Dispose or TakeWindow; Frames comes from the explicit list, else
    /// the segment's frames, else an empty array.
    /// </summary>
    internal sealed class RawCacheRead : IDisposable
    {
        IDisposable? _ownership;
        public RawCacheRead(PreviewSegmentSnapshot segment, IDisposable ownership,
            IReadOnlyList<Y4mFrame>? frames = null)
        {
            _ownership = ownership;
            Segment = segment;
            // ReadCacheExact passes a null segment with an explicit frame list, and the
            // null-conditional keeps that case from throwing.
            Frames = frames ?? segment?.Frames ?? Array.Empty<Y4mFrame>();
        }
        public PreviewSegmentSnapshot Segment { get; }
        public IReadOnlyList<Y4mFrame> Frames { get; }
        /// <summary>
        /// Hands the lease to the new window, so a later Dispose releases nothing; a second call
        /// adopts a null ownership.
        /// </summary>
        public OwnedUncachedWindow TakeWindow()
        {
            var ownership = Interlocked.Exchange(ref _ownership, null);
            return OwnedUncachedWindow.Adopt(Frames, ownership);
        }
        public void Dispose() => Interlocked.Exchange(ref _ownership, null)?.Dispose();
    }
    /// <summary>
    /// A queued UI callback with the ownership it keeps alive; Execute and Drop each take both
    /// under _sync, so the callback runs at most once and the ownership is released once.
    /// </summary>
    internal sealed class OwnedUiPost : IDisposable
    {
        EncoderPreviewSession _owner;
        readonly object _sync = new();
        IDisposable? _ownership;
        Action? _callback;
        readonly TaskCompletionSource? _completion;
        public OwnedUiPost(RequestContext context, IDisposable? ownership, Action callback,
            EncoderPreviewSession owner)
        {
            _owner = owner;
            _ownership = ownership;
            _callback = callback;
            // Only Before posts get a completion, and CaptureOwnershipPost tracks it.
            _completion = context.Kind == RequestKind.Before
                ? new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously)
                : null;
            Context = context;
        }
        public Task? Completion => _completion?.Task;
        public RequestContext Context { get; }
        public void Execute()
        {
            Action? callback;
            IDisposable? ownership;
            lock (_sync)
            {
                callback = _callback;
                _callback = null;
                ownership = _ownership;
                _ownership = null;
            }
            // The post leaves the owner's set before its callback runs, so ReleaseDetachedContext
            // in the finally no longer counts it as pending.
            lock (_owner._rawPostSync) _owner._rawPosts.Remove(this);
            try { callback?.Invoke(); }
            finally
            {
                ownership?.Dispose();
                _owner.ReleaseDetachedContext(Context);
                _completion?.TrySetResult();
            }
        }
        public void Dispose() => Drop();
        /// <summary>
        /// Returns true only when this call took the callback, meaning the post had neither run nor
        /// been dropped; only then is the completion set.
        /// </summary>
        internal bool Drop()
        {
            Action? callback;
            IDisposable? ownership;
            lock (_sync)
            {
                callback = _callback;
                _callback = null;
                ownership = _ownership;
                _ownership = null;
            }
            lock (_owner._rawPostSync) _owner._rawPosts.Remove(this);
            ownership?.Dispose();
            var dropped = callback is not null;
            if (dropped) _completion?.TrySetResult();
            return dropped;
        }
    }
    internal sealed partial class RequestContext
    {
        public long DisplayRevision;
        public int ReplayStarted;
        public int BeforeCompletionReceived;
        public Y4mFrame? BeforeEarlyFrame;
        public double BeforeEarlyTarget;
        public string? BeforeEarlyFallbackReason;
        public bool ReplayUiStarted;
        readonly object _segmentSync = new();
        PreviewSegmentSnapshot? _segment;
        RawSegmentHold? _segmentRaw;
        public bool RetainMetadata { get; set; }
    }
    internal sealed partial record BeforePhysicalWindow;

    /// <summary>
    /// Registers a UI post that owns what it was given until it runs or is dropped. Before posts
    /// are tracked, so idle and shutdown waits include them.
    /// </summary>
    private OwnedUiPost CaptureOwnershipPost(RequestContext context, IDisposable? ownership, Action callback)
    {
        // The post is in the set before it is posted, so DropRawPosts can reach it even if it
        // never runs.
        var post = new OwnedUiPost(context, ownership, callback, this);
        lock (_rawPostSync) _rawPosts.Add(post);
        if (post.Completion is { } completion) Track(completion);
        return post;
    }

    /// <summary>
    /// The frames are leased now, so they stay alive while the post waits in the queue.
    /// </summary>
    private OwnedUiPost CaptureRawPost(RequestContext context, IReadOnlyList<Y4mFrame> frames, Action callback) =>
        CaptureOwnershipPost(context, RawFrameSetLease.Capture(frames, "VmRawPost"), callback);

    private void PostRaw(RequestContext context, IReadOnlyList<Y4mFrame> frames, Action callback) =>
        Post(CaptureRawPost(context, frames, callback));

    private void PostOwnership(RequestContext context, IDisposable ownership, Action callback) =>
        Post(CaptureOwnershipPost(context, ownership, callback));

    /// <summary>
    /// post.Dispose goes through Drop, which also completes a Before post's tracked task so waits
    /// on it do not hang.
    /// </summary>
    private void Post(OwnedUiPost post)
    {
        // 投函に失敗した時は実行されないので、ここで所有を返す。
        try { _post(post.Execute); }
        catch { post.Dispose(); throw; }
    }

    private void DropRawPosts(Func<RequestContext, bool> predicate)
    {
        OwnedUiPost[] posts;
        // The matches are copied under the lock and dropped after it, because each Drop removes
        // itself from _rawPosts and the set must not change while the query enumerates it.
        lock (_rawPostSync) posts = [.. _rawPosts.Where(post => predicate(post.Context))];
        foreach (var post in posts) post.Drop();
    }

    /// <summary>
    /// A context that is no longer registered and has no pending post gives up its segment, so
    /// it keeps no raw frames alive.
    /// </summary>
    private void ReleaseDetachedContext(RequestContext context)
    {
        // A context that is still current, executing Before, or registered as the after request
        // for its generation keeps its segment.
        if (ReferenceEquals(Volatile.Read(ref _context), context) ||
            ReferenceEquals(Volatile.Read(ref _beforeExecutionContext), context) ||
            (_afterRequests.TryGetValue(context.Generation, out var registered) && ReferenceEquals(registered, context)))
            return;
        lock (_rawPostSync)
            if (_rawPosts.Any(post => ReferenceEquals(post.Context, context))) return;
        context.Segment = null;
    }

    private void OnOwnedFrameReady(OwnedPreviewEnvelope envelope)
    {
        // An envelope without a FrameReady value is ignored.
        if (envelope.FrameReady is { } value) OnFrameReady(value);
    }

    private void OnOwnedCompleted(OwnedPreviewEnvelope envelope)
    {
        // The window is null when the envelope has no finite window; the using releases this share
        // once the handler returns.
        using var window = ShareEnvelopeWindow(envelope);
        if (envelope.Completed is { } value) OnCompletedWithWindow(value, window);
    }

    private void OnOwnedSegmentUpdated(OwnedPreviewEnvelope envelope)
    {
        using var window = ShareEnvelopeWindow(envelope);
        if (envelope.SegmentUpdated is { } update) OnSegmentUpdatedWithWindow(update, window);
    }

    /// <summary>
    /// The envelope is disposed when the handler returns; the handlers take their own shares.
    /// </summary>
    private static OwnedUncachedWindow? ShareEnvelopeWindow(OwnedPreviewEnvelope envelope) =>
        envelope.ShareFiniteWindow() is { } window ? OwnedUncachedWindow.AdoptShared(window) : null;

    /// <summary>
    /// The new frame is retained before the old one is released, so setting the same frame again
    /// never frees it.
    /// </summary>
    private static void SetRawFrame(ref Y4mFrame? frame, ref IDisposable? raw, Y4mFrame? value, string kind)
    {
        var previous = raw;
        // If capturing the new lease throws, neither raw nor frame has changed and the old lease
        // is still held.
        raw = value is null ? null : RawFrameLease.Capture(value, kind);
        frame = value;
        previous?.Dispose();
    }

    private static void SetRawAnchor(ref PreviewFrameReference? anchor, ref IDisposable? raw,
        PreviewFrameReference? value)
    {
        var previous = raw;
        // Same order as SetRawFrame, leasing the anchor's frame under a fixed kind.
        raw = value is null ? null : RawFrameLease.Capture(value.Frame, "VmAnchor");
        anchor = value;
        previous?.Dispose();
    }

    private RawCacheRead? ReadCacheAt(PreviewRequest request, double target, string kind) =>
        _cache.TryGetAtOwned(request, target, kind) is { } lease ? new RawCacheRead(lease.Segment!, lease) : null;

    private RawCacheRead? ReadCacheExact(PreviewRequest request, string kind, out PreviewRequest? physical)
    {
        // physical is set only on a hit, so a miss leaves both the read and physical null.
        var lease = _cache.TryGetOwned(request, kind, out var found);
        physical = lease is null ? null : found;
        return lease is null ? null : new RawCacheRead(null!, lease, lease.Frames);
    }

    private RawCacheRead? ReadCacheSegment(long id, string kind) =>
        _cache.GetSegmentOwned(id, kind) is { } lease ? new RawCacheRead(lease.Segment!, lease) : null;

    /// <summary>
    /// Headless state and views, published by the HeadlessHost worker after each operation that
    /// changed the state. Each view holds its frames until it is disposed.
    /// </summary>
    public event Action<EncoderPreviewState>? StateChanged;
    public event Action<EncoderPreviewView>? ViewChanged;

    /// <summary>
    /// The snapshot compared by the worker; the duration is included only when HasDuration is true,
    /// otherwise null.
    /// </summary>
    private EncoderPreviewState CaptureOperationState(HeadlessHost host) => new(
        Volatile.Read(in _generation), _viewRevision, CurrentSeconds, HasDuration ? DurationSeconds : null,
        _inputInfo, host.DisplayMode, host.Progress, host.IsBusy, host.IsBeforeBusy, host.ErrorText,
        host.LogText, _durationBeforeUnavailable);

    private EncoderPreviewView CaptureView(EncoderPreviewState state)
    {
        // Each side appears only when its flag is set and its frame exists; one lease covers both
        // frames, with OfType dropping the missing ones.
        var after = _hasAfterImage && _displayedFrame is { } shown
            ? new EncoderPreviewFrame(shown, _afterPresentation, _afterPresentedGeneration) : null;
        var before = _hasBeforeImage && _beforeDisplayedFrame is { } source
            ? new EncoderPreviewFrame(source, _beforePresentation, _beforePresentedGeneration, _beforeProvisional) : null;
        return new(state, after, before,
            RawFrameSetLease.Capture(new[] { after?.Frame, before?.Frame }.OfType<Y4mFrame>(), "VmView"));
    }

    /// <summary>
    /// A headless session shuts down on its own worker; a hosted one on the caller's thread.
    /// </summary>
    private Task DispatchOperationShutdown(Func<Task> shutdown) =>
        (_host as HeadlessHost)?.StartShutdown(shutdown) ?? shutdown();

    /// <summary>
    /// A hosted session has no worker, so there is nothing to wait for.
    /// </summary>
    private Task StopOperationDispatcherAsync() => (_host as HeadlessHost)?.StopAsync() ?? Task.CompletedTask;
}
