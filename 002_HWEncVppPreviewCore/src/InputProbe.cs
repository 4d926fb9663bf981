/*
 * Finds the properties of a video source by running the encoder on it, and caches what it finds.
 * ProbeAsync runs a short preview through a backend and builds an InputInfo from the Y4M header
 * and first frame. ProbeDurationAsync starts its own one-frame encoder process and reads a
 * duration from the debug log it writes to standard error. The two methods share a lock-guarded
 * pair of caches, so a duration found by either one can fill in the other's results. Disposal
 * cancels a shared lifetime token, stops any duration processes still running, and clears both
 * caches once each method's gate is free.
 */
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using System.Text.RegularExpressions;

using System.Threading.Channels;

namespace HWEncVppPreview.Core;

/// <summary>End-to-end immutable source properties. Probing a loaded VapourSynth script may
/// execute it and its imports exactly as an ordinary render product does.</summary>
public sealed class InputProbe : IAsyncDisposable
{
    /// <summary>
    /// Sink for a probe run: it keeps the last header it receives and the timestamp of the first
    /// frame, and calls stop on every frame so the run is cut short once a frame exists.
    /// </summary>
    private sealed class ProbeSink(Action stop) : IPreviewSink
    {
        public Y4mHeader? Header { get; private set; }
        public bool HasFrame { get; private set; }
        public double? FirstTimestamp { get; private set; }
        public void OnHeader(Y4mHeader header) => Header = header;
        public void OnFrame(Y4mFrame frame)
        {
            FirstTimestamp ??= frame.Xts;
            HasFrame = true;
            stop();
        }
        public void OnOutput() { }
    }
    /// <summary>
    /// Cache key with record value equality. Arguments are stored as a JSON string so that two
    /// equal argument lists give equal keys.
    /// </summary>
    private sealed record ProbeKey(
        string EncoderPath,
        string InputFile,
        string InputArgs,
        PreviewCapabilities? Capabilities = null);

    /// <summary>
    /// Used as PostMarginSeconds + 1 in the probe request. With TargetSeconds 0 and Fps 1, a
    /// post-margin of 299 gives the 300-frame bound.
    /// </summary>
    private const int ProbeFrameLimit = 300;
    private readonly Action<ProcessStartInfo>? _configureStartInfo;
    /// <summary>
    /// Lets a supplied factory replace a real encoder process in ProbeDurationAsync. Only the
    /// members the duration run uses are exposed.
    /// </summary>
    internal interface IDurationProcess : IDisposable
    {
        int Id { get; }
        Task WaitForExitAsync();
        Task DrainStandardOutputAsync();
        Task<string> ReadStandardErrorAsync();
        void Kill();
    }

    private sealed class DurationProcess(Process process) : IDurationProcess
    {
        private Process _process = process;
        public int Id => _process.Id;
        public Task WaitForExitAsync() => _process.WaitForExitAsync();
        /// <summary>
        /// Standard output carries raw frames that are not needed, but it is still read to the end
        /// so the pipe never fills and stalls the encoder.
        /// </summary>
        public Task DrainStandardOutputAsync() => _process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
        public Task<string> ReadStandardErrorAsync() => _process.StandardError.ReadToEndAsync();
        public void Kill() => ProcessSupport.Kill(_process);
        public void Dispose() => _process.Dispose();
    }

    /// <summary>
    /// When null, ProbeDurationAsync starts a real process through ProcessSupport.Start.
    /// </summary>
    private readonly Func<string, IEnumerable<string>, IDurationProcess>? _startDurationProcess;
    private readonly IPreviewBackend _backend;
    private readonly TimeSpan _stopTimeout;
    private readonly TimeProvider _clock;
    private readonly TimeSpan _timeout;
    private bool _disposed;
    private Task? _disposeTask;

