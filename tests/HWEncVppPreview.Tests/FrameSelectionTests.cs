/*
 * Checks how FrameSelector maps a time to a frame index for timed frames, untimed frames and a
 * preview segment. A 2x2 header at 10 fps makes each frame 0.1 s long.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

public class FrameSelectionTests
{
    private static readonly Y4mHeader Header = Y4mHeader.Parse("YUV4MPEG2 W2 H2 F10:1 C420jpeg");

    /// <summary>
    /// Only the optional timestamp and duration vary; the pixel buffer is zeroed and plays no part
    /// in selection.
    /// </summary>
    private static Y4mFrame Frame(double? xts, double? xdur = null) => new(Header, xts, xdur, new byte[Header.FrameBytes]);

    [Fact]
    public void TimedFramesPickTheLatestStartWithinHalfAFrame()
    {
        // 10 fps from 2.0 s with a gap after 2.2 s.
        var frames = new[] { Frame(2.0), Frame(2.1), Frame(2.2), Frame(2.5), Frame(2.6) };
        // Worked cases: the pick is the latest start not after t + 0.05. For 2.04, 2.09 picks 2.0;
        // for 2.06, 2.11 picks 2.1. 2.3 in the gap picks 2.2, 2.46 picks 2.5, and 1.9 precedes
        // every frame, giving -1.
        Assert.Equal(0, FrameSelector.Select(frames, 2.0, 10));
        Assert.Equal(0, FrameSelector.Select(frames, 2.04, 10));
        Assert.Equal(1, FrameSelector.Select(frames, 2.06, 10));
        Assert.Equal(2, FrameSelector.Select(frames, 2.3, 10));
        Assert.Equal(3, FrameSelector.Select(frames, 2.46, 10));
        Assert.Equal(-1, FrameSelector.Select(frames, 1.9, 10));
    }

    [Fact]
    public void UntimedFramesAreCountedFromTheStart()
    {
        var frames = Enumerable.Range(0, 10).Select(_ => Frame(null)).ToArray();
        // Untimed frames are indexed as time × the header's 10 fps: 0.5 gives 5, while 1.0 gives
        // 10, past the ten frames, so -1.
        Assert.Equal(5, FrameSelector.Select(frames, 0.5, 30));
        // The header's 10 fps beats the requested 30.
        Assert.Equal(10, FrameSelector.FrameRate(frames[0], 30));
        // A positive duration is used as given; zero falls back to one frame at the header's 10
        // fps, 0.1 s.
        Assert.Equal((0.04, 0.1), (FrameSelector.Duration(Frame(null, 0.04), 30), FrameSelector.Duration(Frame(null, 0), 30)));
        Assert.Equal(-1, FrameSelector.Select(frames, 1.0, 30));
        Assert.Equal(-1, FrameSelector.Select(new FrameTiming[3], 0.1, 0));
    }

    [Fact]
    public void SegmentSelectsInsideItsSafeRangeAndSkipsUntimedFrames()
    {
        // Absolute timestamps from origin 1.0 s, so input seconds are 0.0, 0.1, ... 0.4.
        var frames = new[] { Frame(1.0), Frame(1.1), Frame(1.2), Frame(null), Frame(1.4) };
        // The safe range runs from 0.2 to 0.4 in input seconds, after the clock map subtracts
        // origin 1.0 from each stamp.
        var segment = new PreviewSegmentSnapshot(1, new PreviewRequest { Fps = 10 },
            new PreviewClockMap(1.0, 0, true), frames, 0.2, 0.4, true, false);

        Assert.Equal(2, FrameSelector.Select(segment, 0.2, 10));
        // 0.34 stays at index 2 because the untimed frame at index 3 is skipped. 0.9, past the
        // safe end, still selects the last timed frame, index 4.
        Assert.Equal(2, FrameSelector.Select(segment, 0.34, 10));
        Assert.Equal(4, FrameSelector.Select(segment, 0.9, 10));
        // Frames 0 and 1 lie before the safe start.
        Assert.Equal(-1, FrameSelector.Select(segment, 0.05, 10));
    }
}
