/*
 * Compares a decoded segment with the request that produced it and describes which end of the
 * needed range is missing. It returns null when nothing is missing or when the segment cannot be
 * judged. The record carries the first and last frame times, the safe bounds and the physical
 * request, so PreviewWindowRecovery.TryExpand can size the next window from them.
 */
namespace HWEncVppPreview.Core;

// 表示timestampで必要範囲の欠落を判定する。
public sealed record PreviewWindowShortfall(
    bool MissingHead,
    bool MissingTail,
    double? FirstXts,
    double? LastXts,
    PreviewRequest RequestedWindow,
    double TargetSeconds,
    double FirstSeconds,
    double LastSeconds,
    double SafeStartSeconds,
    double SafeEndSeconds,
    bool ReachedInputEnd)
{
    // 必要範囲と表示timestampを比べ、安全境界外だけ不足として返す。
    public static PreviewWindowShortfall? FromSegment(PreviewRequest request, PreviewSegmentSnapshot segment)
    {
        // Only segments whose clock is trusted as absolute and that hold at least one frame are
        // judged; any other segment yields null rather than a shortfall.
        if (segment is not { Clock.TrustedAbsolute: true } || segment.Frames.Count == 0)
            return null;
        var frames = segment.Frames;
        var target = request.TargetSeconds;
        var first = segment.Clock.ToInputSeconds(frames[0], 0, request.Fps);
        var last = segment.Clock.ToInputSeconds(frames[^1], frames.Count - 1, request.Fps);
        var index = FrameSelector.Select(frames, segment.Clock.ToFrameSeconds(target), request.Fps);
        // When no frame is selected for the target, the first frame's time stands in for the
        // active frame.
        var activeXts = index < 0 ? first : segment.Clock.ToInputSeconds(frames[index], index, request.Fps);
        // The head is short if input ended before the safe start (safe-range tolerance), if the target
        // is before the safe start, or if the first frame begins more than half a frame after the
        // target.
        var head = segment.ReachedInputEnd && last < segment.SafeStartSeconds - PreviewSafeRange.ToleranceSeconds ||
            !PreviewSafeRange.Contains(target, segment.SafeStartSeconds, double.PositiveInfinity) ||
            index < 0 && first > target + FrameSelector.Duration(frames[0], request.Fps) / 2;
        // A missing tail is not reported when the input ended with the head already short, or when
        // the target lies at a known input end.
        var tail = !(segment.ReachedInputEnd && head) &&
            !PreviewSafeRange.IsKnownInputEnd(request, segment, target) &&
            (PreviewSafeRange.IsAfter(target, segment.SafeEndSeconds) ||
            PreviewSafeRange.IsAfter(activeXts, segment.SafeEndSeconds) ||
            !segment.ReachedInputEnd && target > last + FrameSelector.Duration(frames[^1], request.Fps) / 2);
        return head || tail
            ? new(head, tail, frames[0].Xts, frames[^1].Xts, segment.PhysicalRequest,
                target, first, last, segment.SafeStartSeconds, segment.SafeEndSeconds,
                segment.ReachedInputEnd)
            : null;
    }
}
