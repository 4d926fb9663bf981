namespace HWEncVppPreview.Core;

/// <summary>Retained frame plus its owning segment and display clock.</summary>
public sealed record PreviewFrameReference(PreviewSegmentSnapshot Segment, int FrameIndex)
{
    public Y4mFrame Frame => Segment.Frames[FrameIndex];
    public PreviewClockMap Clock => Segment.Clock;
    public long SegmentId => Segment.SegmentId;
    /// <summary>
    /// Timing comes from the clock map, so a retained copy must shift the clock's frame index
    /// offset to keep the same value.
    /// </summary>
    public double InputSeconds => Clock.ToInputSeconds(Frame, FrameIndex, Segment.PhysicalRequest.Fps);

    public bool IsSafe => PreviewSafeRange.Contains(
        InputSeconds,
        Segment.SafeStartSeconds,
        Segment.SafeEndSeconds);

    /// <summary>
    /// Returns a reference whose segment holds only this frame, with the clock's frame index
    /// offset shifted so timing stays unchanged. Retaining it does not keep the segment's
    /// other frames alive.
    /// </summary>
    public PreviewFrameReference RetainFrameOnly()
    {
        // Example: frame 5 of a segment with offset 100 becomes index 0 with offset 105.
        var clock = Clock with { FrameIndexOffset = Clock.FrameIndexOffset + FrameIndex };
        var segment = Segment with
        {
            Frames = Array.AsReadOnly(new[] { Frame }),
            Clock = clock
        };
        // Index 0 is the only valid index into the one-frame array built above.
        return new PreviewFrameReference(segment, 0);
    }
}
