/*
 * Records that pair a frame count with its header, and a frame type with its duration.
 */
namespace HWEncVppPreview.Core;

public sealed record FrameNumberInfo(
    int NumFrames,
    Y4mHeader Header);

public readonly record struct KfmFrameProperties(
    int FrameType,
    int Duration);
