/*
 * Declares what a preview backend supports, a clock map that converts between a frame's timestamp
 * or index and input-relative seconds, and the records that carry a preview segment and its update
 * state.
 */
using System.Buffers;
using System.Runtime.ExceptionServices;
using System.Text.Json;

namespace HWEncVppPreview.Core;

public sealed record PreviewCapabilities(
    bool TimestampPassthrough = false,
    bool OpenClTaskThreads = false,
    bool ColorMatrix = false,
    bool ColorPrimaries = false,
    bool Transfer = false,
    bool ColorRange = false,
    bool ChromaLocation = false,
    bool VpyAssumeScriptDir = false);

public sealed record PreviewClockMap(
    double? InputOriginSeconds,
    double PhysicalSeekSeconds,
    bool TrustedAbsolute)
{
    // MPEG timestamps wrap every 95443.7176888889 seconds. A much earlier zero time is not a
    // meaningful contiguous origin for a playback stream; rebasing it would create a negative PTS.
    public const double TimestampWrapPeriodSeconds = 95_443.7176888889d;
    public const double TimestampWrapGuardSeconds = 10d;

    /// <summary>
    /// Returns true when the origin sits within the guard of a nonzero multiple of the wrap period:
    /// 95440 rounds to one wrap and is 3.7 seconds off, so it is true; 5 rounds to zero wraps, so
    /// it is false.
    /// </summary>
    public static bool IsNearTimestampWrap(double origin)
    {
        if (!double.IsFinite(origin))
            return false;
        double wraps = Math.Round(origin / TimestampWrapPeriodSeconds);
        return wraps != 0d && Math.Abs(origin - wraps * TimestampWrapPeriodSeconds) <= TimestampWrapGuardSeconds;
    }

    internal int FrameIndexOffset { get; init; }

    /// <summary>
    /// With an Xts value, a trusted absolute origin is subtracted; otherwise the value is offset
    /// from the seek point. Without Xts, the index plus FrameIndexOffset is divided by the rate:
    /// index 10, offset 2 at 24 fps gives the seek plus 0.5 seconds.
    /// </summary>
    public double ToInputSeconds(Y4mFrame frame, int index, double fps)
    {
        if (frame.Xts is double xts)
        {
            if (TrustedAbsolute && InputOriginSeconds is double origin)
                return xts - origin;
            return PhysicalSeekSeconds + xts;
        }
        double rate = FrameSelector.FrameRate(frame, fps);
        return PhysicalSeekSeconds + (rate > 0 ? (index + FrameIndexOffset) / rate : 0d);
    }

    /// <summary>
    /// Reverses ToInputSeconds: if any frame carries Xts, ToFrameSeconds is used; otherwise the
    /// seek and the offset's duration are subtracted.
    /// </summary>
    public double ToSelectionSeconds(double inputSeconds, IReadOnlyList<Y4mFrame> frames, double fps)
    {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count == 0 || frames.Any(frame => frame.Xts is not null))
            return ToFrameSeconds(inputSeconds);
        double rate = FrameSelector.FrameRate(frames[0], fps);
        return inputSeconds - PhysicalSeekSeconds - (rate > 0 ? FrameIndexOffset / rate : 0d);
    }

    /// <summary>
    /// Undoes only the Xts branch of ToInputSeconds.
    /// </summary>
    public double ToFrameSeconds(double inputSeconds)
        => TrustedAbsolute && InputOriginSeconds is double origin
            ? inputSeconds + origin
            : inputSeconds - PhysicalSeekSeconds;
}

public sealed record PreviewSegmentSnapshot(
    long SegmentId,
    PreviewRequest PhysicalRequest,
    PreviewClockMap Clock,
    IReadOnlyList<Y4mFrame> Frames,
    double SafeStartSeconds,
    double SafeEndSeconds,
    bool IsActive,
    bool ReachedInputEnd)
{
    /// <summary>
    /// Defaults to true unless a snapshot explicitly sets it.
    /// </summary>
    public bool CanStitch { get; init; } = true;
}

public sealed record PreviewSegmentUpdate(
    PreviewRequest Request,
    PreviewSegmentSnapshot Segment,
    bool IsReadPaused,
    bool DemandSatisfied);
