/*
 * Sizes preview work to memory. A static helper trims a preview request so its decoded frames fit
 * a byte capacity. A shared 1 GiB budget hands out per-request windows that all draw on one total
 * guarded by a single lock. A forward-read check decides whether more frames must be read, given
 * the demanded time and the bytes already buffered ahead. Records carry frame results, completions
 * and failures.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading.Channels;

namespace HWEncVppPreview.Core;

internal static class PreviewByteWindow
{
    internal const double TailGuardSeconds = 0.5;
    internal const int ReducedOverlapFrameCount = 4;
    internal const int MinimumRetainedFrameCount = 6;

    /// <summary>
    /// Returns false only when the capacity leaves no retained time after the tail margin;
    /// otherwise limited holds the request, possibly with a shorter post margin and a later seek.
    /// </summary>
    internal static bool TryLimit(
        PreviewRequest physical,
        Y4mHeader header,
        long capacityBytes,
        out PreviewRequest limited)
    {
        limited = physical;
        var fps = header.Fps > 0 ? header.Fps : physical.Fps;
        var frameBytes = header.FrameBytes;
        // An unknown frame size or rate leaves the request unchanged and still counts as success.
        if (frameBytes <= 0 || fps <= 0)
            return true;

        // Guard one full-size top-field decode while retaining bounded preroll.
        var framesInBudget = capacityBytes / frameBytes;
        var tailMarginSeconds = Math.Max(0, physical.PostMarginSeconds - TailGuardSeconds);
        var seek = CommandBuilder.Plan(physical).SeekSeconds ?? 0;
        // Preroll is the span from the planned seek up to the target, excluding warmup when a seek
        // exists; without a seek it is the whole target time.
        var fixedPreroll = Math.Max(
            0,
            physical.TargetSeconds - seek - (seek > 0 ? physical.WarmupSeconds : 0));
        var window = (framesInBudget - 1) / fps;
        // When preroll and tail cannot both fit, the tail shrinks to four frames' worth and
        // PostMargin is rewritten to match.
        if (fixedPreroll + tailMarginSeconds > window)
        {
            tailMarginSeconds = ReducedOverlapFrameCount / fps;
            physical = physical with
            {
                PostMarginSeconds = TailGuardSeconds + tailMarginSeconds
            };
        }

        var retained = window - tailMarginSeconds;
        if (retained <= 0)
            return false;
        // With no seek, or with a preroll that fits, only the possibly shortened post margin
        // changes.
        if (seek <= 0 || fixedPreroll <= retained)
        {
            limited = physical;
            return true;
        }

        // Example: target 100, warmup 5, planned seek 80 and 9.5 s retained give a preroll of 15,
        // which exceeds 9.5, so the seek moves to 85.5 and PreMargin becomes 14.5.
        var limitedSeekSeconds = Math.Max(
            0,
            physical.TargetSeconds - physical.WarmupSeconds - retained);
        limited = physical with
        {
            SeekSecondsOverride = limitedSeekSeconds,
            PreMarginSeconds = physical.WarmupSeconds + retained
        };
        return true;
    }
}

public sealed record PreviewFrameResult(
    PreviewRequest Request,
    Y4mFrame Frame,
    bool TargetNotReached)
{
    public PreviewSegmentSnapshot? Segment { get; init; }
    public bool IsReplay { get; init; }
    public bool CanDisplayBeforeEnd { get; init; }
}

public sealed record PreviewCompletion(
    PreviewRequest Request,
    PreviewRunResult Result,
    bool FromCache,
    bool TargetNotReached)
{
    public IReadOnlyList<Y4mFrame> Frames { get; init; } = Array.Empty<Y4mFrame>();
    public PreviewSegmentSnapshot? Segment { get; init; }
    public bool IsReplay { get; init; }
    public string? EarlyDisplayFallbackReason { get; init; }
}

public sealed record PreviewFailure(
    PreviewRequest Request,
    string Reason,
    PreviewRunResult? Result = null,
    Exception? Exception = null)
{
    public string? Diagnostic { get; init; }
    public bool TimedOut { get; init; }
    public PreviewWindowShortfall? WindowShortfall { get; init; }
}

internal sealed class PreviewFiniteBudget
{
    internal const long CapacityBytes = 1L << 30;

    internal long SizeBytes { get { lock (_gate) return _bytes; } }

    /// <summary>
    /// A window is capped at 512 MiB. With cacheCapacity 0 and no limit it gets exactly 512 MiB; a
    /// 100 MiB windowLimit gives 100 MiB.
    /// </summary>
    internal Window Open(long cacheCapacity, long? windowLimit = null) => new(
        this,
        Math.Min(
            windowLimit ?? CapacityBytes,
            Math.Min(cacheCapacity > 0 ? cacheCapacity : CapacityBytes, 1L << 29)));

    internal sealed class Window(PreviewFiniteBudget owner, long capacity) : IDisposable
    {
        private long _bytes;

        internal long CapacityBytes { get; } = capacity;
        internal long SizeBytes { get { lock (owner._gate) return _bytes; } }

        internal bool TryAdd(long bytes)
        {
            lock (owner._gate)
            {
                // Comparing against remaining room instead of adding to the current total avoids
                // long overflow. A request must fit both this window and the shared total, and
                // negative sizes are refused.
                if (bytes < 0 || bytes > CapacityBytes - _bytes || bytes > PreviewFiniteBudget.CapacityBytes - owner._bytes)
                    return false;
                _bytes += bytes;
                owner._bytes += bytes;
                return true;
            }
        }

        internal void Remove(long bytes)
        {
            lock (owner._gate)
            {
                _bytes -= bytes;
                owner._bytes -= bytes;
            }
        }

        /// <summary>
        /// Hands the window's whole usage back to the shared total, so the window is reusable;
        /// Dispose relies on this.
        /// </summary>
        internal void Reset()
        {
            lock (owner._gate)
            {
                owner._bytes -= _bytes;
                _bytes = 0;
            }
        }

        public void Dispose() => Reset();
    }

    private readonly object _gate = new();
    private long _bytes;
}

internal static class PreviewForwardReadBudget
{
    internal const int MinimumAheadFrames = 4;

    internal static State Evaluate(
        PreviewSegmentSnapshot? segment,
        double demand,
        double last,
        long capacity)
    {
        // A quarter of the capacity may be buffered ahead of the demanded time.
        var limit = capacity / 4;
        // An untrusted clock always forces a read; a null segment makes this test fall back to
        // comparing last with demand plus 2.0.
        var timeNeedsRead = segment?.Clock.TrustedAbsolute == false ||
            last < demand + MinimumAheadFrames / 2.0;
        var ahead = 0L;
        var aheadFrames = 0;
        var absoluteTiming = segment?.Clock.TrustedAbsolute == true;
        if (segment is not null)
            for (var index = 0; index < segment.Frames.Count; index++)
            {
                var frame = segment.Frames[index];
                // A missing or non-finite timestamp stops the scan, so the counts stay partial and
                // the byte limit cannot apply.
                if (frame.Xts is not { } timestamp || !double.IsFinite(timestamp))
                {
                    absoluteTiming = false;
                    break;
                }
                var input = segment.Clock.ToInputSeconds(
                    frame,
                    index,
                    segment.PhysicalRequest.Fps);
                if (input <= demand + 0.00000001) continue; // Preroll is evictable.
                // checked throws on overflow instead of wrapping the byte total.
                ahead = checked(ahead + frame.RawByteLength);
                aheadFrames++;
            }
        // Bytes stop reading only with trusted timing, a positive capacity and at least four
        // frames ahead.
        var byteLimitReached = capacity > 0 && absoluteTiming &&
            aheadFrames >= MinimumAheadFrames && ahead >= limit;
        // The reason is "time" when no read is needed, "bytes" when the byte limit blocks a needed
        // read, and "reading" otherwise.
        return new(
            timeNeedsRead && !byteLimitReached,
            ahead,
            aheadFrames,
            limit,
            !timeNeedsRead ? "time" : byteLimitReached ? "bytes" : "reading");
    }

    internal readonly record struct State(
        bool NeedsRead,
        long AheadBytes,
        int AheadFrames,
        long ByteLimit,
        string Reason);
}

public sealed class PreviewProtocolException(string message) : Exception(message);

public abstract record PreviewEvent;
