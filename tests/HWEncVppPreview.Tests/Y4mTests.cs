/*
 * Tests Y4mHeader.Parse on tag lines and on rejected lines, and Y4mReader on streams built by
 * Stream, which writes string parts as ASCII and byte arrays as they are, then rewinds. The reader
 * reads its header when constructed and returns frames with their Xts and Xdur tags until it
 * returns null at the end. Truncated data and bad frame markers throw.
 */
using System.Text;
using HWEncVppPreview.Core;
using Xunit;

namespace HWEncVppPreview.Tests;

public class Y4mTests
{
    [Fact]
    public void HeaderTagsGiveFormatAndFrameSize()
    {
        var header = Y4mHeader.Parse("YUV4MPEG2 W17 H9 F30000:1001 It A4:3 C420p10 XCOLORRANGE=FULL XFLAG");
        Assert.Equal((17, 9, 't', 4, 3), (header.Width, header.Height, header.Interlace, header.SarNum, header.SarDen));
        Assert.Equal(30000.0 / 1001, header.Fps, 9);
        Assert.Equal((Y4mChroma.C420, 10, 2), (header.Chroma, header.BitDepth, header.BytesPerSample));
        // Odd sizes round the chroma planes up: 9x5 samples each.
        Assert.Equal((9, 5), header.ChromaPlaneSize);
        // 153 luma plus 90 chroma samples, times 2 bytes, is 486.
        Assert.Equal((17 * 9 + 2 * 9 * 5) * 2, header.FrameBytes);
        Assert.Equal("FULL", header.ColorRange);
        // A tag with no value maps to the empty string.
        Assert.Equal("", header.ExtTags["XFLAG"]);

        Assert.Equal(8, Y4mHeader.Parse("YUV4MPEG2 W4 H4").BitDepth);
        Assert.Equal(4 * 4 * 2, Y4mHeader.Parse("YUV4MPEG2 W4 H4 Cmono16").FrameBytes);
        // 4:2:2 halves only the width: two 2x4 planes add 16 bytes.
        Assert.Equal(4 * 4 + 2 * 2 * 4, Y4mHeader.Parse("YUV4MPEG2 W4 H4 C422").FrameBytes);
        Assert.Equal(4 * 4 * 3, Y4mHeader.Parse("YUV4MPEG2 W4 H4 C444").FrameBytes);
    }

    [Theory]
    [InlineData("MPEG2 W4 H4")]
    [InlineData("YUV4MPEG2 H4")]
    [InlineData("YUV4MPEG2 W-4 H4")]
    [InlineData("YUV4MPEG2 W4 H4 F30")]
    [InlineData("YUV4MPEG2 W4 H4 C411")]
    [InlineData("YUV4MPEG2 W4 H4 C420p7")]
    public void BadHeadersAreRejected(string line) =>
        Assert.Throws<Y4mFormatException>(() => Y4mHeader.Parse(line));

    [Fact]
    public void ReaderReadsFramesWithTimestampsUntilEnd()
    {
        var header = "YUV4MPEG2 W4 H2 F25:1 C420jpeg\n";
        var frame0 = TestMedia.Frame(0, 4, 2);
        var frame1 = TestMedia.Frame(1, 4, 2);
        var reader = new Y4mReader(Stream(header, "FRAME Xts=1.5 Xdur=0.04 Xother\n", frame0, "FRAME\n", frame1));

        // 4x2 luma is 8 bytes, plus two 2x1 chroma planes.
        Assert.Equal(8 + 2 * 2, reader.Header.FrameBytes);
        var first = reader.ReadFrame()!;
        Assert.Equal((1.5, 0.04), (first.Xts, first.Xdur));
        Assert.Equal(frame0, first.Data);
        var second = reader.ReadFrame()!;
        Assert.Null(second.Xts);
        Assert.Equal(frame1, second.Data);
        // A stream ending right after a full frame gives null, not an error.
        Assert.Null(reader.ReadFrame());
    }

    [Fact]
    public void BrokenStreamsFail()
    {
        var header = "YUV4MPEG2 W4 H2 F25:1 C420jpeg\n";
        var truncated = new Y4mReader(Stream(header, "FRAME Xts=2\n", new byte[5]));
        var error = Assert.Throws<Y4mTruncatedException>(() => truncated.ReadFrame());
        // Only 5 of the 12 frame bytes are present; the exception carries the frame's Xts and both
        // counts.
        Assert.Equal((2.0, 12, 5), (error.Xts, error.ExpectedBytes, error.ActualBytes));

        Assert.Throws<Y4mFormatException>(() => new Y4mReader(Stream(header, "FRAMEX\n", new byte[12])).ReadFrame());
        Assert.Throws<Y4mFormatException>(() => new Y4mReader(Stream(header, "FRA")).ReadFrame());
        // An empty stream fails already in the constructor, where the header is read.
        Assert.Throws<Y4mFormatException>(() => new Y4mReader(Stream()));
    }

    private static MemoryStream Stream(params object[] parts)
    {
        var stream = new MemoryStream();
        foreach (var part in parts)
            stream.Write(part as byte[] ?? Encoding.ASCII.GetBytes((string)part));
        stream.Position = 0;
        return stream;
    }
}
