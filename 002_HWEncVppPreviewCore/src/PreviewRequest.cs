/*
 * Carries the settings of one preview request: encoder and input paths with their arguments, the
 * target time with its margins, fps and VPP arguments, plus internal fields for recovery and
 * limits. PreviewPlan holds the seek point, applied pre-margin and frame count derived for a
 * request.
 */
namespace HWEncVppPreview.Core;
public sealed record PreviewRequest{
    internal const double DefaultPreMarginSeconds=2.0;
    internal const double DefaultPostMarginSeconds=0.5;
    public long CorrelationId{get;init;}
    public bool AllowConcurrentBackground{get;init;}
    /// <summary>
    /// Every capability flag defaults to false.
    /// </summary>
    public PreviewCapabilities Capabilities{get;init;}=new(false,false,false,false,false,false,false,false);
    public double? TimestampOriginSeconds{get;init;}
    public bool TimestampOriginTrusted{get;init;}=true;
    public double? InputDurationSeconds{get;init;}
    public bool Continuous{get;init;}
    public double? SeekSecondsOverride{get;init;}
    /// <summary>
    /// The default equals the default pre-margin; only this assembly can set it.
    /// </summary>
    public double WarmupSeconds{get;internal init;}=DefaultPreMarginSeconds;
    internal bool? DependsOnHistory{get;init;}
    /// <summary>
    /// A nested request of the same type.
    /// </summary>
    internal PreviewRequest? RecoveryPhysicalWindow{get;init;}
    internal long? RetainedByteLimit{get;init;}
    internal double? OutputFrameIntervalHint{get;init;}
    internal bool DisableOutputStart{get;init;}
    public string EncoderPath { get; init; } = "";
    public string InputFile { get; init; } = "";
    /// <summary>
    /// Argument lists default to empty arrays, not null.
    /// </summary>
    public IReadOnlyList<string> InputArgs { get; init; } = Array.Empty<string>();
    public double TargetSeconds { get; init; }
    public double PreMarginSeconds { get; init; } = DefaultPreMarginSeconds;
    public double PostMarginSeconds { get; init; } = DefaultPostMarginSeconds;
    public double Fps { get; init; }
    public Y4mHeader InputFormatHint { get; init; }
    public IReadOnlyList<string> VppArgs { get; init; } = Array.Empty<string>();
}public sealed record PreviewPlan(double? SeekSeconds,double ActualPreMargin,int FrameCount);
