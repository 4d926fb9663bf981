/*
 * Each test writes a .y4m file with TestMedia, builds a ServerBackend with 30-second ready and
 * cancel timeouts, and calls RunAsync with a PreviewRequest from Request. Output goes to a Sink,
 * which keeps the header and every frame in arrival order. The tests check the exit code, the
 * cancel flag, and the frames' timestamps and bytes. They also check that a VPP argument changes
 * the bytes, that a backend still runs after a cancelled continuous run, and that an encoder error
 * reaches StandardError.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

/// <summary>Preview runs through ServerBackend against the encoder stand-in.</summary>
public sealed class ServerBackendTests
{
    private static readonly TimeSpan Generous = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The optional callback runs after the frame is stored, so it sees the frame already counted;
    /// OnOutput does nothing.
    /// </summary>
    private sealed class Sink(Action<Y4mFrame>? onFrame = null) : IPreviewSink
    {
        public Y4mHeader? Header { get; private set; }
        public List<Y4mFrame> Frames { get; } = [];
        public void OnHeader(Y4mHeader header) => Header = header;
        public void OnFrame(Y4mFrame frame)
        {
            Frames.Add(frame);
            onFrame?.Invoke(frame);
        }
        public void OnOutput() { }
    }

    /// <summary>
    /// Fixed at 30 fps with TargetSeconds 0.5, which is frame 15; tests vary only VppArgs and,
    /// through a with-expression, Continuous.
    /// </summary>
    private static PreviewRequest Request(string input, params string[] vpp) => new()
    {
        EncoderPath = StandIn.Executable,
        InputFile = input,
        InputArgs = ["--y4m"],
        Fps = 30,
        TargetSeconds = 0.5,
        PreMarginSeconds = 0,
        PostMarginSeconds = 0.1,
        Capabilities = new(TimestampPassthrough: true),
        VppArgs = vpp,
    };

    private static ServerBackend NewBackend() => new(readyTimeout: Generous, cancelTimeout: Generous);

    [Fact]
    public async Task RunAtSeekPointReturnsRequestedFramesFromThatPoint()
    {
        var input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 30);
        await using var backend = NewBackend();
        var sink = new Sink();

        var result = await backend.RunAsync(Request(input), sink);

        Assert.Equal((0, false), (result.ExitCode, result.IsCancelled));
        Assert.Equal((16, 16, 30, 1), (sink.Header!.Width, sink.Header.Height, sink.Header.FpsNum, sink.Header.FpsDen));
        // 0.5 s は 15 フレーム目。--frames 4 で 15..18 が絶対時刻付きで返る。
        Assert.Equal([15, 16, 17, 18], sink.Frames.Select(frame => (int)Math.Round(frame.Xts!.Value * 30)));
        // The first frame's bytes equal what TestMedia wrote for frame 15, so with no VPP
        // arguments the pixels come back unchanged.
        Assert.Equal(TestMedia.Frame(15, 16, 16), sink.Frames[0].Data);
    }

    [Fact]
    public async Task VppOptionChangesTheFrames()
    {
        var input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 30);
        await using var backend = NewBackend();
        var plain = new Sink();
        var tweaked = new Sink();

        // The plain run on the same backend is the baseline: both runs must give the same frame
        // count while the first frame's bytes differ.
        await backend.RunAsync(Request(input), plain);
        var result = await backend.RunAsync(Request(input, "--vpp-tweak", "brightness=0.2"), tweaked);

        Assert.Equal(0, result.ExitCode);
        Assert.Equal(plain.Frames.Count, tweaked.Frames.Count);
        Assert.NotEqual(plain.Frames[0].Data, tweaked.Frames[0].Data);
    }

    [Fact]
    public async Task CancelledContinuousRunEndsCancelledAndTheNextRunWorks()
    {
        // 64x64 の 300 フレームはパイプに収まらないので、取消はサーバーの書き込み中に届く。
        var input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 300, 64, 64);
        await using var backend = NewBackend();
        using var cancellation = new CancellationTokenSource();
        // Cancels on the first frame, then holds the delivering call for 500 ms so the cancel is
        // seen before another frame is taken; the Single check below relies on this.
        var sink = new Sink(_ =>
        {
            cancellation.Cancel();
            Thread.Sleep(500);
        });

        var cancelled = await backend.RunAsync(Request(input) with { Continuous = true }, sink, cancellation.Token);
        var next = new Sink();
        // A second run on the same backend, with no token, shows it still works after the cancel
        // and returns the usual four frames.
        var result = await backend.RunAsync(Request(input), next);

        Assert.Equal((-12, true), (cancelled.ExitCode, cancelled.IsCancelled));
        Assert.Single(sink.Frames);
        Assert.Equal((0, 4), (result.ExitCode, next.Frames.Count));
    }

    [Fact]
    public async Task UnknownFilterFailsWithTheEncoderError()
    {
        var input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 30);
        await using var backend = NewBackend();

        var result = await backend.RunAsync(Request(input, "--vpp-nothing", "level=1"), new Sink());

        Assert.NotEqual(0, result.ExitCode);
        Assert.Contains("error: unknown option --vpp-nothing", result.StandardError);
    }
}
