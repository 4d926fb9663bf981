/*
 * Time comparisons that allow 2 microseconds of slack, so small rounding in frame times does not
 * push a frame outside a range.
 */
namespace HWEncVppPreview.Core;

public static class PreviewSafeRange
{
    public const double ToleranceSeconds = 0.000002;

    public static bool Contains(double seconds, double start, double end) =>
        seconds >= start - ToleranceSeconds && seconds <= end + ToleranceSeconds;
    public static bool IsAfter(double seconds, double end) => seconds > end + ToleranceSeconds;

    /// <summary>
    /// True only when input end was reached, the last frame starts inside the safe range, ends at
    /// or past its end, and target reaches that frame's end.
    /// </summary>
    public static bool IsKnownInputEnd(PreviewRequest request, PreviewSegmentSnapshot segment, double target)
    {
        if (!segment.ReachedInputEnd || segment.Frames.Count == 0) return false;
        var last = segment.Frames[^1];
        var start = segment.Clock.ToInputSeconds(last, segment.Frames.Count - 1, request.Fps);
        var end = start + FrameSelector.Duration(last, request.Fps);
        return Contains(start, segment.SafeStartSeconds, segment.SafeEndSeconds) &&
            end >= segment.SafeEndSeconds - ToleranceSeconds && target >= end - ToleranceSeconds;
    }
}
