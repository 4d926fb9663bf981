/*
 * Immutable zoom: fit mode, or a device-pixel scale with the image point at viewport centre.
 */
using Avalonia;

namespace HWEncVppPreview.App.Controls;

/// <summary>
/// ビュー座標系で、画像を実サイズへ掛ける拡大率と、現在表示の中心に対応する画像位置。
/// </summary>
public readonly record struct ZoomState(bool IsFit, double Scale, Point Center)
{
    public static ZoomState Fit { get; } = new(IsFit: true, Scale: 1.0, Center: default);
}
