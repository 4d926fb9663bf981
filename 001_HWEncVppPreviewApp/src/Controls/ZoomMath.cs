/*
 * Converts between view coordinates in DIPs, image pixel coordinates and device pixels for a
 * zoomable image view. A ZoomState is either fit mode or an explicit Scale, in device pixels per
 * image pixel, plus the image point shown at the viewport centre. EffectiveScale turns that into
 * DIPs per image pixel and ContentRect places the image from it. ZoomAt, ActualSize and Pan each
 * rebuild an explicit state from the current rectangle, so they also work when starting from fit.
 * One view should pass the same pixelsPerDip to every call, because Scale is stored per device
 * pixel.
 */
using Avalonia;
using System;

namespace HWEncVppPreview.App.Controls;

/// <summary>表示座標、画像座標、デバイスピクセルの変換。</summary>
public static class ZoomMath
{
    /// <summary>
    /// Zoom limits in device pixels per image pixel; ZoomAt lowers the floor to the fit scale when
    /// fit is below MinScale.
    /// </summary>
    public const double MinScale = 0.25;
    public const double MaxScale = 32.0;
    public const double WheelStep = 1.25;

    /// <summary>
    /// True only for an explicit zoom drawn at a whole multiple, at least 1, of device pixels.
    /// Example: a 1920 px image drawn 1920 DIP wide gives 2 at 2.0 pixels per DIP (true) but 1.5 at
    /// 1.5 (false).
    /// </summary>
    public static bool UseNearest(bool isFit, Size drawnDipSize, PixelSize pixels, double pixelsPerDip = 1)
    {
        if (isFit || pixels.Width <= 0 || pixels.Height <= 0)
        {
            return false;
        }
        var x = drawnDipSize.Width * PixelsPerDip(pixelsPerDip) / pixels.Width;
        var y = drawnDipSize.Height * PixelsPerDip(pixelsPerDip) / pixels.Height;
        return double.IsFinite(x) && double.IsFinite(y)
            && x >= 0.999999 && y >= 0.999999
            && Math.Abs(x - Math.Round(x)) <= 1e-6 && Math.Abs(y - Math.Round(y)) <= 1e-6;
    }

    /// <summary>
    /// Keeps the view on the same relative horizontal spot when content width changes. Example:
    /// Center.X 500 with width 1000 to 2000 becomes 1000. Fit or invalid widths return the state
    /// unchanged.
    /// </summary>
    public static ZoomState ResizeContentWidth(ZoomState state, double oldWidth, double newWidth)
    {
        if (state.IsFit || oldWidth <= 0 || newWidth <= 0 || !double.IsFinite(oldWidth) || !double.IsFinite(newWidth))
        {
            return state;
        }
        return state with { Center = new Point(state.Center.X * newWidth / oldWidth, state.Center.Y) };
    }

    /// <summary>ウィンドウに収める拡大率。拡大も縮小もする。</summary>
    public static double FitScale(Size viewport, Size content)
    {
        // Empty or non-positive sizes fall back to 1.0. Otherwise the tighter axis wins: a
        // 1600x900 image in 800x600 gives min(0.5, 0.667) = 0.5.
        if (content.Width <= 0 || content.Height <= 0
            || viewport.Width <= 0 || viewport.Height <= 0)
        {
            return 1.0;
        }
        return Math.Min(viewport.Width / content.Width, viewport.Height / content.Height);
    }

    /// <summary>
    /// DIPs per image pixel. Fit ignores pixelsPerDip, while an explicit Scale of 2 at 2 pixels per
    /// DIP gives 1.
    /// </summary>
    public static double EffectiveScale(ZoomState state, Size viewport, Size content, double pixelsPerDip = 1)
        => state.IsFit ? FitScale(viewport, content) : state.Scale / PixelsPerDip(pixelsPerDip);

    public static double DeviceScale(ZoomState state, Size viewport, Size content, double pixelsPerDip = 1)
        => EffectiveScale(state, viewport, content, pixelsPerDip) * PixelsPerDip(pixelsPerDip);

    /// <summary>
    /// Rounds only the origin to the nearest device pixel; size is kept. X 10.3 at 1.5 gives 15.45,
    /// rounded to 15, back to 10.
    /// </summary>
    public static Rect SnapToDevicePixels(Rect rect, double pixelsPerDip)
    {
        var scale = PixelsPerDip(pixelsPerDip);
        return new Rect(new Point(Math.Round(rect.X * scale) / scale, Math.Round(rect.Y * scale) / scale), rect.Size);
    }

