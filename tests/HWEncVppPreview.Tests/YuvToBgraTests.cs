/*
 * Convert wraps raw plane bytes in a frame with no timestamps and returns four bytes per pixel in
 * B, G, R, A order. The tests check range, bit depth, chroma siting and the colour info chosen
 * from tags or frame size.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

public class YuvToBgraTests
{
    private static byte[] Convert(string header, params byte[] data) =>
        YuvToBgra.Convert(new Y4mFrame(Y4mHeader.Parse(header), null, null, data));

    [Fact]
    public void LimitedBt601PixelsMatchTheTextbookFormula()
    {
        (int Y, int U, int V)[] pixels = [(16, 128, 128), (235, 128, 128), (82, 90, 240), (41, 240, 110)];
        var bgra = Convert("YUV4MPEG2 W2 H2 C444",
            [.. pixels.Select(p => (byte)p.Y), .. pixels.Select(p => (byte)p.U), .. pixels.Select(p => (byte)p.V)]);

        for (int i = 0; i < pixels.Length; i++)
        {
            var (y, u, v) = (1.164 * (pixels[i].Y - 16), pixels[i].U - 128, pixels[i].V - 128);
            // Expected values are in output order B, G, R, A, clamped and allowed one step either
            // way for rounding.
            double[] expected = [y + 2.017 * u, y - 0.392 * u - 0.813 * v, y + 1.596 * v, 255];
            for (int c = 0; c < 4; c++)
                Assert.InRange(bgra[i * 4 + c], Math.Clamp(expected[c], 0, 255) - 1, Math.Clamp(expected[c], 0, 255) + 1);
        }

        // Ten-bit samples are two little-endian bytes, with black at 64 and white at 940.
        Assert.Equal([0, 0, 0, 255, 255, 255, 255, 255], Convert("YUV4MPEG2 W2 H1 Cmono10", 64, 0, 0xAC, 0x03));
    }

    /// <summary>
    /// Full-range V 128 gives red 100 and V 228 gives 240. Jpeg siting puts the two chroma samples
    /// midway in each pixel pair, so pixels 1 and 2 get a quarter and three quarters of the step.
    /// Mpeg2 siting puts them on pixels 0 and 2, leaving pixel 1 at half.
    /// </summary>
    [Theory]
    [InlineData("420jpeg", new byte[] { 100, 135, 205, 240 })]
    [InlineData("420mpeg2", new byte[] { 100, 170, 240, 240 })]
    public void ChromaIsInterpolatedAtItsSiting(string colorSpace, byte[] red)
    {
        // Full range, luma 100, neutral U, and V 128 then 228 across the two chroma columns.
        var bgra = Convert($"YUV4MPEG2 W4 H2 C{colorSpace} XCOLORRANGE=FULL",
            [100, 100, 100, 100, 100, 100, 100, 100, 128, 128, 128, 228]);
        for (int row = 0; row < 2; row++)
        {
            Assert.Equal(red, Enumerable.Range(0, 4).Select(x => bgra[(row * 4 + x) * 4 + 2]));
            // Blue stays at the luma value because U is neutral throughout.
            Assert.All(Enumerable.Range(0, 4), x => Assert.Equal(100, bgra[(row * 4 + x) * 4]));
        }
    }

    [Fact]
    public void ColorInfoComesFromTagsOrFrameSize()
    {
        Assert.Equal(new YuvColorInfo("BT.601", "limited", "center", false), YuvToBgra.GetColorInfo(Y4mHeader.Parse("YUV4MPEG2 W720 H576")));
        Assert.Equal(new YuvColorInfo("BT.709", "limited", "left", false), YuvToBgra.GetColorInfo(Y4mHeader.Parse("YUV4MPEG2 W1280 H720 C420mpeg2")));
        Assert.Equal(new YuvColorInfo("BT.2020 ncl", "full", "topleft", true), YuvToBgra.GetColorInfo(
            Y4mHeader.Parse("YUV4MPEG2 W64 H64 C420p10 XCOLORMATRIX=BT2020NCL XCOLORRANGE=pc XCHROMALOC=topleft XTRANSFER=smpte2084")));
    }
}
