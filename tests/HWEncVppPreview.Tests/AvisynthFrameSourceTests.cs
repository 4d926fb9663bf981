/*
 * Tests AvisynthFrameSource by loading a library from the test output directory and handing it a
 * .y4m path in place of a script, then comparing header fields, frame bytes and timestamps with
 * what TestMedia wrote. A missing file and a frame number past the end must both throw.
 */
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

/// <summary>
/// AvisynthFrameSource against the stand-in library built from stubs/filterpreview, which serves
/// the frames of a .y4m given in place of a script.
/// </summary>
public class AvisynthFrameSourceTests
{
    /// <summary>
    /// Library name without an extension, in the test binaries' directory.
    /// </summary>
    private static readonly string Library = Path.Combine(AppContext.BaseDirectory, "filterpreview");

    [Fact]
    public void ServesEachFrameByNumber()
    {
        var input = TestMedia.WriteY4m(TestMedia.NewDirectory(), 3, width: 20, height: 12, fpsNum: 30000, fpsDen: 1001);
        using var source = new AvisynthFrameSource(Library, input);
        var header = source.Info.Header;
        Assert.Equal(3, source.Info.NumFrames);
        Assert.Equal((20, 12, 30000, 1001, 1, 1, Y4mChroma.C420, 8),
            (header.Width, header.Height, header.FpsNum, header.FpsDen, header.SarNum, header.SarDen, header.Chroma, header.BitDepth));
        for (int n = 0; n < 3; n++)
        {
            var frame = source.GetFrame(n);
            Assert.Equal(TestMedia.Frame(n, 20, 12), frame.Data);
            // Frame n is stamped n·1001/30000 s, so frame 2 sits at about 0.0667334 s, compared to
            // nine decimal places.
            Assert.Equal(n * 1001 / 30000.0, frame.Xts!.Value, 9);
            // This input carries no frame properties.
            Assert.Null(source.GetProperties(n));
        }
    }

    [Fact]
    public void UnreadablePathOrPositionPastTheEndThrows()
    {
        var directory = TestMedia.NewDirectory();
        var missing = Assert.Throws<InvalidOperationException>(() => new AvisynthFrameSource(Library, Path.Combine(directory, "missing.y4m")));
        Assert.Contains("cannot open", missing.Message);
        using var source = new AvisynthFrameSource(Library, TestMedia.WriteY4m(directory, 2));
        // With 2 frames, only 0 and 1 are valid numbers, so 2 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => source.GetFrame(2));
    }
}
