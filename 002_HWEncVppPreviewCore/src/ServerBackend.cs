/*
 * Runs an encoder as a long-lived preview server that takes one JSON command per line on standard
 * input and answers with protocol events on standard output. Each probe or run first waits for any
 * warmup for the same encoder path. It then takes the single-slot run gate, reuses the current
 * session or starts one and checks its READY event, sends its command, and reads events until the
 * matching END. Each session drains standard error and splits it into per-request logs using BEGIN
 * and END marker lines. A session is dropped after a failure, a cancel that times out, an encoder
 * path change or a restart-policy decision. Stops that miss their deadline leave cleanup tasks
 * that abort and dispose later join within their own deadline.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace HWEncVppPreview.Core;

public sealed partial class ServerBackend : IPreviewBackend, IAsyncDisposable, IRawOwnedBackend
{
    /// <summary>
    /// Static, so every instance draws from one sequence; the first warmup correlation id handed
    /// out by Interlocked.Increment is long.MinValue + 1.
    /// </summary>
    private static long _nextInitializationCorrelation = long.MinValue;
    /// <summary>
    /// Static and lazy, so the warmup input file is built on first use and the resulting task is
    /// shared by every backend in the process.
    /// </summary>
    private static readonly Lazy<Task<string>> WarmupInput = new(CreateWarmupInputAsync);
    private readonly object _sync = new();
    /// <summary>
    /// Allows one probe or run at a time, because every request of a session shares its standard
    /// input writer and its single protocol reader.
    /// </summary>
    private readonly SemaphoreSlim _runGate = new(1, 1);
    /// <summary>
    /// Cleanup tasks of sessions whose stop did not finish within its deadline; abort and dispose
    /// try to join them before reporting success.
    /// </summary>
    private readonly List<Task> _pendingCleanup = [];
    private readonly TimeProvider _timeProvider;
    private readonly TimeSpan _readyTimeout;
    private readonly TimeSpan _probeTimeout;
    private readonly TimeSpan _cancelTimeout;
    private readonly TimeSpan _stopTimeout;
    private readonly ServerRestartPolicy _restartPolicy;
    private readonly TimeSpan _initializationTimeout;
    private readonly Func<string, IServerProcess> _startProcess;
    /// <summary>
    /// The live session, read and replaced only under _sync; it is null before the first request
    /// and after a drop.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// Linked token source of the run holding the gate, published so abort and dispose can cancel
    /// that run without touching the caller's token.
    /// </summary>
    private CancellationTokenSource? _latest;
    private bool _disposed;
    /// <summary>
    /// Set once by the first DisposeAsync call; later calls await the same task.
    /// </summary>
    private Task? _disposeTask;
    /// <summary>
    /// Request ids shared by probes and runs; Interlocked.Increment makes the first id 1 and keeps
    /// ids unique within this backend.
    /// </summary>
    private long _nextId;
    /// <summary>
    /// Encoder path of the latest warmup, compared ordinally with request paths to decide whether a
    /// request must wait for it.
    /// </summary>
    private string? _initializingEncoder;
    private Task? _initialization;
    private CancellationTokenSource? _initializationCancellation;

    /// <summary>
    /// Each given timeout replaces its default after PreviewTimeouts.Finite checks it, a null keeps
    /// the default, and the initialization timeout always keeps its default.
    /// </summary>
    public ServerBackend(
        TimeProvider? timeProvider = null,
        TimeSpan? readyTimeout = null,
        TimeSpan? cancelTimeout = null,
        ServerRestartPolicy? restartPolicy = null,
        Action<ProcessStartInfo>? configureStartInfo = null,
        TimeSpan? stopTimeout = null,
        TimeSpan? probeTimeout = null)
        : this(PreviewTimeouts.Default with
        {
            Stop = PreviewTimeouts.Finite(stopTimeout, PreviewTimeouts.Default.Stop, nameof(stopTimeout)),
            Probe = PreviewTimeouts.Finite(probeTimeout, PreviewTimeouts.Default.Probe, nameof(probeTimeout)),
            Ready = PreviewTimeouts.Finite(readyTimeout, PreviewTimeouts.Default.Ready, nameof(readyTimeout)),
            Cancel = PreviewTimeouts.Finite(cancelTimeout, PreviewTimeouts.Default.Cancel, nameof(cancelTimeout))
        }, timeProvider ?? TimeProvider.System, restartPolicy, configureStartInfo)
    {
    }

    /// <summary>
    /// Checks every timeout again with PreviewTimeouts.Validate. The startProcess hook lets a
    /// caller supply any IServerProcess in place of a real child process.
    /// </summary>
    internal ServerBackend(
        PreviewTimeouts timeouts,
        TimeProvider clock,
        ServerRestartPolicy? restartPolicy = null,
        Action<ProcessStartInfo>? configureStartInfo = null,
        Func<string, IServerProcess>? startProcess = null)
    {
        _timeProvider = clock;
        _stopTimeout = PreviewTimeouts.Validate(timeouts.Stop, nameof(timeouts.Stop));
        _probeTimeout = PreviewTimeouts.Validate(timeouts.Probe, nameof(timeouts.Probe));
        _readyTimeout = PreviewTimeouts.Validate(timeouts.Ready, nameof(timeouts.Ready));
        _cancelTimeout = PreviewTimeouts.Validate(timeouts.Cancel, nameof(timeouts.Cancel));
        _restartPolicy = restartPolicy ?? new ServerRestartPolicy();
        _initializationTimeout = PreviewTimeouts.Validate(timeouts.Initialization, nameof(timeouts.Initialization));
        // By default the encoder executable is started with the --preview-server argument;
        // configureStartInfo can adjust the start settings first.
        _startProcess = startProcess ?? (path => new ServerProcess(ProcessSupport.Start(path, ["--preview-server"], configureStartInfo)));
    }

    /// <summary>
    /// Throws when no session is live; otherwise returns that session's cached exit-observation
    /// task, so repeated calls share one wait.
    /// </summary>
    internal Task<int> ObserveProcessExitAsync()
    {
        lock (_sync)
        {
            return (_session ?? throw new InvalidOperationException("動作中の常駐セッションがありません。")).ObserveExitAsync();
        }
    }

    /// <summary>
    /// Returns whether the encoder's output for this request depends on earlier frames, or null
    /// when the server cannot tell. Cancellation and unexpected failures drop the session. Dispose
    /// and not-supported errors pass through unchanged. Any other failure becomes
    /// PreviewServerNotSupportedException unless the caller's token has fired.
    /// </summary>
    public async Task<bool?> GetHistoryRequirementAsync(PreviewRequest request, CancellationToken cancellationToken = default)
    {
        // Must come before the run gate: the warmup itself runs RunCoreAsync, which takes the
        // gate, so holding the gate while waiting for it could never finish.
        await WaitForInitializationAsync(request.EncoderPath, cancellationToken).ConfigureAwait(false);
        await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        Session? session = null;
        try
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
            }
            // A null sink detaches the previous run's sink, so output progress during the probe
            // notifies nobody.
            session = await GetSessionAsync(request.EncoderPath, null, cancellationToken).ConfigureAwait(false);
            return await ProbeHistoryAsync(session, request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The abandoned read task may still consume the server's reply, so the session's
            // stream position can no longer be trusted for reuse.
            if (session is not null)
            {
                await DropSessionAsync(session).ConfigureAwait(false);
            }
            throw;
        }
        catch (ObjectDisposedException)
        {
            throw;
        }
        catch (PreviewServerNotSupportedException)
        {
            throw;
        }
        catch (Exception exception)
        {
            if (PerfTrace.Enabled) PerfTrace.Write("server.error", new { stage = "history", error = exception.ToString() });
            if (session is not null)
            {
                await DropSessionAsync(session).ConfigureAwait(false);
            }
            // When the caller cancelled, it gets the cancellation rather than the wrapped
            // handshake error.
            cancellationToken.ThrowIfCancellationRequested();
            throw new PreviewServerNotSupportedException(CoreText.ServerHandshakeFailed, exception);
        }
        finally
        {
            _runGate.Release();
        }
    }

    /// <summary>
    /// Zeroes the time-window and seek fields and clears Continuous, so requests that differ only
    /// in position or margins share one cached answer; the key is the serialized server argument
    /// list of that plan.
    /// </summary>
    private static string HistoryKey(PreviewRequest request)
    {
        var plan = request with { TargetSeconds = 0, PreMarginSeconds = 0, PostMarginSeconds = 0, SeekSecondsOverride = null, Continuous = false };
        return JsonSerializer.Serialize(CommandBuilder.BuildServer(plan));
    }

    /// <summary>
    /// Answers from the per-session cache when it can; otherwise sends a probe command with the
    /// full request arguments and waits at most the probe timeout for the reply.
    /// </summary>
    private async Task<bool?> ProbeHistoryAsync(Session session, PreviewRequest request, CancellationToken token)
    {
        // The server did not offer probe support in READY, so the answer is unknown.
        if (!session.SupportsProbe) return null;
        var started = PerfTrace.Enabled ? Stopwatch.GetTimestamp() : 0;
        var key = HistoryKey(request);
        // The cache belongs to the session, so a restarted or replaced process is probed again.
        if (session.HistoryRequirements.TryGetValue(key, out var cached))
        {
            if (PerfTrace.Enabled) PerfTrace.Write("server.probe_cache_hit", new { correlation_id = request.CorrelationId, pid = session.Process.Id, dependsOnHistory = cached ? 1 : 0, total_ms = Stopwatch.GetElapsedTime(started).TotalMilliseconds });
            return cached;
        }
        var id = Interlocked.Increment(ref _nextId);
        // Registered before sending so that standard error lines tagged with this id are collected
        // in case the probe fails.
        var log = session.RegisterLog(id);
        var sendStarted = PerfTrace.Enabled ? Stopwatch.GetTimestamp() : 0;
        if (PerfTrace.Enabled) PerfTrace.Write("server.probe_send", new { correlation_id = request.CorrelationId, request_id = id, pid = session.Process.Id });
        await session.SendAsync(new { op = "probe", id, argv = CommandBuilder.BuildServer(request) }, _probeTimeout).WaitAsync(token).ConfigureAwait(false);
        // The reader blocks synchronously, so it runs on the thread pool where it can be bounded
        // by a timeout; LastRead lets a stop wait for it to finish.
        var lastRead = Task.Run(session.Reader.ReadEvent);
        session.LastRead = lastRead;
        // Exceeding the probe timeout throws TimeoutException, which GetHistoryRequirementAsync
        // turns into a not-supported error after dropping the session.
        var @event = await lastRead.WaitAsync(_probeTimeout, _timeProvider, token).ConfigureAwait(false);
        // A null event means the output stream ended, so the process stopped before answering.
        if (@event is null)
        {
            await DropSessionAsync(session).ConfigureAwait(false);
            // The session is dropped first, so its log has been completed by the stop or by the
            // end of standard error before it is read.
            token.ThrowIfCancellationRequested();
            var logText = await session.ReadLogAsync(log).ConfigureAwait(false);
            throw new PreviewServerNotSupportedException(
                EncoderErrorDetails.Append(CoreText.ServerHandshakeFailed, logText),
                logText,
                new EndOfStreamException(CoreText.EncoderExitedBeforeEnd));
        }
        // Any event other than a probe reply with this request's id breaks the protocol.
        if (@event is not PreviewProbe probe || probe.Id != id) throw new PreviewProtocolException(CoreText.ServerEventMismatch);
        // On success the log is no longer needed; it is kept only on the failure path above.
        session.ForgetLog(id);
        if (PerfTrace.Enabled) PerfTrace.Write("server.probe_receive", new { correlation_id = request.CorrelationId, request_id = id, pid = session.Process.Id, dependsOnHistory = probe.DependsOnHistory ? 1 : 0, rc = probe.Rc, total_ms = Stopwatch.GetElapsedTime(sendStarted).TotalMilliseconds });
        // A nonzero return code is not cached, so the same request is probed again next time.
        if (probe.Rc != 0) return null;
        session.HistoryRequirements.Add(key, probe.DependsOnHistory);
        return probe.DependsOnHistory;
    }

    public async Task<PreviewRunResult> RunAsync(PreviewRequest request, IPreviewSink sink, CancellationToken cancellationToken = default)
    {
        await WaitForInitializationAsync(request.EncoderPath, cancellationToken).ConfigureAwait(false);
        return await RunCoreAsync(request, sink, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same as RunAsync, but frames are read as leases owned by the given scope.
    /// </summary>
    async Task<PreviewRunResult> IRawOwnedBackend.RunOwnedAsync(
        PreviewRequest request,
        IRawOwnedSink sink,
        RawOwnershipScope scope,
        CancellationToken cancellationToken)
    {
        await WaitForInitializationAsync(request.EncoderPath, cancellationToken).ConfigureAwait(false);
        return await RunCoreAsync(request, sink, cancellationToken, scope).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends <c>{"op":"run","id":N,"argv":[...]}</c> and reads the run to its END. When the token
    /// fires, <c>{"op":"cancel","id":N}</c> is sent and the run still ends normally at END; a server
    /// that does not end it within the cancel timeout is dropped and the caller sees the
    /// cancellation.
    /// </summary>
    private async Task<PreviewRunResult> RunCoreAsync(
        PreviewRequest request,
        IPreviewSink sink,
        CancellationToken cancellationToken,
        RawOwnershipScope? rawScope = null)
    {
        // Taken before the linked source exists, so a run still waiting for the gate is not
        // visible to abort or dispose.
        await _runGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        using var latest = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        try
        {
            lock (_sync)
            {
                ObjectDisposedException.ThrowIf(_disposed, this);
                // Published under the same lock as the disposed check, so dispose either sees this
                // run and cancels it, or this call throws ObjectDisposedException.
                _latest = latest;
            }
            var token = latest.Token;
            // May start a new process and complete its handshake, which counts toward the
            // cancellation and ready timeouts of this call only.
            var session = await GetSessionAsync(request.EncoderPath, sink, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var id = Interlocked.Increment(ref _nextId);
            var argv = CommandBuilder.BuildServer(request);
            // Null unless the session and request both support an output start; the result also
            // sets OutputStartApplied below.
            var outputStart = OutputStartMicroseconds(request, session.SupportsOutputStart, session.SupportsWindowSeek);
            // Registered before the run command is sent, so no standard error line tagged with
            // this id is missed.
            var log = session.RegisterLog(id);
            PreviewEnd end;
            try
            {
                if (PerfTrace.Enabled) PerfTrace.Write("server.run_send", new { correlation_id = request.CorrelationId, request_id = id, pid = session.Process.Id, output_start = outputStart });
                // output_start is sent only to a server whose READY offered it.
                await session.SendAsync<object>(outputStart is { } start
                    ? new { op = "run", id, argv, output_start = start }
                    : new { op = "run", id, argv }).ConfigureAwait(false);
                // Owned runs draw a fresh run id from the scope; plain runs use 0.
                var rawRunId = rawScope?.NewRunId() ?? 0;
                // The read runs on the thread pool because the protocol reader blocks; LastRead
                // lets a later stop wait for it.
                var read = Task.Run(() => ReadRequestAsync(session, id, request.CorrelationId, sink, token, rawScope, rawRunId));
                session.LastRead = read;
                // Cancelling the token sends a cancel command in the background and the run still
                // ends at END; disposing the registration after the read stops a late cancel for a
                // finished id.
                using (token.Register(() => ProcessSupport.Observe(Task.Run(() => CancelRunAsync(session, id, read)))))
                {
                    end = await read.ConfigureAwait(false);
                }
            }
            catch (Exception exception)
            {
                if (PerfTrace.Enabled) PerfTrace.Write("server.error", new { stage = "run", request_id = id, error = exception.ToString() });
                await DropSessionAsync(session).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // After the drop the stop has completed all open logs, so this returns what was
                // gathered rather than waiting for an END marker.
                var failedLog = await session.ReadLogAsync(log).ConfigureAwait(false);
                throw new PreviewBackendException(EncoderErrorDetails.Append(CoreText.ServerRequestFailed, failedLog), failedLog, exception);
            }
            // The log completes when standard error shows this id's END marker or ends, bounded by
            // the stop timeout.
            var text = await session.ReadLogAsync(log).ConfigureAwait(false);
            session.CompletedRequests++;
            // The count includes this run, so the restart policy sees 1 after the first completed
            // request.
            if (_restartPolicy.ShouldRestart(session.CompletedRequests, end.Rc))
            {
                await DropSessionAsync(session).ConfigureAwait(false);
            }
            // IsCancelled is true also when abort or dispose cancelled the linked source, not only
            // the caller's token.
            return new PreviewRunResult(end.Rc, text, token.IsCancellationRequested)
            {
                OutputStartApplied = outputStart is not null
            };
        }
        finally
        {
            lock (_sync)
            {
                // Cleared only if still this run's source, so a later run's source is left alone.
                if (ReferenceEquals(_latest, latest)) _latest = null;
            }
            _runGate.Release();
        }
    }

    /// <summary>
    /// Sends a cancel command and gives the read the cancel timeout to reach END. If either step
    /// fails or times out while the read is still open, the session is dropped.
    /// </summary>
    private async Task CancelRunAsync(Session session, long id, Task read)
    {
        if (PerfTrace.Enabled) PerfTrace.Write("server.cancel", new { request_id = id, pid = session.Process.Id });
        try
        {
            await session.SendAsync(new { op = "cancel", id }, _cancelTimeout).ConfigureAwait(false);
            await read.WaitAsync(_cancelTimeout, _timeProvider).ConfigureAwait(false);
            return;
        }
        catch (Exception) when (read.IsCompleted)
        {
            return;
        }
        catch (Exception exception)
        {
            if (PerfTrace.Enabled) PerfTrace.Write("server.cancel_failed", new { request_id = id, error = exception.Message });
        }
        // Stopping the process ends the read at end of stream.
        await DropSessionAsync(session).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads events until this request's END and returns it. Headers and frames are passed to the
    /// sink only while the token has not fired; afterwards they are still read and discarded so the
    /// stream reaches END. Reaching the end of the stream first throws EndOfStreamException.
    /// </summary>
    private static async Task<PreviewEnd> ReadRequestAsync(
        Session session,
        long id,
        long correlationId,
        IPreviewSink sink,
        CancellationToken token,
        RawOwnershipScope? rawScope = null,
        long rawRunId = 0)
    {
        var hasBegun = false;
        var frames = 0;
        long bytes = 0;
        double? firstFrameMs = null, lastFrameMs = null;
        var readStart = PerfTrace.Enabled ? Stopwatch.GetTimestamp() : 0;
        while (true)
        {
            // The read gate is skipped once cancelled, so the remaining events are drained without
            // waiting on the sink.
            if (!token.IsCancellationRequested)
            {
                try
                {
                    await PreviewReadGate.WaitAsync(sink, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Cancellation still waits for protocol EOF.
                    await Task.Yield();
                }
            }
            var readStarted = PerfTrace.Enabled ? Stopwatch.GetTimestamp() : 0;
            // A frame lease is released after its event is handled, including when the frame is
            // discarded during cancellation or an exception leaves the switch.
            RawFrameLease? rawFrame = null;
            try
            {
                var @event = rawScope is null
                    ? session.Reader.ReadEvent()
                    : session.Reader.ReadOwnedEvent(rawScope, rawRunId, out rawFrame);
                if (PerfTrace.Enabled) PerfTrace.Write("server.read", new { correlation_id = correlationId, request_id = id, @event = @event?.GetType().Name ?? "EOF", pts = (@event as PreviewFrame)?.Frame.Xts, elapsed_ms = Stopwatch.GetElapsedTime(readStarted).TotalMilliseconds });
                if (@event is null) break;
                switch (@event)
                {
                    // BEGIN is accepted once and only with this request's id; a second BEGIN or a
                    // foreign id falls to the default case.
                    case PreviewBegin beginEvent when !hasBegun && beginEvent.Id == id:
                        if (PerfTrace.Enabled) PerfTrace.Write("server.begin", new { correlation_id = correlationId, request_id = id });
                        hasBegun = true;
                        break;
                    // Headers and frames before BEGIN also fall to the default case and are
                    // protocol errors.
                    case PreviewHeader header when hasBegun:
                        if (PerfTrace.Enabled) PerfTrace.Write("server.header", new { correlation_id = correlationId, request_id = id, width = header.Header.Width, height = header.Header.Height, fps = header.Header.Fps, bytes = header.Header.FrameBytes });
                        if (!token.IsCancellationRequested) sink.OnHeader(header.Header);
                        break;
                    case PreviewFrame frame when hasBegun:
                    {
                        // The counters and timings are kept only while tracing, so the END trace
                        // reports zero frames when tracing was enabled mid-run.
                        if (PerfTrace.Enabled)
                        {
                            frames++;
                            bytes += frame.Frame.RawByteLength;
                            lastFrameMs = Stopwatch.GetElapsedTime(readStart).TotalMilliseconds;
                            PerfTrace.Write("server.frame", new { correlation_id = correlationId, request_id = id, index = frames - 1, pts = frame.Frame.Xts, bytes = frame.Frame.RawPixels.Length, read_elapsed_ms = lastFrameMs });
                            if (firstFrameMs is null) { firstFrameMs = lastFrameMs; PerfTrace.Write("server.first_frame", new { correlation_id = correlationId, request_id = id, pts = frame.Frame.Xts, elapsed_ms = firstFrameMs }); }
                        }
                        if (!token.IsCancellationRequested)
                        {
                            var sinkStarted = PerfTrace.Enabled ? Stopwatch.GetTimestamp() : 0;
                            sink.OnFrame(frame.Frame);
                            if (PerfTrace.Enabled) PerfTrace.Write("server.sink_frame", new { correlation_id = correlationId, request_id = id, pts = frame.Frame.Xts, elapsed_ms = Stopwatch.GetElapsedTime(sinkStarted).TotalMilliseconds });
                        }
                        break;
                    }
                    // An END that arrives before BEGIN, or that carries another id, is a protocol
                    // error.
                    case PreviewEnd end when hasBegun && end.Id == id:
                        if (PerfTrace.Enabled) PerfTrace.Write("server.end", new { correlation_id = correlationId, request_id = id, rc = end.Rc, frames, bytes, first_frame_ms = firstFrameMs, last_frame_ms = lastFrameMs, elapsed_ms = Stopwatch.GetElapsedTime(readStart).TotalMilliseconds, cancelled = token.IsCancellationRequested });
                        return end;
                    default:
                        throw new PreviewProtocolException(CoreText.ServerEventMismatch);
                }
            }
            finally
            {
                rawFrame?.Dispose();
            }
        }
        throw new EndOfStreamException(CoreText.EncoderExitedBeforeEnd);
    }

    /// <summary>
    /// Reuses the live session when its path matches ordinally and its process is still running.
    /// Otherwise it starts a process and waits up to the ready timeout for a READY event with
    /// version "1". Handshake failures drop the new session and raise
    /// PreviewServerNotSupportedException carrying the captured startup output.
    /// </summary>
    private async Task<Session> GetSessionAsync(string path, IPreviewSink? sink, CancellationToken token)
    {
        Session? session;
        lock (_sync) session = _session;
        if (session is not null && (session.Path != path || session.Process.HasExited))
        {
            await DropSessionAsync(session).ConfigureAwait(false);
            session = null;
        }
        if (session is not null)
        {
            // A reused session now reports output progress to the new sink.
            session.Sink = sink;
            return session;
        }

        if (PerfTrace.Enabled) PerfTrace.Write("server.process_start", new { path });
        // Published before the handshake so abort and dispose can find and stop a process that is
        // still starting.
        session = new Session(path, _startProcess(path), _timeProvider, _stopTimeout) { Sink = sink };
        lock (_sync) _session = session;
        var readyRead = Task.Run(session.Reader.ReadEvent);
        session.LastRead = readyRead;
        try
        {
            // Any first event that is not READY becomes null through the cast and is rejected as
            // unsupported.
            var ready = await readyRead.WaitAsync(_readyTimeout, _timeProvider, token).ConfigureAwait(false) as PreviewReady;
            if (ready is null || !ready.Values.TryGetValue("version", out var version) || version != "1")
            {
                throw new PreviewServerNotSupportedException(CoreText.ServerReadyUnavailable);
            }
            // Stops recording startup standard error once the handshake has succeeded.
            session.CompleteHandshake();
            // Each feature flag is on only when READY sends exactly "1" for it; a missing key or
            // any other value turns it off.
            session.SupportsProbe = ready.Values.GetValueOrDefault("probe") == "1";
            session.SupportsWindowSeek = ready.Values.GetValueOrDefault("window_seek") == "1";
            session.SupportsOutputStart = ready.Values.GetValueOrDefault("output_start") == "1";
            if (PerfTrace.Enabled) PerfTrace.Write("server.ready", new { pid = session.Process.Id, window_seek = session.SupportsWindowSeek });
            return session;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            await DropSessionAsync(session).ConfigureAwait(false);
            throw;
        }
        catch (Exception exception)
        {
            if (PerfTrace.Enabled) PerfTrace.Write("server.error", new { stage = "handshake", error = exception.ToString() });
            await DropSessionAsync(session).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            var log = session.GetStartupLog();
            throw new PreviewServerNotSupportedException(
                EncoderErrorDetails.Append(CoreText.ServerHandshakeUnsupported, log),
                log,
                exception);
        }
    }

    /// <summary>
    /// Clears the live session only if it is still this one, then stops the process without a quit
    /// request. A stop that misses its deadline leaves its cleanup task for abort or dispose to
    /// join.
    /// </summary>
    private async Task DropSessionAsync(Session session, TimeSpan? timeout = null)
    {
        lock (_sync)
        {
            if (ReferenceEquals(_session, session)) _session = null;
        }
        var stopped = await session.StopAsync(timeout: timeout).ConfigureAwait(false);
        if (!stopped) lock (_sync) _pendingCleanup.Add(session.CleanupCompletion);
    }

    /// <summary>
    /// Prunes cleanup tasks that finished successfully, waits for the rest within the deadline's
    /// remaining time, and prunes again after a successful wait.
    /// </summary>
    private async Task<bool> JoinPendingCleanupAsync(CleanupDeadline deadline)
    {
        Task[] pending;
        lock (_sync)
        {
            _pendingCleanup.RemoveAll(task => task.IsCompletedSuccessfully);
            pending = [.. _pendingCleanup];
        }
        var joined = await ProcessSupport.JoinAsync(Task.WhenAll(pending), _timeProvider, deadline.Remaining, "server.pending_cleanup").ConfigureAwait(false);
        if (joined) lock (_sync) _pendingCleanup.RemoveAll(task => task.IsCompletedSuccessfully);
        return joined;
    }

    /// <summary>
    /// Cancels the current run and force-stops the current session under one stop-timeout deadline,
    /// then joins earlier unfinished cleanups. It throws TimeoutException if the cancel callbacks
    /// or the cleanups outlast that deadline. The backend is not marked disposed and can start a
    /// new session later.
    /// </summary>
    public async ValueTask AbortAsync()
    {
        var deadline = new CleanupDeadline(_timeProvider, _stopTimeout);
        CancellationTokenSource? latest;
        Session? session;
        lock (_sync)
        {
            latest = _latest;
            session = _session;
        }
        var cancelled = true;
        try
        {
            // CancelAsync runs the run's token callbacks, including the one that sends the cancel
            // command; the join bounds how long abort waits for them.
            if (latest is not null) cancelled = await ProcessSupport.JoinAsync(latest.CancelAsync(), _timeProvider, deadline.Remaining, "server.abort_cancel").ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Request cleanup may have raced with a completed abort.
        }
        // Uses the session captured above; a session started after that snapshot is left running.
        if (session is not null) await DropSessionAsync(session, deadline.Remaining).ConfigureAwait(false);
        var pendingJoined = await JoinPendingCleanupAsync(deadline).ConfigureAwait(false);
        if (!cancelled || !pendingJoined) throw new TimeoutException(CoreText.ServerStopTimedOut);
    }

    /// <summary>
    /// Marks the backend disposed and cancels a running warmup under the lock, then starts
    /// DisposeCoreAsync once; every caller awaits that same task.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        bool first;
        Task disposeTask;
        lock (_sync)
        {
            first = _disposeTask is null;
            _disposed = true;
            CancelInitializationCore();
            disposeTask = _disposeTask ??= Task.Run(DisposeCoreAsync);
        }
        try
        {
            await disposeTask.ConfigureAwait(false);
        }
        catch (TimeoutException) when (!first)
        {
            if (!await JoinPendingCleanupAsync(new CleanupDeadline(_timeProvider, _stopTimeout)).ConfigureAwait(false)) throw;
        }
    }

    /// <summary>
    /// Cancels the current run, waits for the run gate, then stops the session and joins earlier
    /// cleanups, all within one stop-timeout deadline. It throws TimeoutException if any of these
    /// steps did not finish in time.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        var deadline = new CleanupDeadline(_timeProvider, _stopTimeout);
        CancellationTokenSource? latest;
        Session? session;
        lock (_sync)
        {
            latest = _latest;
            session = _session;
        }
        var cancelled = true;
        try
        {
            if (latest is not null) cancelled = await ProcessSupport.JoinAsync(latest.CancelAsync(), _timeProvider, deadline.Remaining, "server.dispose_cancel").ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            // Request cleanup may have raced with a completed dispose.
        }
        // Waiting for the gate lets an in-flight request finish its cancellation first; because
        // _disposed is already set, later requests fail once they take the gate.
        var waitRun = _runGate.WaitAsync();
        var entered = await ProcessSupport.JoinAsync(waitRun, _timeProvider, deadline.Remaining, "server.run_gate").ConfigureAwait(false);
        if (entered) _runGate.Release();
        else ProcessSupport.Observe(waitRun.ContinueWith(task =>
        {
            if (task.IsCompletedSuccessfully) _runGate.Release();
        }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default));
        // Read again because a request may have replaced the session while dispose waited for the
        // gate.
        lock (_sync) session = _session ?? session;
        if (session is not null)
        {
            lock (_sync) if (ReferenceEquals(_session, session)) _session = null;
            // The stop is graceful only when the gate was taken, because only then is no request
            // using the session and a quit command can be sent.
            var stopped = await session.StopAsync(entered, deadline.Remaining).ConfigureAwait(false);
            if (!stopped) lock (_sync) _pendingCleanup.Add(session.CleanupCompletion);
        }
        var pendingJoined = await JoinPendingCleanupAsync(deadline).ConfigureAwait(false);
        if (!cancelled || !entered || !pendingJoined) throw new TimeoutException(CoreText.ServerCleanupTimedOut);
    }

    /// <summary>
    /// Starts warming up the server for an encoder path, or returns the existing task when the
    /// latest warmup targets the same path, even a finished one. A new path cancels the running
    /// warmup for the old one. The warmup is linked to the caller's token.
    /// </summary>
    public Task InitializeEncoderAsync(string encoderPath, CancellationToken cancellationToken = default)
    {
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (string.Equals(_initializingEncoder, encoderPath, StringComparison.Ordinal) && _initialization is not null) return _initialization;
            CancelInitializationCore();
            _initializingEncoder = encoderPath;
            var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _initializationCancellation = cancellation;
            return _initialization = InitializeCoreAsync(encoderPath, cancellation);
        }
    }

    /// <summary>
    /// Must be called under _sync; it does nothing once the warmup has finished.
    /// </summary>
    private void CancelInitializationCore()
    {
        var completion = _initialization;
        if (completion is null || completion.IsCompleted) return;
        try
        {
            _initializationCancellation?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // A stale initialization may still be retiring while its owner disposes.
        }
    }

    /// <summary>
    /// Waits only when the latest warmup targets the same path; the token cancels this wait but not
    /// the warmup itself.
    /// </summary>
    private async Task WaitForInitializationAsync(string encoderPath, CancellationToken token)
    {
        Task? initialization;
        lock (_sync) initialization = string.Equals(_initializingEncoder, encoderPath, StringComparison.Ordinal) ? _initialization : null;
        if (initialization is not null) await initialization.WaitAsync(token).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a tiny request through RunCoreAsync so the server process is started and its READY
    /// handshake done before real requests arrive. The session it creates stays live for later
    /// requests with the same path. Failures are only traced, so requests waiting on this task go
    /// ahead even when the warmup fails.
    /// </summary>
    private async Task InitializeCoreAsync(string encoder, CancellationTokenSource cancellation)
    {
        // Forces an asynchronous continuation, so none of the warmup runs on the caller's thread
        // while InitializeEncoderAsync still holds the lock.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        using (cancellation)
        {
            using var timeout = new CancellationTokenSource(_initializationTimeout, _timeProvider);
            // The warmup stops on an explicit cancel or when the initialization timeout elapses,
            // whichever comes first.
            using var execution = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, timeout.Token);
            var correlationId = Interlocked.Increment(ref _nextInitializationCorrelation);
            try
            {
                var input = await WarmupInput.Value.WaitAsync(execution.Token).ConfigureAwait(false);
                if (PerfTrace.Enabled) PerfTrace.Write("server.initialize.begin", new { encoder, correlation_id = correlationId });
                var result = await RunCoreAsync(
                    new PreviewRequest
                    {
                        CorrelationId = correlationId,
                        EncoderPath = encoder,
                        InputFile = input,
                        InputArgs = ["--y4m"],
                        Fps = 1,
                        TargetSeconds = 0,
                        PreMarginSeconds = 0,
                        PostMarginSeconds = 0
                    },
                    new InitializationSink(),
                    execution.Token).ConfigureAwait(false);
                if (PerfTrace.Enabled) PerfTrace.Write("server.initialize.end", new { encoder, correlation_id = correlationId, rc = result.ExitCode, cancelled = result.IsCancelled });
            }
            catch (Exception exception)
            {
                if (PerfTrace.Enabled) PerfTrace.Write("server.initialize.failed", new { encoder, correlation_id = correlationId, error = exception.Message });
            }
        }
    }

    /// <summary>
    /// Writes a one-frame 64x64 Y4M file in the shared temp folder and returns its path; a file
    /// that already exists with the expected length is reused. The content is a 47-byte header plus
    /// 4096 luma bytes and 2048 chroma bytes, 6191 bytes in all.
    /// </summary>
    private static async Task<string> CreateWarmupInputAsync()
    {
        var directory = Path.Combine(Path.GetTempPath(), "HWEncVppPreview");
        Directory.CreateDirectory(directory);
        var data = Encoding.ASCII.GetBytes("YUV4MPEG2 W64 H64 F30:1 Ip A1:1 C420jpeg\nFRAME\n");
        var path = Path.Combine(directory, "warmup-64x64.y4m");
        var content = new byte[data.Length + 64 * 64 * 3 / 2];
        data.CopyTo(content, 0);
        Array.Fill(content, (byte)16, data.Length, 64 * 64);
        Array.Fill(content, (byte)128, data.Length + 64 * 64, 32 * 32 * 2);
        // Only existence and length are checked, so any file of 6191 bytes at that path is taken
        // as valid.
        if (Valid(path, content)) return path;
        // Writing to a unique temporary name and then moving it over the target means the shared
        // path never holds a partly written file.
        var temporary = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, content).ConfigureAwait(false);
            try
            {
                File.Move(temporary, path, overwrite: true);
            }
            catch (IOException) when (Valid(path, content))
            {
            }
        }
        finally
        {
            // Removes the temporary file when the move did not happen, whether by success of
            // another writer or by an exception.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
        return path;
        static bool Valid(string candidate, byte[] expected) => File.Exists(candidate) && new FileInfo(candidate).Length == expected.Length;
    }

    /// <summary>
    /// Returns the output start time in microseconds, or null when the request, session or
    /// timestamps do not allow it. Example: origin 10 s, seek 4 s, warmup 1 s and 2 fps give a
    /// frame duration of 0.5 s and a drop margin of 0.75 s, so floor((10 + 4 + 1 - 0.75) *
    /// 1,000,000) = 14,250,000.
    /// </summary>
    internal static long? OutputStartMicroseconds(
        PreviewRequest request,
        bool supported,
        bool windowSeek)
    {
        var plan = CommandBuilder.Plan(request);
        var offset = plan.SeekSeconds ?? 0;
        if (request.DisableOutputStart ||
            !supported ||
            !windowSeek ||
            !request.Capabilities.TimestampPassthrough ||
            !request.TimestampOriginTrusted ||
            request.TimestampOriginSeconds is not { } origin ||
            PreviewClockMap.IsNearTimestampWrap(origin) ||
            offset <= 0 ||
            request.WarmupSeconds <= 0)
        {
            return null;
        }
        // A positive frame rate from the input format hint is preferred over the requested rate.
        var fps = request.InputFormatHint?.Fps is > 0 ? request.InputFormatHint.Fps : request.Fps;
        // An explicit output frame interval overrides the duration derived from the frame rate.
        var frameDuration = request.OutputFrameIntervalHint ?? (fps > 0 ? 1 / fps : 0);
        if (!double.IsFinite(frameDuration) || frameDuration <= 0) return null;
        var dropBeforeFirst = frameDuration * 1.5;
        // The margin of one and a half frames must fit inside the warmup; otherwise no output
        // start is sent.
        if (dropBeforeFirst >= request.WarmupSeconds) return null;
        var value = Math.Floor((origin + offset + request.WarmupSeconds - dropBeforeFirst) * 1_000_000);
        // The product must be finite and inside the long range before the cast.
        return double.IsFinite(value) && value > long.MinValue && value < long.MaxValue
            ? (long)value
            : null;
    }

    /// <summary>
    /// Owns one server process. It holds the protocol reader over its standard output, a background
    /// task that splits standard error into startup and per-request logs, and a stop that runs only
    /// once.
    /// </summary>
    private sealed class Session
    {
        private const int StartupLogLines = 100;
        private const int StartupLogLineLength = 4096;
        private readonly Task _stderrTask;
        /// <summary>
        /// Created by the first StopAsync call; later calls return the same task.
        /// </summary>
        private Task<bool>? _stopTask;
        private Task<int>? _exitObservation;
        private readonly int _pid;
        private readonly TimeProvider _clock;
        private readonly TimeSpan _stopTimeout;
        /// <summary>
        /// Id from the last BEGIN marker seen on standard error; standard error lines are added to
        /// that request's log until its END marker.
        /// </summary>
        private long? _currentLog;
        private IPreviewSink? _sink;
        private readonly object _sync = new();
        private readonly SemaphoreSlim _writeGate = new(1, 1);
        private readonly Dictionary<long, RequestLog> _logs = new();
        /// <summary>
        /// Set to null once the handshake succeeds, which stops startup capture.
        /// </summary>
        private Queue<string>? _startupLog = new();
        /// <summary>
        /// Completed by a forced stop, which cuts short a graceful wait for the process to quit.
        /// </summary>
        private readonly TaskCompletionSource _forceStop = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Filled only by ProbeHistoryAsync, which runs under the backend's run gate.
        /// </summary>
        public Dictionary<string, bool> HistoryRequirements { get; } = new(StringComparer.Ordinal);
        // Torn down only after every work task has completed.
        public Task CleanupCompletion { get; private set; } = Task.CompletedTask;

        public Session(
            string path,
            IServerProcess process,
            TimeProvider clock,
            TimeSpan stopTimeout)
        {
            Path = path;
            Process = process;
            _pid = process.Id;
            _clock = clock;
            _stopTimeout = stopTimeout;
            // Each read from standard output notifies the sink set for the current request;
            // Volatile is used because the sink is swapped between requests.
            Reader = new PreviewProtocolReader(new ProgressReadStream(process.StandardOutput, () => Volatile.Read(ref _sink)?.OnOutput()));
            // Draining starts at construction so standard error written before or during the
            // handshake lands in the startup log.
            _stderrTask = DrainErrorAsync();
        }

        public IPreviewSink? Sink { set => Volatile.Write(ref _sink, value); }
        public bool SupportsProbe { get; set; }
        public bool SupportsWindowSeek { get; set; }
        public bool SupportsOutputStart { get; set; }
        public string Path { get; }
        public IServerProcess Process { get; }
        public PreviewProtocolReader Reader { get; }
        public Task? LastRead { get; set; }
        public int CompletedRequests { get; set; }

        /// <summary>
        /// Cached under the lock, so every caller shares one wait for the process to exit.
        /// </summary>
        public Task<int> ObserveExitAsync()
        {
            lock (_sync) return _exitObservation ??= ObserveCoreAsync();

            async Task<int> ObserveCoreAsync()
            {
                await Process.WaitForExitAsync().ConfigureAwait(false);
                return Process.ExitCode;
            }
        }

        public void CompleteHandshake()
        {
            lock (_sync) _startupLog = null;
        }

        /// <summary>
        /// Returns the empty string once the handshake is complete.
        /// </summary>
        public string GetStartupLog()
        {
            lock (_sync) return _startupLog is null ? "" : string.Join(Environment.NewLine, _startupLog);
        }

        /// <summary>
        /// The returned task completes with the request's standard error text; Dictionary.Add
        /// throws on a duplicate id.
        /// </summary>
        public Task<string> RegisterLog(long id)
        {
            lock (_sync)
            {
                var log = new RequestLog();
                _logs.Add(id, log);
                return log.Completion.Task;
            }
        }

        public void ForgetLog(long id)
        {
            lock (_sync) _logs.Remove(id);
        }

        /// <summary>
        /// Bounds the write by the given timeout, or by the stop timeout when none is given, and
        /// throws TimeoutException when it is exceeded.
        /// </summary>
        public async Task SendAsync<T>(T command, TimeSpan? timeout = null)
        {
            if (!await ProcessSupport.JoinAsync(
                SendCoreAsync(command), _clock, timeout ?? _stopTimeout, "server.send", _pid).ConfigureAwait(false))
            {
                throw new TimeoutException(CoreText.ServerCommandTimedOut);
            }
        }

        private async Task SendCoreAsync<T>(T command)
        {
            // Serializes writers, because a cancel or quit command can be sent while a run command
            // is still being written.
            await _writeGate.WaitAsync().ConfigureAwait(false);
            try
            {
                await Process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(command)).ConfigureAwait(false);
                await Process.StandardInput.FlushAsync().ConfigureAwait(false);
            }
            finally
            {
                _writeGate.Release();
            }
        }

        /// <summary>
        /// Returns the log text, or the standard-error-timeout message when the log does not
        /// complete within the stop timeout.
        /// </summary>
        public async Task<string> ReadLogAsync(Task<string> log)
        {
            return await ProcessSupport.JoinAsync(log, _clock, _stopTimeout, "server.log", _pid).ConfigureAwait(false)
                ? await log.ConfigureAwait(false)
                : CoreText.StandardErrorTimedOut;
        }

        /// <summary>
        /// Reads standard error line by line until it ends. Each line may go to the startup ring,
        /// to the log of the request opened by the last BEGIN marker, or to the only registered log
        /// when no BEGIN is open. When the stream ends, every open log is completed with what it
        /// holds.
        /// </summary>
        private async Task DrainErrorAsync()
        {
            try
            {
                while (await Process.StandardError.ReadLineAsync().ConfigureAwait(false) is { } line)
                {
                    lock (_sync)
                    {
                        if (_startupLog is not null)
                        {
                            _startupLog.Enqueue(line.Length <= StartupLogLineLength ? line : line[..StartupLogLineLength]);
                            // Keeps at most StartupLogLines entries by dropping the oldest.
                            if (_startupLog.Count > StartupLogLines) _startupLog.Dequeue();
                        }
                        if (ParseId(line, "RGYPREVIEW BEGIN id=") is { } begun) _currentLog = begun;
                        if (PerfTrace.Enabled) PerfTrace.Write("server.stderr", new { pid = _pid, activeEncoderId = _currentLog, line });
                        if (_currentLog is { } id && _logs.TryGetValue(id, out var log))
                        {
                            log.Text.AppendLine(line);
                            // The matching END marker completes and removes this request's log and
                            // closes the current id.
                            if (ParseId(line, "RGYPREVIEW END id=") == id)
                            {
                                log.Completion.TrySetResult(log.Text.ToString());
                                _logs.Remove(id);
                                _currentLog = null;
                            }
                        }
                        else if (_currentLog is null && _logs.Count == 1)
                        {
                            _logs.Values.Single().Text.AppendLine(line);
                        }
                    }
                }
            }
            finally
            {
                lock (_sync)
                {
                    foreach (var log in _logs.Values) log.Completion.TrySetResult(log.Text.ToString());
                    _logs.Clear();
                }
            }
        }

        /// <summary>
        /// Reads the number after the prefix up to the first space: the line "RGYPREVIEW BEGIN
        /// id=12 x" yields 12, while a different prefix or a non-numeric value yields null.
        /// </summary>
        private static long? ParseId(string line, string prefix)
        {
            if (!line.StartsWith(prefix, StringComparison.Ordinal)) return null;
            return long.TryParse(line[prefix.Length..].Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
        }

        /// <summary>
        /// The first call fixes whether the stop is graceful and its timeout. A later non-graceful
        /// call still sets the force flag, which cuts a graceful quit wait short.
        /// </summary>
        public Task<bool> StopAsync(bool graceful = false, TimeSpan? timeout = null)
        {
            if (!graceful) _forceStop.TrySetResult();
            lock (_sync) return _stopTask ??= Task.Run(() => StopCoreAsync(graceful, timeout ?? _stopTimeout));
        }

        /// <summary>
        /// In a graceful stop, sends quit and waits within part of the deadline for the process to
        /// exit or for a forced stop. It then reaps the process, waits for the last read and the
        /// standard error drain, and completes any open logs. It returns true only if all three
        /// finished in time.
        /// </summary>
        private async Task<bool> StopCoreAsync(bool graceful, TimeSpan timeout)
        {
            var deadline = new CleanupDeadline(_clock, timeout);
            int? pid = null;
            // Process.Id can throw once the process is gone; the traces then report a null pid.
            try { pid = Process.Id; }
            catch (InvalidOperationException) { }
            var exited = false;
            if (graceful && !_forceStop.Task.IsCompleted)
            {
                var quitDeadline = new CleanupDeadline(_clock, CleanupDeadline.Half(timeout));
                Trace("quit_begin");
                try
                {
                    await SendAsync(new { op = "quit" }, CleanupDeadline.Shorter(quitDeadline.Remaining, deadline.Remaining)).ConfigureAwait(false);
                    Trace("quit_sent");
                    var exit = Process.WaitForExitAsync();
                    if (await Task.WhenAny(exit, _forceStop.Task).WaitAsync(CleanupDeadline.Shorter(quitDeadline.Remaining, deadline.Remaining), _clock).ConfigureAwait(false) == exit)
                    {
                        await exit.ConfigureAwait(false);
                        exited = true;
                    }
                    else ProcessSupport.Observe(exit);
                }
                catch (TimeoutException)
                {
                    ProcessSupport.WarnTimeout("server.quit", pid);
                }
                catch (IOException) { }
                catch (InvalidOperationException) { }
            }
            Trace("reap_begin");
            // Runs when the graceful quit did not end the process, including every forced stop,
            // within what is left of the whole deadline.
            if (!exited) exited = await Process.ReapAsync(_clock, deadline.Remaining).ConfigureAwait(false);
            Trace("reap_end");
            Trace("read_begin");
            // The last read is the READY, probe or run read started for this session; none means
            // nothing to wait for.
            var read = LastRead ?? Task.CompletedTask;
            bool readDone;
            try { readDone = await ProcessSupport.JoinAsync(read, _clock, deadline.Remaining, "server.read", pid).ConfigureAwait(false); }
            catch { readDone = true; }
            Trace("read_end");
            Trace("stderr_begin");
            bool stderrJoined;
            try { stderrJoined = await ProcessSupport.JoinAsync(_stderrTask, _clock, deadline.Remaining, "server.stderr", pid).ConfigureAwait(false); }
            catch { stderrJoined = true; }
            Trace("stderr_end");
            lock (_sync)
            {
                foreach (var log in _logs.Values) log.Completion.TrySetResult(log.Text.ToString());
                _logs.Clear();
                // The process is disposed only after its read, standard error drain and exit
                // observation have all ended; that task is what the backend joins later.
                CleanupCompletion = ProcessSupport.DisposeAfterAsync(Process, read, _stderrTask, _exitObservation ?? Process.WaitForExitAsync());
            }
            var completed = exited && readDone && stderrJoined;
            Trace(completed ? "complete" : "incomplete");
            return completed;

            void Trace(string stage)
            {
                if (!PerfTrace.Enabled) return;
                PerfTrace.Write("server.stop.stage", new { stage, pid });
                PerfTrace.Flush();
            }
        }

        private sealed class RequestLog
        {
            public StringBuilder Text { get; } = new();
            public TaskCompletionSource<string> Completion { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        }
    }

    /// <summary>
    /// Ignores everything, so warmup output goes nowhere.
    /// </summary>
    private sealed class InitializationSink : IPreviewSink
    {
        public void OnHeader(Y4mHeader header) { }
        public void OnFrame(Y4mFrame frame) { }
        public void OnOutput() { }
    }
}
