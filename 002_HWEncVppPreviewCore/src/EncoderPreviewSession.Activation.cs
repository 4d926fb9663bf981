using System.Collections.Generic;

namespace HWEncVppPreview.Core;

public sealed partial class EncoderPreviewSession : IAsyncDisposable
{
    internal enum RequestKind { After, Before }
    internal enum NavigationOperation { Seek, Page, Frame }

    internal sealed partial class RequestContext
    {
        public RequestContext(long generation, PreviewRequest request, long started,
            RequestKind kind = RequestKind.After, CancellationTokenSource? beforeCancellation = null,
            long editEpoch = 0, int neighborDirection = 0)
        {
            Generation = generation; Request = request; Started = started; Kind = kind;
            EditEpoch = editEpoch; NeighborDirection = neighborDirection;
            BeforeCancellation = beforeCancellation;
        }
        public long Generation { get; }
        public PreviewRequest Request { get; }
        public long Started { get; }
        public RequestKind Kind { get; }
        public long EditEpoch { get; }
        public int NeighborDirection { get; }
        public CancellationTokenSource? BeforeCancellation { get; }
        public bool NeighborResolved { get; set; }
        public double? ResolvedTargetSeconds { get; set; }
        public PreviewSegmentSnapshot Segment
        {
            get { lock (_segmentSync) return _segment; }
            set => SetSegmentSharing(value);
        }

        public void SetSegmentSharing(PreviewSegmentSnapshot? value,
            RawSegmentHold? source = null)
        {
            // Publication and ownership are one Context transaction.  Workers may
            // read Context.Segment after the matching disposed-aware PostAsync,
            // but every worker/public/navigation transition publishes on this
            // same UI SynchronizationContext, so successive holders never overlap.
            RawSegmentHold? previous;
            lock (_segmentSync)
            {
                // A null value acquires nothing and clears both the snapshot and its raw hold.
                var acquired = value == null ? null :
                    AcquireRawSegment(value, value.Frames, _segmentRaw, source, "VmId0Window");
                previous = _segmentRaw;
                // The stored snapshot is rebuilt with the acquired hold's frames, so readers of
                // Segment only see frames that the current hold keeps alive.
                _segment = value == null ? null : value with { Frames = acquired!.Frames };
                _segmentRaw = acquired!;
            }
            // The previous hold is disposed outside the lock, after the swap, so a replacement
            // never drops frames the new value still shares.
            previous?.Dispose();
        }
        public RawSegmentHold AcquireIntervalHold(PreviewSegmentSnapshot segment,
            IReadOnlyList<Y4mFrame> frames, RawSegmentHold? current, string kind)
        {
            lock (_segmentSync)
                return AcquireRawSegment(segment, frames, current, _segmentRaw, kind);
        }

        public string Diagnostics { get; set; } = "";
    }

    private sealed record ReversePrefetchWait(long Generation, int Direction, Task Pending);

