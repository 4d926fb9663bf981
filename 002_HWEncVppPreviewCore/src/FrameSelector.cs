/*
 * Picks which decoded frame to show for a requested time, and merges frames from several preview
 * segments into one navigation list. Frame duration falls back from the frame's own value to the
 * header rate and then to the caller's rate. Both higher-level Select overloads reduce their input
 * to FrameTiming values and end in the timestamp-or-rounding selector at the bottom. Segment-level
 * selection first keeps only frames whose clock time lies inside the segment's safe range. Merging
 * uses FromSameSegment, AreEquivalent and per-segment neighbor times to decide whether frames from
 * different segments stand for one moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HWEncVppPreview.Core;

public static class FrameSelector
{
    /// <summary>
    /// The header rate wins when it is finite and positive, otherwise the requested rate if valid;
    /// 0 means no usable rate, which the selectors treat as unknown cadence.
    /// </summary>
    public static double FrameRate(Y4mFrame frame, double requestedFps) =>
        double.IsFinite(frame.Header.Fps) && frame.Header.Fps > 0
            ? frame.Header.Fps
            : double.IsFinite(requestedFps) && requestedFps > 0
                ? requestedFps
                : 0;

    /// <summary>
    /// An explicit positive frame duration wins; otherwise one frame period is used, e.g. 25 fps
    /// gives 0.04 s, and 0 when no rate is known.
    /// </summary>
    public static double Duration(Y4mFrame frame, double requestedFps)
    {
        if (frame.Xdur is { } x && double.IsFinite(x) && x > 0) return x;
        double fps = FrameRate(frame, requestedFps);
        return fps > 0 ? 1.0 / fps : 0;
    }

    public static int Select(IReadOnlyList<Y4mFrame> frames, double targetSeconds, double requestedFps)
    {
        // The first frame's rate stands for the whole list. With an empty list the requested rate
        // passes through, and the selector then returns -1 in every case.
        double fallback = frames.Count > 0 ? FrameRate(frames[0], requestedFps) : requestedFps;
        return Select(frames.Select(frame => new FrameTiming(frame.Xts, Duration(frame, requestedFps))).ToArray(), targetSeconds, fallback);
    }

    public static int Select(PreviewSegmentSnapshot segment, double inputSeconds, double requestedFps)
    {
        // Only frames whose clock-converted time falls inside the safe window are eligible; the
        // selector sees them as a compacted list, so its result indexes candidates, not Frames.
        int[] candidates = Enumerable.Range(0, segment.Frames.Count).Where(index =>
            PreviewSafeRange.Contains(segment.Clock.ToInputSeconds(segment.Frames[index], index, requestedFps), segment.SafeStartSeconds, segment.SafeEndSeconds)).ToArray();
        bool missing = segment.Frames.All(frame => frame.Xts is null);
        // When some frames carry timestamps, a candidate without one gets a null time and is never
        // chosen; when none do, each candidate takes the clock's derived time instead.
        int selected = Select(candidates.Select(index => new FrameTiming(
            !missing && !segment.Frames[index].Xts.HasValue ? null : segment.Clock.ToInputSeconds(segment.Frames[index], index, requestedFps),
            Duration(segment.Frames[index], requestedFps))).ToArray(), inputSeconds, requestedFps);
        return selected >= 0 ? candidates[selected] : -1;
    }

    /// <summary>
    /// Nonzero ids on both sides are compared directly; if either id is 0, identity falls back to
    /// the same segment object or the same physical request instance.
    /// </summary>
    public static bool FromSameSegment(PreviewFrameReference first, PreviewFrameReference second) =>
        first.SegmentId != 0 && second.SegmentId != 0
            ? first.SegmentId == second.SegmentId
            : ReferenceEquals(first.Segment, second.Segment) || ReferenceEquals(first.Segment.PhysicalRequest, second.Segment.PhysicalRequest);

    public static bool AreEquivalent(PreviewFrameReference first, PreviewFrameReference second)
    {
        // Frames of different content never match. Within one segment only the identical decoded
        // frame object matches, and across segments both must allow stitching and agree on time.
        if (!FrameCache.SameContent(first.Segment.PhysicalRequest, second.Segment.PhysicalRequest)) return false;
        if (FromSameSegment(first, second)) return ReferenceEquals(first.Frame, second.Frame);
        return first.Segment.CanStitch && second.Segment.CanStitch && HaveSameTimestamp(first, second);
    }

    internal static bool HaveSameTimestamp(PreviewFrameReference first, PreviewFrameReference second)
    {
        if (!FrameCache.SameContent(first.Segment.PhysicalRequest, second.Segment.PhysicalRequest) ||
            !first.Clock.TrustedAbsolute || !second.Clock.TrustedAbsolute ||
            first.Frame.Xts is not { } firstTimestamp || !double.IsFinite(firstTimestamp) ||
            second.Frame.Xts is not { } secondTimestamp || !double.IsFinite(secondTimestamp))
            return false;
        // The tolerance is half the shorter frame duration plus a small epsilon, e.g. 25 fps and
        // 50 fps frames give min(0.04, 0.02)/2 = 0.01 s; an unknown cadence (0) never matches.
        double cadence = Math.Min(Duration(first.Frame, first.Segment.PhysicalRequest.Fps), Duration(second.Frame, second.Segment.PhysicalRequest.Fps));
        return cadence > 0 && Math.Abs(first.InputSeconds - second.InputSeconds) <= cadence / 2 + 1e-9;
    }

    public static IReadOnlyList<PreviewFrameReference> MergeNavigationFrames(IEnumerable<PreviewFrameReference> frames)
    {
        List<List<PreviewFrameReference>> result = [];
        // Only safe, trusted, stitchable frames take part; sorting by segment id then frame index
        // fixes the order in which groups are built and makes ordered[^1] the last frame of the
        // highest-id segment.
        var ordered = frames.Where(x => x.IsSafe && x.Clock.TrustedAbsolute && x.Segment.CanStitch).OrderBy(x => x.SegmentId).ThenBy(x => x.FrameIndex).ToArray();
        // Each frame's previous and next distinct times within its own segment limit how far it
        // may merge.
        Dictionary<PreviewFrameReference, (double? Previous, double? Next)> bounds = NavigationBounds(ordered);
        foreach (PreviewFrameReference frame in ordered)
        {
            double tolerance = Duration(frame.Frame, frame.Segment.PhysicalRequest.Fps) / 2 + 1e-9, time = frame.InputSeconds;
            List<PreviewFrameReference>? found = null, candidateGroup = null;
            double bestDelta = double.PositiveInfinity;
            // Groups stay sorted by their first member's time, so the scan starts at the first
            // head not earlier than time - tolerance and stops once heads pass time + tolerance.
            for (int first = Bound(result, time - tolerance, false); first < result.Count && result[first][0].InputSeconds <= time + tolerance; first++)
            {
                if (!result[first].Any(member => PreviewSafeRange.Contains(time, member.Segment.SafeStartSeconds, member.Segment.SafeEndSeconds))) continue;
                // A group already holding a different frame from this frame's segment is skipped,
                // so one segment never puts two distinct frames in a group; of the remaining
                // groups, the one whose head is closest in time is taken.
                if (!result[first].Any(member => FromSameSegment(member, frame) && !ReferenceEquals(member.Frame, frame.Frame)))
                {
                    double delta = Math.Abs(result[first][0].InputSeconds - time);
                    if (delta < bestDelta) { candidateGroup = result[first]; bestDelta = delta; }
                }
            }
            if (candidateGroup is not null)
            {
                var (previous, next) = bounds[frame];
                // The match is outside when the head lies earlier than this frame at or beyond its
                // previous neighbor, or later at or beyond its next neighbor; e.g. with neighbors
                // at 0.96 and 1.04 and time 1.00, a head at 0.96 is rejected.
                bool inside = !(candidateGroup[0].InputSeconds < time - 1e-9 &&
                        previous is { } lower && candidateGroup[0].InputSeconds <= lower + 1e-9) &&
                    !(candidateGroup[0].InputSeconds > time + 1e-9 &&
                        next is { } upper && candidateGroup[0].InputSeconds >= upper - 1e-9);
                bool equivalent = AreEquivalent(candidateGroup[0], frame);
                // An equivalent match that would cross a neighbor means the segments disagree on
                // frame order, so merging stops and only the latest segment's frames are returned,
                // marked not stitchable and sorted by time.
                if (!inside && equivalent)
                {
                    var latest = ordered[^1];
                    return Array.AsReadOnly(ordered.Where(candidate => FromSameSegment(candidate, latest))
                        .Select(candidate => new PreviewFrameReference(candidate.Segment with { CanStitch = false }, candidate.FrameIndex))
                        .OrderBy(candidate => candidate.InputSeconds).ToArray());
                }
                if (inside && equivalent) found = candidateGroup;
            }
            // A frame with no equivalent group starts its own, inserted after any group with an
            // equal head time so that earlier groups stay first.
            if (found is not null) found.Add(frame);
            else result.Insert(Bound(result, time, true), [frame]);
        }
        return Array.AsReadOnly(result.Select(group => group[0]).ToArray());

        // Binary search over head times: with upper false it returns the first head not below the
        // probe, with upper true the first head above it; heads [1.0, 2.0, 2.0, 3.0] and probe 2.0
        // give 1 and 3.
        int Bound(List<List<PreviewFrameReference>> groups, double probe, bool upper)
        {
            int low = 0, high = groups.Count;
            while (low < high)
            {
                int middle = low + (high - low) / 2;
                double value = groups[middle][0].InputSeconds;
                if (value < probe || (upper && value == probe)) low = middle + 1; else high = middle;
            }
            return low;
        }
    }

    /// <summary>
    /// Buckets frames by nonzero segment id, or by physical request instance when the id is 0. In
    /// each bucket it orders distinct decoded frames by time, then frame index, and records the
    /// neighbors' times. Every reference to the same frame object gets the same pair, and the first
    /// and last frames have a null side.
    /// </summary>
    private static Dictionary<PreviewFrameReference, (double? Previous, double? Next)> NavigationBounds(PreviewFrameReference[] frames)
    {
        var bySegment = new Dictionary<long, List<PreviewFrameReference>>();
        var byRequest = new Dictionary<PreviewRequest, List<PreviewFrameReference>>(ReferenceEqualityComparer.Instance);
        foreach (PreviewFrameReference frame in frames)
        {
            List<PreviewFrameReference>? source;
            if (frame.SegmentId != 0)
            {
                if (!bySegment.TryGetValue(frame.SegmentId, out source)) bySegment.Add(frame.SegmentId, source = []);
            }
            else if (!byRequest.TryGetValue(frame.Segment.PhysicalRequest, out source))
            {
                byRequest.Add(frame.Segment.PhysicalRequest, source = []);
            }
            source.Add(frame);
        }
        var result = new Dictionary<PreviewFrameReference, (double? Previous, double? Next)>();
        foreach (List<PreviewFrameReference> source in bySegment.Values.Concat(byRequest.Values))
        {
            var ordered = source.GroupBy(frame => (object)frame.Frame, ReferenceEqualityComparer.Instance)
                .Select(group => group.First()).OrderBy(frame => frame.InputSeconds).ThenBy(frame => frame.FrameIndex).ToArray();
            var frameBounds = new Dictionary<Y4mFrame, (double? Previous, double? Next)>(ReferenceEqualityComparer.Instance);
            for (int index = 0; index < ordered.Length; ++index)
                frameBounds.Add(ordered[index].Frame, (index > 0 ? ordered[index - 1].InputSeconds : null,
                    index + 1 < ordered.Length ? ordered[index + 1].InputSeconds : null));
            foreach (PreviewFrameReference frame in source) result[frame] = frameBounds[frame.Frame];
        }
        return result;
    }

    public static int Select(IReadOnlyList<FrameTiming> frames, double targetSeconds, double fps)
    {
        double cadence = fps > 0 ? 1.0 / fps : 0;
        if (frames.All(f => f.Xts is null))
        {
            // With neither timestamps nor a rate there is nothing to select on; a rounded index
            // outside the list also gives -1.
            if (fps <= 0) return -1;
            // With no timestamps the frame nearest the target is taken by rounding, e.g. 0.5 s at
            // 30 fps gives index 15.
            int index = (int)Math.Floor((targetSeconds * fps) + 0.5 + 1e-9);
            return index >= 0 && index < frames.Count ? index : -1;
        }

        int best = -1;
        double bestStart = double.NegativeInfinity;
        for (int i = 0; i < frames.Count; ++i)
        {
            if (frames[i].Xts is not { } start) continue;
            // A frame without its own duration uses the common cadence, which is 0 when fps is
            // unknown; then only starts at or before the target qualify.
            double frameDuration = frames[i].Xdur ?? cadence;
            // A frame counts if it starts no later than half its duration past the target, and the
            // latest such start wins.
            double safeHalfOpen = targetSeconds + frameDuration / 2;
            // E.g. target 1.00 s with 0.04 s frames allows starts up to 1.02, so of starts 0.98,
            // 1.01 and 1.03 the frame at 1.01 wins. Frames need not be sorted, the strict
            // comparison keeps the earlier index on equal starts, and -1 means no frame qualified.
            if (start <= safeHalfOpen && start > bestStart)
            {
                best = i;
                bestStart = start;
            }
        }
        return best;
    }
}
