/*
 * Checks each frame's Xts timestamp against the one before it and reports whether it is unusable,
 * keeping the previous frame and timestamp between calls. Frames must therefore pass through one
 * instance in stream order. Reason holds the text of the latest failure and is not cleared when a
 * later frame passes.
 */
namespace HWEncVppPreview.Core;

internal sealed class PreviewTimestampGuard
{
    public const double JumpDurationMultiplier = 8d;
    private const double MinimumIncrementSeconds = 1e-8;
    private Y4mFrame? _previous;
    private double? _previousTimestamp;
    private double _requestedFps;

    public PreviewTimestampGuard(double requestedFps)
    {
        _requestedFps = requestedFps;
        Reason = "要求内Xtsが不正です";
    }

    public string Reason { get; private set; }

    public bool IsInvalid(Y4mFrame frame)
    {
        var invalid = false;
        // Frames without Xts are not checked and do not replace the previous timestamp, but they
        // still become _previous for the duration comparison.
        if (frame.Xts is { } timestamp)
        {
            invalid = !double.IsFinite(timestamp);
            if (invalid) Reason = "要求内Xtsが不正です";
            if (_previousTimestamp is { } previous)
            {
                var increment = timestamp - previous;
                // 隣接frameは常に増加し、最大durationの8倍を超えるjumpは不正とする。
                var maximumDuration = Math.Max(
                    FrameSelector.Duration(_previous ?? frame, _requestedFps),
                    FrameSelector.Duration(frame, _requestedFps));

                if (increment <= MinimumIncrementSeconds)
                {
                    invalid = true;
                    Reason = "要求内Xtsが増加していません";
                }
                else if (maximumDuration > 0 &&
                    increment > maximumDuration * JumpDurationMultiplier +
                    MinimumIncrementSeconds)
                {
                    invalid = true;
                    Reason = "要求内Xtsのjumpが出力durationの8倍を超えました";
                }
            }

            _previousTimestamp = timestamp;
        }

        _previous = frame;
        return invalid;
    }
}