    /// <summary>
    /// NaN, infinite, zero or negative densities fall back to 1.
    /// </summary>
    private static double PixelsPerDip(double value) => double.IsFinite(value) && value > 0 ? value : 1;

    public static Rect ContentRect(ZoomState state, Size viewport, Size content, double pixelsPerDip = 1)
    {
        var scale = EffectiveScale(state, viewport, content, pixelsPerDip);
        var size = new Size(content.Width * scale, content.Height * scale);
        if (state.IsFit)
        {
            return new Rect(new Point((viewport.Width - size.Width) / 2, (viewport.Height - size.Height) / 2), size);
        }
        // Puts image point Center at the viewport centre: width 800, Center.X 100 and scale 2 give
        // X = 400 - 200 = 200.
        return new Rect(
            new Point(viewport.Width / 2 - state.Center.X * scale, viewport.Height / 2 - state.Center.Y * scale),
            size);
    }

    /// <summary>カーソル位置の画像点を動かさず、拡大率を変える。</summary>
    public static ZoomState ZoomAt(ZoomState state, Size viewport, Size content, Point cursor,
        double factor, double pixelsPerDip = 1)
    {
        var devicePixelsPerDip = PixelsPerDip(pixelsPerDip);
        var fit = FitScale(viewport, content) * devicePixelsPerDip;
        var current = EffectiveScale(state, viewport, content, devicePixelsPerDip);
        // The floor is min(MinScale, fit) so zooming out can still reach fit for very large
        // images.
        var scale = Math.Clamp(current * devicePixelsPerDip * factor, Math.Min(MinScale, fit), MaxScale);
        var effectiveScale = scale / devicePixelsPerDip;
        var rect = ContentRect(state, viewport, content, devicePixelsPerDip);
        // Image point under the cursor, measured with the old DIP scale.
        var anchor = new Point((cursor.X - rect.X) / current, (cursor.Y - rect.Y) / current);
        // Chooses the centre that keeps the anchor under the cursor. Example: width 800, cursor
        // 600, old scale 1, rect X 0 give anchor 600; factor 2 gives centre 600 + (400 - 600) / 2
        // = 500, and the new rect X = 400 - 1000 = -600 puts image point 600 back at 600.
        var center = new Point(
            anchor.X + (viewport.Width / 2 - cursor.X) / effectiveScale,
            anchor.Y + (viewport.Height / 2 - cursor.Y) / effectiveScale);
        return new ZoomState(false, scale, center);
    }

    /// <summary>現在見ている中心を保つ 100% 表示。</summary>
    public static ZoomState ActualSize(ZoomState state, Size viewport, Size content, double pixelsPerDip = 1)
    {
        var rect = ContentRect(state, viewport, content, pixelsPerDip);
        var current = EffectiveScale(state, viewport, content, pixelsPerDip);
        // Recovers the image point at the viewport centre from the current rectangle, because a
        // fit state's own Center is not meaningful.
        var center = new Point((viewport.Width / 2 - rect.X) / current, (viewport.Height / 2 - rect.Y) / current);
        return new ZoomState(false, 1.0, center);
    }

    /// <summary>ドラッグ量だけ表示位置を動かす。</summary>
    public static ZoomState Pan(ZoomState state, Size viewport, Size content, Vector delta, double pixelsPerDip = 1)
    {
        var devicePixelsPerDip = PixelsPerDip(pixelsPerDip);
        var scale = EffectiveScale(state, viewport, content, devicePixelsPerDip);
        var rect = ContentRect(state, viewport, content, devicePixelsPerDip);
        var center = new Point((viewport.Width / 2 - rect.X) / scale, (viewport.Height / 2 - rect.Y) / scale);
        // Keeps the current device scale and moves the centre against the drag: 100 DIP right at
        // scale 2 lowers Center.X by 50.
        return new ZoomState(false, scale * devicePixelsPerDip, new Point(center.X - delta.X / scale, center.Y - delta.Y / scale));
    }

    public static string Format(ZoomState state, Size viewport, Size content, double pixelsPerDip = 1)
    {
        // Shows device scale, so fit 0.5 at 1.5 pixels per DIP reads "75%".
        var percent = DeviceScale(state, viewport, content, pixelsPerDip) * 100;
        return $"{Math.Round(percent):0}%";
    }
}