    /// <summary>
    /// Takes the default timeouts and replaces only the input timeout, using the caller's value
    /// when it is given.
    /// </summary>
    public InputProbe(
        TimeProvider? timeProvider = null,
        TimeSpan? timeout = null,
        Action<ProcessStartInfo>? configureStartInfo = null)
        : this(
            PreviewTimeouts.Default with { Input = PreviewTimeouts.Finite(timeout, PreviewTimeouts.Default.Input, nameof(timeout), false) },
            timeProvider ?? TimeProvider.System,
            configureStartInfo)
    { }

    internal InputProbe(
        PreviewTimeouts timeouts,
        TimeProvider clock,
        Action<ProcessStartInfo>? configureStartInfo = null,
        IPreviewBackend? backend = null,
        Func<string, IEnumerable<string>, IDurationProcess>? startDurationProcess = null)
    {
        _clock = clock;
        // _timeout bounds each probe run, and _stopTimeout is the total budget for cleanup after a
        // timeout, a cancellation or disposal.
        _timeout = PreviewTimeouts.Validate(timeouts.Input, nameof(timeouts.Input), false);
        _stopTimeout = PreviewTimeouts.Validate(timeouts.InputCleanup, nameof(timeouts.InputCleanup), false);
        _backend = backend ?? new ServerBackend(timeouts, clock, configureStartInfo: configureStartInfo);
        _configureStartInfo = configureStartInfo;
        _startDurationProcess = startDurationProcess;
    }
    /// <summary>
    /// _sync guards both caches, _durationProcesses and _disposed. The two semaphores make each
    /// probe method run one call at a time, independently of each other.
    /// </summary>
    private readonly object _sync = new();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly SemaphoreSlim _durationGate = new(1, 1);
    private readonly Dictionary<ProbeKey, InputInfo> _cache = [];
    private readonly Dictionary<ProbeKey, TimeSpan?> _durationCache = [];
    /// <summary>
    /// Maps each running duration process to the task that finishes when the process exits and its
    /// pipes drain. Whoever removes an entry (the call itself or disposal) is the one that stops
    /// the process.
    /// </summary>
    private readonly Dictionary<IDurationProcess, Task> _durationProcesses = new();
    /// <summary>
    /// Cancelled by disposal. Every call links its token to this one, so disposal aborts work
    /// already in progress.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>Observes at most 300 source frames so arbitrarily long inputs remain bounded even
    /// without encoder duration metadata. A supplied script is executed whenever the cache misses.</summary>
    public async Task<InputInfo> ProbeAsync(
        string encoderPath,
        string inputFile,
        IReadOnlyList<string>? inputArgs = null,
        CancellationToken cancellationToken = default,
        PreviewCapabilities? capabilities = null,
        IPreviewBackend? borrowedBackend = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(encoderPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(inputFile);
        CancellationToken lifetime;
        // The disposed check and the token read happen under one lock, so a call never gets the
        // token of a lifetime that disposal has already begun to tear down.
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lifetime = _lifetime.Token;
        }
        var arguments = inputArgs?.ToArray() ?? [];
        var key = new ProbeKey(
            encoderPath,
            inputFile,
            JsonSerializer.Serialize(arguments),
            capabilities ?? new());
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime);
        await _gate.WaitAsync(cancellation.Token).ConfigureAwait(false);
        try
        {
            // The semaphore wait can succeed at the same moment cancellation arrives, so the token
            // is checked again before any cached or fresh work.
            cancellation.Token.ThrowIfCancellationRequested();
            lock (_sync)
                if (_cache.TryGetValue(key, out var cached))
                    return cached;

            // The input=debug log level makes the encoder write the source and Duration lines that
            // ParseDuration reads from standard error.
            var request = new PreviewRequest
            {
                EncoderPath = encoderPath,
                InputFile = inputFile,
                InputArgs = [.. arguments, "--log-level", "input=debug"],
                TargetSeconds = 0,
                PreMarginSeconds = 0,
                PostMarginSeconds = ProbeFrameLimit - 1,
                Fps = 1,
                Capabilities = capabilities ?? new()
            };
            using var stopAfterFrame = new CancellationTokenSource();
            using var execution = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token, stopAfterFrame.Token);
            // On the first frame the sink cancels stopAfterFrame, which ends the backend run
            // through the execution token. The wait below uses only the caller's and lifetime
            // tokens, so this deliberate stop still returns a result.
            var sink = new ProbeSink(() => stopAfterFrame.Cancel());
            var backend = borrowedBackend ?? _backend;
            var run = backend.RunAsync(request, sink, execution.Token);
            PreviewRunResult result;
            try
            {
                result = await run.WaitAsync(_timeout, _clock, cancellation.Token).ConfigureAwait(false);
            }
            catch (TimeoutException timeout)
            {
                // On timeout the run is stopped and its standard error, if any was collected, is
                // carried in the exception.
                throw new InputProbeTimeoutException(
                    CoreText.InputProbeTimedOut,
                    await StopProbeRunAsync(run, cancellation, backend).ConfigureAwait(false),
                    timeout);
            }
            catch (OperationCanceledException)
            {
                _ = await StopProbeRunAsync(run, cancellation, backend).ConfigureAwait(false);
                throw;
            }
            // A run can finish normally even though cancellation arrived, so both tokens are
            // checked again. This makes a cancelled or disposed call throw instead of caching a
            // partial result.
            cancellation.Token.ThrowIfCancellationRequested();
            lifetime.ThrowIfCancellationRequested();
            // A nonzero exit is tolerated once a frame has arrived, because the run is cut short
            // on purpose after that frame.
            if (!sink.HasFrame && result.ExitCode != 0)
                throw new InputProbeException(
                    EncoderErrorDetails.Append(CoreText.InputProbeEncoderExited(result.ExitCode), result.StandardError),
                    result.ExitCode,
                    result.StandardError);
            if (!sink.HasFrame || sink.Header is not { } header || header.Fps <= 0 || !double.IsFinite(header.Fps))
                throw new InputProbeException(CoreText.InputHeaderUnavailable, -1, result.StandardError);
            // A first-frame timestamp is kept only when timestamp passthrough was requested and
            // the value is finite. The last InputInfo argument is true only when such a timestamp
            // exists and is not near a timestamp wrap.
            double? firstTimestamp = (capabilities?.TimestampPassthrough ?? false)
                && sink.FirstTimestamp is { } value && double.IsFinite(value) ? value : null;
            var info = new InputInfo(
                header.Width,
                header.Height,
                header.FpsNum,
                header.FpsDen,
                header.SarNum,
                header.SarDen,
                header.Chroma,
                header.BitDepth,
                header.ColorSpaceTag,
                ParseDuration(result.StandardError, inputFile),
                firstTimestamp,
                firstTimestamp.HasValue && !PreviewClockMap.IsNearTimestampWrap(firstTimestamp.Value));
            lock (_sync)
            {
                // When the log gave no duration, a duration cached earlier by ProbeDurationAsync
                // for the same input is used instead. The lookup uses DurationKey, which ignores
                // every capability except the script-directory one.
                if (info.Duration is null && _durationCache.TryGetValue(DurationKey(key), out var cachedDuration))
                    info = info with { Duration = cachedDuration };
                // Add cannot meet an existing key here: the cache lookup above and this insert
                // both run while _gate is held, and disposal clears the cache only after taking
                // _gate.
                _cache.Add(key, info);
            }
            return info;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Reads encoder input metadata from a one-frame run. A parsed duration is also
    /// applied to cached probe results for the same <paramref name="inputFile"/>.</summary>
    public async Task<TimeSpan?> ProbeDurationAsync(
        string encoderPath,
        string inputFile,
        IReadOnlyList<string>? inputArgs = null,
        CancellationToken cancellationToken = default,
        PreviewCapabilities? capabilities = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(encoderPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(inputFile);
        CancellationToken lifetime;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            lifetime = _lifetime.Token;
        }
        var arguments = inputArgs?.ToArray() ?? [];
        // The key is reduced with DurationKey, so calls that differ only in other capabilities
        // share one duration result.
        var key = DurationKey(new ProbeKey(
            encoderPath,
            inputFile,
            JsonSerializer.Serialize(arguments),
            capabilities ?? new()));
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime);
        await _durationGate.WaitAsync(cancellation.Token).ConfigureAwait(false);
        try
        {
            cancellation.Token.ThrowIfCancellationRequested();
            lock (_sync)
            {
                // Prefers a non-null duration from any cached probe of the same encoder, file,
                // arguments and script-directory setting, whatever their other capabilities.
                if (_cache.FirstOrDefault(pair => SameInput(pair.Key, key) && pair.Value.Duration is not null).Value is
                    { } cachedProbe)
                    return cachedProbe.Duration;
                if (_durationCache.TryGetValue(key, out var cachedDuration)) return cachedDuration;
            }

            // The run decodes a single frame and writes raw output to standard output, which is
            // drained and discarded. The duration comes only from the debug log on standard error.
            var metadataRunArguments = new[]
                {
                "-i", inputFile, "--log-level", "input=debug", "--frames", "1",
                "-c", "raw", "-o", "-"
            };
            var processArguments = CommandBuilder.BuildReaderArguments(
                    inputFile,
                    arguments,
                    capabilities ?? new(),
                    false).Concat(arguments).Concat(metadataRunArguments);
            IDurationProcess? process = null;
            var processId = 0;
            Task<string>? stderrTask = null;
            var completion = Task.CompletedTask;
            var registration = default(CancellationTokenRegistration);
            // Created on the first CleanupRemaining call, so the cleanup budget starts when
            // cleanup begins and is shared by every cleanup step after that.
            CleanupDeadline? cleanup = null;

            TimeSpan CleanupRemaining() => (cleanup ??= new(_clock, _stopTimeout)).Remaining;

            // Removes the process from _durationProcesses and stops it only when the entry was
            // still there. If disposal already took it, disposal stops it, and a second call here
            // finds nothing.
            async Task JoinProcessCompletionAsync()
            {
                if (process is null) return;
                Task? pending;
                lock (_sync)
                    _durationProcesses.Remove(process, out pending);
                if (pending is not null)
                    await StopDurationProcessAsync(process, pending, CleanupRemaining()).ConfigureAwait(false);
            }

            try
            {
                // Checking cancellation, starting the process and registering it all happen inside
                // one _sync section. DisposeCoreAsync takes its snapshot under the same lock, so
                // it sees either no process or a registered one together with its completion task.
                lock (_sync)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    process = _startDurationProcess is null
                        ? new DurationProcess(ProcessSupport.Start(encoderPath, processArguments, _configureStartInfo))
                        : _startDurationProcess(encoderPath, processArguments);
                    processId = process.Id;
                    var readers = new List<Task>();
                    try
                    {
                        readers.Add(process.WaitForExitAsync());
                        readers.Add(process.DrainStandardOutputAsync());
                        stderrTask = process.ReadStandardErrorAsync();
                        readers.Add(stderrTask);
                    }
                    finally
                    {
                        // This runs even if starting a reader throws, so the process is still
                        // registered for stopping with whatever readers did start.
                        completion = Task.WhenAll(readers);
                        _durationProcesses.Add(process, completion);
                    }
                }
                // Cancellation kills the process on the thread pool, so the thread that cancels is
                // not held by the kill.
                registration = cancellation.Token.Register(() => ProcessSupport.Observe(
                    Task.Run(process!.Kill)));
                try
                {
                    await completion.WaitAsync(_timeout, _clock, cancellation.Token).ConfigureAwait(false);
                }
                catch (TimeoutException timeout)
                {
                    // Cancelling first fires the kill registration. The process is then stopped
                    // and its pipes are joined within the cleanup budget before the timeout is
                    // reported. Standard error is attached only when it finished reading.
                    await ProcessSupport.JoinAsync(
                        cancellation.CancelAsync(),
                        _clock,
                        CleanupRemaining(),
                        "probe.duration_cancel",
                        processId).ConfigureAwait(false);
                    await JoinProcessCompletionAsync().ConfigureAwait(false);
                    await ProcessSupport.JoinAsync(
                        completion,
                        _clock,
                        CleanupRemaining(),
                        "probe.duration_timeout",
                        processId).ConfigureAwait(false);
                    throw new InputProbeTimeoutException(
                        CoreText.InputDurationTimedOut,
                        stderrTask!.IsCompletedSuccessfully ? stderrTask.Result : string.Empty,
                        timeout);
                }
                cancellation.Token.ThrowIfCancellationRequested();
                // completion includes stderrTask, so this await does not wait again.
                var standardError = await stderrTask!.ConfigureAwait(false);
                var parsedDuration = ParseDuration(standardError, inputFile);
                lock (_sync)
                {
                    // A null result is cached as well, so an input with no readable duration is
                    // not run again. A parsed value is copied into every cached probe of the same
                    // input.
                    _durationCache.Add(key, parsedDuration);
                    if (parsedDuration is not null)
                        foreach (var matching in _cache.Keys.Where(candidate => SameInput(candidate, key)).ToArray())
                            _cache[matching] = _cache[matching] with { Duration = parsedDuration };
                }
                return parsedDuration;
            }
            finally
            {
                // The kill registration is disposed before the final join, so a late cancellation
                // does not start another kill while the process is being stopped.
                registration.Dispose();
                await JoinProcessCompletionAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            _durationGate.Release();
        }
    }

    public static TimeSpan? ParseDuration(string standardError, string? inputFile = null)
    {
        ArgumentNullException.ThrowIfNull(standardError);
        // Strips ANSI CSI escape sequences, so coloured log output still matches the line patterns
        // below.
        var text = Regex.Replace(standardError, @"\x1B\[[0-?]*[ -/]*[@-~]", string.Empty);
        var headers = Regex.Matches(
            text,
            @"^[^\r\n]*?\bsource:[ \t]*(?<frames>[0-9]+)[ \t]+frames,[ \t]*(?<num>[0-9]+)/(?<den>[0-9]+)[ \t]+fps[ \t]*\r?$",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        // The last source line wins. Seconds are frames × den / num, worked out in ticks with
        // BigInteger so nothing overflows, and rounded half up. For example, 300 frames at
        // 30000/1001 fps gives 300 × 1001 × 10,000,000 / 30000 = 100,100,000 ticks, which is 10.01
        // s. A result above TimeSpan.MaxValue falls through to the Duration search.
        if (headers.Count > 0)
        {
            var header = headers[^1];
            if (long.TryParse(header.Groups["frames"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var frames)
                && frames > 0
                && long.TryParse(header.Groups["num"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var num)
                && num > 0
                && long.TryParse(header.Groups["den"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var den)
                && den > 0)
            {
                var product = new System.Numerics.BigInteger(frames)
                    * new System.Numerics.BigInteger(den) * 10_000_000L;
                var ticks = System.Numerics.BigInteger.DivRem(
                    product, num, out var remainder);
                if (remainder * 2 >= num)
                    ticks++;
                if (ticks <= TimeSpan.MaxValue.Ticks)
                    return TimeSpan.FromTicks((long)ticks);
            }
        }
        // When the log names inputs, the search is limited to the block after the last Input line
        // whose path equals inputFile: from the end of that line to the next Input line. If none
        // of the named inputs matches, no duration is returned. If the log has no Input lines, the
        // whole text is searched.
        if (inputFile is not null)
        {
            var inputs = Regex.Matches(
                text,
                @"^Input #[0-9]+,[^\r\n]*?from '(?<input>[^\r\n]*)':\r?$",
                RegexOptions.Multiline | RegexOptions.CultureInvariant);
            if (inputs.Count > 0)
            {
                var selected = -1;
                var comparison = OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal;
                for (var index = 0; index < inputs.Count; index++)
                    if (inputs[index].Groups["input"].Value.Equals(inputFile, comparison))
                        selected = index;

                if (selected < 0)
                    return null;
                var start = inputs[selected].Index + inputs[selected].Length;
                var end = selected + 1 < inputs.Count ? inputs[selected + 1].Index : text.Length;
                text = text[start..end];
            }
        }
        // Only the first Duration line in the selected text is used, and its value runs up to the
        // first comma.
        var match = Regex.Match(
            text,
            @"^[ \t]*Duration:[ \t]*(?<value>[^,\r\n]*)",
            RegexOptions.Multiline | RegexOptions.CultureInvariant);
        if (!match.Success) return null;

        var value = match.Groups["value"].Value.Trim();
        var time = Regex.Match(
            value,
            @"^(?<hours>[0-9]+):(?<minutes>[0-9]{2}):(?<seconds>[0-9]{2})(?:\.(?<fraction>[0-9]{1,7}))?$",
            RegexOptions.CultureInvariant);
        // The value must be H+:MM:SS with an optional fraction of up to 7 digits. Anything else,
        // such as a non-numeric value, gives null.
        if (!time.Success
            || !long.TryParse(time.Groups["hours"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var hours)
            || !int.TryParse(time.Groups["minutes"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minutes)
            || minutes >= 60
            || !int.TryParse(time.Groups["seconds"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            || seconds >= 60) return null;
        // Padding the fraction to 7 digits turns it into ticks. For example, ".5" becomes
        // 5,000,000 ticks (0.5 s). An absent fraction pads to 0, so "01:02:03" becomes
        // 36,000,000,000 + 1,200,000,000 + 30,000,000 ticks.
        var fraction = int.Parse(time.Groups["fraction"].Value.PadRight(7, '0'), NumberStyles.None, CultureInfo.InvariantCulture);
        try
        {
            // Hours can be any length, so the sum is checked and an overflow gives null.
            return TimeSpan.FromTicks(checked(hours * 36_000_000_000 + minutes * 600_000_000L + seconds * 10_000_000L + fraction));
        }
        catch (OverflowException)
        {
            return null;
        }
    }

    /// <summary>
    /// Can be called more than once; every call returns the same task. Setting _disposed under
    /// _sync makes new probe calls throw from this point on.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (_sync)
        {
            if (_disposeTask is not null)
                return new(_disposeTask);
            _disposed = true;
            return new(_disposeTask = DisposeCoreAsync());
        }
    }

    private async Task DisposeCoreAsync()
    {
        // Yields at once, so the rest of the cleanup does not run inside the lock held by
        // DisposeAsync.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
        // One deadline covers all of the stages. Each stage is joined against the time left, and a
        // failure is only traced, so disposal itself does not throw.
        var deadline = new CleanupDeadline(_clock, _stopTimeout);
        var lifetimeCancel = _lifetime.CancelAsync();
        var backendDispose = Task.Run(async () => await _backend.DisposeAsync().ConfigureAwait(false));
        KeyValuePair<IDurationProcess, Task>[] active;
        lock (_sync)
        {
            active = [.. _durationProcesses];
            _durationProcesses.Clear();
        }
        var reaps = active.Select(pair => StopDurationProcessAsync(pair.Key, pair.Value, deadline.Remaining)).ToArray();
        await JoinIgnoringFailureAsync(lifetimeCancel, deadline, "probe.cancel").ConfigureAwait(false);
        await JoinIgnoringFailureAsync(backendDispose, deadline, "probe.backend_dispose").ConfigureAwait(false);
        await JoinIgnoringFailureAsync(Task.WhenAll(reaps), deadline, "probe.duration_reap").ConfigureAwait(false);
        // Each cache is cleared only after its gate is taken, so a call already in progress
        // finishes or cancels before its cache is emptied.
        var probeGate = ClearAfterGateAsync(_gate, () => _cache.Clear());
        var durationGate = ClearAfterGateAsync(_durationGate, () => _durationCache.Clear());
        await JoinIgnoringFailureAsync(probeGate, deadline, "probe.image_gate").ConfigureAwait(false);
        await JoinIgnoringFailureAsync(durationGate, deadline, "probe.duration_gate").ConfigureAwait(false);
        var tasks = Task.WhenAll([lifetimeCancel, backendDispose, probeGate, durationGate, .. reaps]);
        ProcessSupport.Observe(tasks);
        // The lifetime source is disposed only after every stage has finished, because calls still
        // running hold tokens linked to it.
        if (tasks.IsCompleted) _lifetime.Dispose();
        else ProcessSupport.Observe(tasks.ContinueWith(
            _ => _lifetime.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default));
    }

    /// <summary>
    /// Kills the process and then waits for its exit and pipe readers, all within the given
    /// timeout.
    /// </summary>
    private async Task StopDurationProcessAsync(
        IDurationProcess process,
        Task completion,
        TimeSpan timeout)
    {
        var deadline = new CleanupDeadline(_clock, timeout);
        var id = process.Id;
        var kill = Task.Run(process.Kill);
        var complete = false;
        try
        {
            if (await ProcessSupport.JoinAsync(
                    kill,
                    _clock,
                    deadline.Remaining,
                    "probe.duration_kill",
                    id).ConfigureAwait(false))
            {
                // This join runs only when the kill finished in time. If a reader faulted, the
                // process still counts as complete when the completion task has finished.
                try
                {
                    complete = await ProcessSupport.JoinAsync(
                        completion,
                        _clock,
                        deadline.Remaining,
                        "probe.duration_pipes",
                        id).ConfigureAwait(false);
                }
                catch
                {
                    complete = completion.IsCompleted;
                }
            }
        }
        finally
        {
            // A process that did not finish is handed to ProcessSupport.DisposeAfter together with
            // the kill and completion tasks, rather than being disposed while they may still use
            // it.
            if (complete) process.Dispose();
            else ProcessSupport.DisposeAfter(process, [kill, completion]);
        }
    }

    private async Task ClearAfterGateAsync(SemaphoreSlim gate, Action clear)
    {
        // The wait takes no token, so it queues behind any call that still holds the gate. The
        // gate is then released, so later waiters are not left blocked.
        await gate.WaitAsync().ConfigureAwait(false);
        try { lock (_sync) clear(); }
        finally { gate.Release(); }
    }

    private async Task JoinIgnoringFailureAsync(
        Task task,
        CleanupDeadline deadline,
        string stage)
    {
        try
        {
            await ProcessSupport.JoinAsync(
                task,
                _clock,
                deadline.Remaining,
                stage).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            Trace.TraceWarning("Input probe shutdown failure ({0}): {1}", stage, exception.Message);
        }
    }

    /// <summary>
    /// Cancelling the linked source also cancels the run's execution token. The backend is then
    /// aborted and the run is joined, all within one cleanup deadline. Standard error is returned
    /// only from a run that completed successfully.
    /// </summary>
    private async Task<string> StopProbeRunAsync(
        Task<PreviewRunResult> run,
        CancellationTokenSource cancellation,
        IPreviewBackend backend)
    {
        var deadline = new CleanupDeadline(_clock, _stopTimeout);
        await JoinIgnoringFailureAsync(
            cancellation.CancelAsync(),
            deadline,
            "probe.run_cancel").ConfigureAwait(false);
        var abort = Task.Run(async () => await backend.AbortAsync().ConfigureAwait(false));
        await JoinIgnoringFailureAsync(abort, deadline, "probe.run_abort").ConfigureAwait(false);
        await JoinIgnoringFailureAsync(run, deadline, "probe.run_join").ConfigureAwait(false);
        return run.IsCompletedSuccessfully ? run.Result.StandardError : string.Empty;
    }

    /// <summary>
    /// Keeps encoder, file and arguments but drops every capability except VpyAssumeScriptDir.
    /// Duration results are therefore shared across probes that differ only in other capabilities.
    /// </summary>
    private static ProbeKey DurationKey(ProbeKey key) => key with
    {
        Capabilities = new PreviewCapabilities(
            VpyAssumeScriptDir: key.Capabilities?.VpyAssumeScriptDir ?? false)
    };

    private static bool SameInput(ProbeKey a, ProbeKey b) => DurationKey(a) == DurationKey(b);
}
