namespace HWEncVppPreview.Core;

/// <summary>
/// A frame's start and duration in seconds, as FrameSelector weighs them; null when unknown.
/// </summary>
public readonly record struct FrameTiming(double? Xts, double? Xdur);