    private async Task RunActivationAsync(EncoderPreviewConfiguration configuration,
        CancellationTokenSource cancellation, bool validateRestoredTime, double seconds,
        long editEpoch, long generation, bool navigation, bool reverse,
        bool bypassCache, bool requirePhysicalRefetch, bool bypassDebounce)
    {
        try
        {
            _ = await _metadataTask.WaitAsync(cancellation.Token).ConfigureAwait(false);
            var capabilities = _capabilities;
            var info = await PrepareInputAsync(configuration, capabilities, _inputInfo,
                validateRestoredTime && seconds > 0d, cancellation.Token).ConfigureAwait(false);
            await PostAsync(() =>
            {
                // Work finished after disposal, an edit, or cancellation is dropped before it
                // touches UI state.
                if (IsDisposed || editEpoch != Volatile.Read(ref _editEpoch) || cancellation.IsCancellationRequested)
                    return;
                var releaseGeneration = generation;
                bool releaseNavigation = navigation;
                bool releaseReverse = reverse;
                var releaseSeconds = seconds;
                // A result from an older generation is kept only when the latest intent is
                // navigation; it is then retargeted to the newest generation, direction and
                // current time.
                if (!IsCurrent(generation))
                {
                    // Persistent activation is one external state transition, not
                    // one request per intermediate time: retarget the latest held
                    // navigation, discarding stale pairs without losing duration.
                    if (!_latestIntentNavigation) return;
                    releaseGeneration = Volatile.Read(ref _generation);
                    releaseNavigation = true;
                    releaseReverse = _latestIntentReverse;
                    releaseSeconds = CurrentSeconds;
                }
                ApplyInputInfo(info);
                // A restored time past the known duration restarts at zero; any other time is
                // clamped to the duration.
                if (HasDuration)
                    releaseSeconds = validateRestoredTime && !releaseNavigation && releaseSeconds > DurationSeconds
                        ? 0 : Math.Min(releaseSeconds, DurationSeconds);
                // Navigation state is owned by every later operation.  A time
                // restore may beat successful activation only in the current
                // navigation request; otherwise later navigation is authoritative.
                if (releaseGeneration == Volatile.Read(ref _generation))
                    SetTimeOnly(releaseSeconds);
                var prepared = CreateAfterRequest(configuration, info, capabilities,
                    releaseSeconds, releaseGeneration, releaseReverse,
                    _concurrentComparisonGeneration == releaseGeneration,
                    HasDuration ? DurationSeconds : null);
                _host.ShowInputInfo(info);
                // A pending neighbor step is carried over only when it belongs to the generation
                // being released.
                var pending = _pendingNeighbor?.Generation == releaseGeneration ? _pendingNeighbor : null;
                var context = new RequestContext(releaseGeneration, prepared, _clock.GetTimestamp(),
                    editEpoch: editEpoch, neighborDirection: pending?.Direction ?? 0);
                CheckBeforeInterval(prepared);
                RegisterContext(context);
                _host.Progress = PreviewProgress.Processing;
                // Interval snapshots are released before submission so the new request does not
                // share frames with the previous one.
                ReleaseIntervalSnapshotsForSubmission();
                SubmitAfter(prepared, bypassCache, requirePhysicalRefetch,
                    releaseNavigation, releaseReverse, pending?.Direction ?? 0, bypassDebounce);
                // Resolve the prior two Before rows only after PrepareInput has
                // reached server-active state; until then the old pipeline owns.
                if (prepared.AllowConcurrentBackground && prepared.VppArgs.Count > 0)
                    QueueConcurrentBefore(prepared, releaseGeneration);
                Track(ReleaseContextAsync(context));
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Only the listed exception types carry standard error output; any other failure shows
            // empty diagnostics.
            var diagnostics = error is InputProbeException probe ? probe.StandardError
                : error is InputProbeTimeoutException timeout ? timeout.StandardError
                : error is PreviewBackendException backend ? backend.StandardError
                : error is PreviewServerNotSupportedException unsupported ? unsupported.StandardError : "";
            await PostAsync(() =>
            {
                if (IsDisposed || editEpoch != Volatile.Read(ref _editEpoch) || cancellation.IsCancellationRequested)
                    return;
                if (!IsCurrent(generation) && !_latestIntentNavigation) return;
                _pendingNeighbor = null;
                // The failure is recorded against the newest generation, since a stale result may
                // have been retargeted to it.
                _lastFailedAfter = Volatile.Read(ref _generation);
                _host.ShowExceptionError(error.Message, diagnostics, error);
            }).ConfigureAwait(false);
        }
        finally
        {
            lock (_taskLock)
            {
                // The field is cleared only if it still refers to this run, so a newer
                // activation's source is left in place.
                if (ReferenceEquals(_preparationCancellation, cancellation))
                    _preparationCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    private async Task RunDurationProbeAsync(string encoder, string input,
        IReadOnlyList<string> inputArgs, long generation, DurationIdentity identity,
        CancellationTokenSource cancellation)
    {
        try
        {
            var duration = await _probe.ProbeDurationAsync(encoder, input, inputArgs,
                cancellation.Token, _capabilities).ConfigureAwait(false);
            await PostAsync(() =>
            {
                // Probe results are ignored when stale or empty, or when a duration is already
                // known, so the first accepted duration holds.
                if (IsDisposed || generation != _durationGeneration ||
                    identity != _durationAttempt || duration == null || HasDuration)
                    return;
                HasDuration = true;
                // The probed length is capped by the point where the input was actually seen to
                // end, when that is known.
                DurationSeconds = Math.Min(duration.Value.TotalSeconds,
                    _reachedInputEndSeconds ?? double.MaxValue);
                _host.ShowDuration(DurationSeconds);
                if (_inputInfo != null)
                    _inputInfo = _inputInfo with { Duration = TimeSpan.FromSeconds(DurationSeconds) };
                // VPP rendering and this non-VPP timestamp probe are independent
                // providers. Let the current render keep its own generation owner;
                // the next navigation consumes whichever request fact is newest.
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        catch { }
        finally
        {
            lock (_taskLock)
            {
                if (ReferenceEquals(_durationCancellation, cancellation))
                    _durationCancellation = null;
                cancellation.Dispose();
            }
        }
    }

    /// <summary>
    /// Reads --version and --help once per encoder and hands the metadata to the host. A failure
    /// leaves the capabilities empty and tells the host instead; the task never faults, so
    /// activation can always wait for it.
    /// </summary>
    private async Task<EncoderPreviewMetadata?> LoadMetadataAsync(string encoder, CancellationToken token)
    {
        try
        {
            var version = await _readText(encoder, "--version", token).ConfigureAwait(false);
            var help = await _readText(encoder, "--help", token).ConfigureAwait(false);
            var index = new HelpIndex(help);
            var metadata = new EncoderPreviewMetadata(version, help, index, CommandBuilder.CapabilitiesFromHelp(index));
            await PostAsync(() =>
            {
                // 読み込み中にエンコーダが変わった結果は捨てる。
                if (IsDisposed || _metadataEncoder != encoder) return;
                _capabilities = metadata.Capabilities;
                _host.ApplyMetadata(encoder, metadata);
                _host.MetadataReady();
            }).ConfigureAwait(false);
            return metadata;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { return null; }
        catch (Exception error)
        {
            await PostAsync(() =>
            {
                if (!IsDisposed && _metadataEncoder == encoder) _host.MetadataUnavailable(error.Message);
            }).ConfigureAwait(false);
            return null;
        }
    }

    /// <summary>
    /// Runs the encoder with one argument and returns its standard output. A timeout or
    /// cancellation kills the process within the help cleanup time; a nonzero exit fails.
    /// </summary>
    private async Task<string> ReadProcessTextAsync(string encoder, string argument, CancellationToken token)
    {
        using var process = ProcessSupport.Start(encoder, [argument], null);
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEndAsync(token);
        var error = process.StandardError.ReadToEndAsync(token);
        try
        {
            await Task.WhenAll(output, error, process.WaitForExitAsync(token))
                .WaitAsync(argument == "--help" ? _timeouts.CliHelp : _timeouts.Metadata, _clock, token)
                .ConfigureAwait(false);
        }
        catch
        {
            await ProcessSupport.ReapBoundedAsync(process, _clock, _timeouts.HelpCleanup).ConfigureAwait(false);
            throw;
        }
        if (process.ExitCode != 0)
            throw new IOException(EncoderErrorDetails.Append(CoreText.EncoderInfoFailed(process.ExitCode), await error));
        return await output;
    }

    /// <summary>
    /// Probes a new input through the controller and starts the encoder warm-up beside it. A
    /// restored time can only be checked against a duration, so one is read when the probe gave
    /// none.
    /// </summary>
    private async Task<InputInfo> PrepareInputAsync(EncoderPreviewConfiguration configuration,
        PreviewCapabilities capabilities, InputInfo? current, bool validateRestoredTime, CancellationToken token)
    {
        if (current is not null) return current;
        if (Volatile.Read(ref _encoderInitialization) is not { Completion.IsCompleted: false })
        {
            var initialization = new CancellationTokenSource();
            Volatile.Write(ref _encoderInitialization, new(initialization,
                Controller.InitializeEncoderAsync(configuration.Encoder, initialization.Token)));
        }
        var info = (await Controller.ProbeInputAsync(_probe, configuration.Encoder, configuration.Input,
            configuration.InputArgs, capabilities, token).ConfigureAwait(false))!;
        if (validateRestoredTime && info.Duration is null)
            info = info with
            {
                Duration = await _probe.ProbeDurationAsync(configuration.Encoder, configuration.Input,
                    configuration.InputArgs, token, capabilities).ConfigureAwait(false)
            };
        return info;
    }

    /// <summary>
    /// Publishes the input. A duration the probe did not give is read by the duration process,
    /// once per encoder, input and input arguments.
    /// </summary>
    private void ApplyInputInfo(InputInfo info)
    {
        _inputInfo = info;
        if (HasDuration) return;
        if (info.Duration is { } duration)
        {
            HasDuration = true;
            DurationSeconds = Math.Min(duration.TotalSeconds, _reachedInputEndSeconds ?? double.MaxValue);
            _host.ShowDuration(DurationSeconds);
            return;
        }
        var inputArgs = _host.GetInputArgs();
        var identity = new DurationIdentity(_host.EncoderPath, _host.InputPath, string.Join('\n', inputArgs));
        if (identity == _durationAttempt) return;
        CancelDuration();
        _durationAttempt = identity;
        var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        lock (_taskLock) _durationCancellation = cancellation;
        Track(RunDurationProbeAsync(identity.Encoder, identity.Input, inputArgs,
            Volatile.Read(ref _durationGeneration), identity, cancellation));
    }

    private void CancelDuration()
    {
        lock (_taskLock) _durationCancellation?.Cancel();
        Interlocked.Increment(ref _durationGeneration);
        _durationAttempt = null;
        _reachedInputEndSeconds = null;
    }

    /// <summary>
    /// A forward request asks for a continuous run, which the controller streams when the input
    /// has an absolute clock; a reverse one stays a finite window, as a stream only reads forward.
    /// </summary>
    private static PreviewRequest CreateAfterRequest(EncoderPreviewConfiguration configuration, InputInfo info,
        PreviewCapabilities capabilities, double seconds, long generation, bool reverse,
        bool allowConcurrentBackground, double? durationSeconds) => new()
    {
        CorrelationId = generation,
        EncoderPath = configuration.Encoder,
        InputFile = configuration.Input,
        InputArgs = configuration.InputArgs,
        VppArgs = configuration.VppArgs,
        TargetSeconds = seconds,
        Fps = info.Fps,
        Capabilities = capabilities,
        TimestampOriginSeconds = info.TimestampOriginSeconds,
        TimestampOriginTrusted = info.TimestampOriginTrusted,
        InputDurationSeconds = durationSeconds,
        AllowConcurrentBackground = allowConcurrentBackground,
        Continuous = !reverse && capabilities.TimestampPassthrough && info.TimestampOriginSeconds is not null
    };

    /// <summary>
    /// A required physical refetch bypasses the cache; going forward it may resume the active
    /// stream, whose frames are decoded physically anyway.
    /// </summary>
    private void SubmitAfter(PreviewRequest request, bool bypassCache, bool requirePhysicalRefetch,
        bool navigation, bool reverse, int neighborDirection, bool bypassDebounce)
    {
        if (PerfTrace.Enabled)
            PerfTrace.Write("vm.submit.after", new { request.CorrelationId, request.TargetSeconds, navigation, reverse, neighborDirection });
        Controller.Submit(request, bypassCache || requirePhysicalRefetch, bypassDebounce, navigation,
            reuseActiveStream: requirePhysicalRefetch && !reverse);
    }

    private Task? CancelEncoderInitialization()
    {
        if (Interlocked.Exchange(ref _encoderInitialization, null) is not { } current) return null;
        current.Cancellation.Cancel();
        return current.Completion;
    }

    internal void CancelEncoderInitializationTracked()
    {
        if (CancelEncoderInitialization() is { } cancelled) Track(cancelled);
    }

    /// <summary>
    /// The next activation reads the metadata again, even for the same encoder.
    /// </summary>
    internal void ClearMetadata()
    {
        _metadataEncoder = null;
        _capabilities = new();
    }

    internal void Track(Func<Task> work) => Track(work());

    private Task DisposeProbeAsync() => _borrowInputProbe ? Task.CompletedTask : _probe.DisposeAsync().AsTask();
}
