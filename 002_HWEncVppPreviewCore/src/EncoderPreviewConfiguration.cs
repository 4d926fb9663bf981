/*
 * Immutable bundle of the encoder path, input, input arguments and VPP arguments.
 */
namespace HWEncVppPreview.Core;

/// <summary>
/// Record equality compares the two argument lists by reference, not contents.
/// </summary>
public sealed record EncoderPreviewConfiguration(
    string Encoder,
    string Input,
    IReadOnlyList<string> InputArgs,
    IReadOnlyList<string> VppArgs);
