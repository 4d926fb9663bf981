namespace HWEncVppPreview.Core;

/// <summary>入力ストリームのヘッダーから読んだ色情報。</summary>
/// <param name="Matrix">XCOLORMATRIX に由来する色行列。</param>
/// <param name="Range">XCOLORRANGE に由来する色範囲。</param>
/// <param name="ChromaLocation">XCHROMALOC の値。</param>
/// <param name="IsHdr">HDR のとき true。</param>
public sealed record YuvColorInfo(string? Matrix, string? Range, string? ChromaLocation, bool IsHdr);
