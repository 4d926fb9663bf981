/*
 * Submits requests to PreviewController against the StandIn encoder on a generated 300-frame Y4M
 * and records what its events deliver: copied frame bytes with timestamps, completions, failures
 * and segment ids. Each test submits, waits up to 60 s for the controller to go idle, then checks
 * the records. The cases cover a filtered finite request, a cache hit, an unfiltered background
 * request, a continuous stream moved to a second position, and an encoder refusal.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

/// <summary>
/// Previews through PreviewController as the program builds it (raw ownership scope, its own
/// foreground and background ServerBackend) against the encoder stand-in.
/// </summary>
public sealed class PreviewControllerTests : IAsyncLifetime
{
    private static readonly TimeSpan Generous = TimeSpan.FromSeconds(60);
    private readonly string _input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 300);
    private readonly PreviewController _controller;
    private readonly List<(double? Xts, byte[] Bytes)> _frames = [];
    private readonly List<PreviewCompletion> _completions = [];
    private readonly List<PreviewFailure> _failures = [];
    /// <summary>
    /// A set, so repeated updates of one segment count once; the continuous test relies on this.
    /// </summary>
    private readonly HashSet<long> _segments = [];

    public PreviewControllerTests()
    {
        // Ready, Probe, Cancel and Watchdog are raised to 60 s, and the debounce is zero.
        var timeouts = PreviewTimeouts.Default with { Ready = Generous, Probe = Generous, Cancel = Generous, Watchdog = Generous };
        _controller = new(timeouts, TimeProvider.System, debounce: TimeSpan.Zero,
            ownershipScope: new RawOwnershipScope(new RawBufferPool(1L << 30, 64L << 20)));
        // Owned envelopes live only during the call, so the frame bytes are copied there.
        _controller.OwnedFrameReady += owned => _frames.Add((owned.FrameReady!.Frame.Xts, owned.FrameReady.Frame.RawPixels.ToArray()));
        _controller.OwnedCompleted += owned => _completions.Add(owned.Completed!);
        _controller.OwnedSegmentUpdated += owned => _segments.Add(owned.SegmentUpdated!.Segment.SegmentId);
        _controller.Failed += _failures.Add;
    }

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync() => await _controller.DisposeAsync();

    /// <summary>
    /// Every request uses the same input at 30 fps with timestamp passthrough and origin 0, so a
    /// target of t seconds is frame 30·t.
    /// </summary>
    private PreviewRequest Request(double target, params string[] vpp) => new()
    {
        EncoderPath = StandIn.Executable,
        InputFile = _input,
        InputArgs = ["--y4m"],
        Fps = 30,
        TargetSeconds = target,
        Capabilities = new(TimestampPassthrough: true),
        TimestampOriginSeconds = 0,
        VppArgs = vpp,
    };

    /// <summary>
    /// WaitAsync throws TimeoutException if the controller is not idle within 60 s.
    /// </summary>
    private Task IdleAsync() => _controller.WaitForIdleAsync().WaitAsync(Generous);

    [Fact]
    public async Task FiniteRequestCompletesWithTheFilteredFrameAtTheTarget()
    {
        _controller.Submit(Request(1.0, "--vpp-tweak", "brightness=0.2"));
        await IdleAsync();

        // brightness=0.2 は輝度を 51 (0.2 × 255) 上げ、色差は変えない。
        var expected = TestMedia.Frame(30, 16, 16);
        // The first 256 bytes are the 16×16 luma plane, the only plane the brightness shift
        // touches; the Min keeps bright pixels at 255.
        for (int i = 0; i < 256; i++) expected[i] = (byte)Math.Min(255, expected[i] + 51);
        Assert.Empty(_failures);
        var (xts, bytes) = Assert.Single(_frames);
        Assert.Equal(1.0, xts!.Value, 6);
        Assert.Equal(expected, bytes);
        var completion = Assert.Single(_completions);
        // A fresh request exits with 0, is not from cache, reaches its target, and has a positive
        // segment id.
        Assert.Equal((0, false, false), (completion.Result.ExitCode, completion.FromCache, completion.TargetNotReached));
        Assert.True(completion.Segment!.SegmentId > 0);
    }

    [Fact]
    public async Task SameRequestAgainIsAnsweredFromTheCache()
    {
        _controller.Submit(Request(1.0, "--vpp-tweak", "brightness=0.2"));
        await IdleAsync();
        _controller.Submit(Request(1.0, "--vpp-tweak", "brightness=0.2"));
        await IdleAsync();

        // The second identical submit is answered from the cache, with the same bytes and segment
        // id; only that second completion has FromCache set.
        Assert.Equal([false, true], _completions.Select(completion => completion.FromCache));
        Assert.Equal(_frames[0].Bytes, _frames[1].Bytes);
        Assert.Equal(_completions[0].Segment!.SegmentId, _completions[1].Segment!.SegmentId);
    }

    [Fact]
    public async Task BeforeRequestWithoutFiltersCompletesWithSourceFrames()
    {
        // A background submit with no filters delivers source frame 30 unchanged.
        _controller.Submit(Request(1.0), background: true);
        await IdleAsync();

        Assert.Empty(_failures);
        var (xts, bytes) = Assert.Single(_frames);
        Assert.Equal(1.0, xts!.Value, 6);
        Assert.Equal(TestMedia.Frame(30, 16, 16), bytes);
        Assert.False(Assert.Single(_completions).TargetNotReached);
    }

    [Fact]
    public async Task ContinuousRequestDeliversFramesUntilCancelled()
    {
        using var cancellation = new CancellationTokenSource();
        _controller.Submit(Request(0.5) with { Continuous = true }, cancellationToken: cancellation.Token);
        // 読み進めた先で一時停止した同じ stream が、次の位置を送る。
        await IdleAsync();
        _controller.Submit(Request(1.5) with { Continuous = true }, bypassCache: true, navigation: true,
            cancellationToken: cancellation.Token, reuseActiveStream: true);
        await IdleAsync();
        // Cancelling ends the stream without any completion. A single segment id across both
        // frames shows that the second submit reused the first stream.
        cancellation.Cancel();
        await IdleAsync();

        Assert.Equal([0.5, 1.5], _frames.Select(frame => Math.Round(frame.Xts!.Value, 6)));
        Assert.Single(_segments);
        Assert.Empty(_completions);
        Assert.Empty(_failures);
    }

    [Fact]
    public async Task RefusedRequestFailsWithTheEncoderMessage()
    {
        // The refusal surfaces as a failure carrying exit code 1 and the encoder's message, and
        // nothing completes.
        _controller.Submit(Request(1.0, "--vpp-nothing", "level=1"));
        await IdleAsync();

        var failure = Assert.Single(_failures);
        Assert.Equal(1, failure.Result!.ExitCode);
        Assert.Contains("unknown option --vpp-nothing", failure.Reason);
        Assert.Empty(_completions);
    }
}
