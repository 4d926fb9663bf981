/*
 * Keeps the twelve latest positive startup durations, each with its backend, request, Y4M header
 * and timestamp, overwriting the oldest in a ring. TryMinimum returns the shortest duration among
 * recent samples with the same backend instance, content, request options and stream format, and
 * succeeds only when at least two match.
 */
namespace HWEncVppPreview.Core;

internal sealed class ForwardStartupHistory
{
    internal static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(30);

    private int _next;

    internal void Remember(IPreviewBackend backend, PreviewRequest request, Y4mHeader header, long at, double seconds)
    {
        // Zero, negative, NaN or infinite durations are dropped without advancing the ring.
        if (seconds <= 0 || !double.IsFinite(seconds))
            return;
        _samples[_next] = new Sample(backend, request, header, at, seconds);
        _next = (_next + 1) % _samples.Length;
    }
    internal bool TryMinimum(TimeProvider clock, IPreviewBackend backend, PreviewRequest request, Y4mHeader header, out double seconds)
    {
        seconds = double.PositiveInfinity;
        var count = 0;
        foreach (var sample in _samples)
        {
            // Empty slots and samples older than thirty seconds are skipped.
            if (sample is not null && ReferenceEquals(sample.Backend, backend) &&
                FrameCache.SameContent(sample.Request, request) &&
                sample.Request.WarmupSeconds == request.WarmupSeconds &&
                sample.Request.DependsOnHistory == request.DependsOnHistory &&
                sample.Request.DisableOutputStart == request.DisableOutputStart &&
                sample.Request.Fps == request.Fps &&
                sample.Header.Width == header.Width && sample.Header.Height == header.Height &&
                sample.Header.BitDepth == header.BitDepth && sample.Header.Chroma == header.Chroma &&
                sample.Header.FpsNum == header.FpsNum && sample.Header.FpsDen == header.FpsDen &&
                clock.GetElapsedTime(sample.At) <= MaximumAge)
            {
                seconds = Math.Min(seconds, sample.Seconds);
                count++;
            }
        }
        // With fewer than two matches, seconds may still hold one sample's value or positive
        // infinity, but the result is false.
        return count >= 2;
    }
    private sealed record Sample(IPreviewBackend Backend, PreviewRequest Request, Y4mHeader Header,
        long At, double Seconds);
    private readonly Sample?[] _samples = new Sample?[12];
}
