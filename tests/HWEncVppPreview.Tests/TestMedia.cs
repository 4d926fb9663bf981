/*
 * NewDirectory gives each test its own folder, WriteY4m fills a file frame by frame from Frame,
 * and tests call Frame again to get the exact bytes expected back for frame n.
 */
using System.Text;

namespace HWEncVppPreview.Tests;

/// <summary>
/// Small 8-bit 4:2:0 .y4m inputs made by the tests: frame n has luma (n * 8 + x + y) mod 256 and
/// neutral chroma, so every frame's bytes differ.
/// </summary>
internal static class TestMedia
{
    internal static string NewDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "hwenc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static string WriteY4m(string directory, int frames, int width = 16, int height = 16,
        int fpsNum = 30, int fpsDen = 1)
    {
        var path = Path.Combine(directory, $"input-{width}x{height}-{frames}f.y4m");
        using var stream = File.Create(path);
        stream.Write(Encoding.ASCII.GetBytes($"YUV4MPEG2 W{width} H{height} F{fpsNum}:{fpsDen} Ip A1:1 C420jpeg\n"));
        for (int n = 0; n < frames; n++)
        {
            stream.Write("FRAME\n"u8);
            stream.Write(Frame(n, width, height));
        }
        return path;
    }

    internal static byte[] Frame(int n, int width, int height)
    {
        // Both chroma planes, each rounded up to half size: 16x16 gives 2 * 8 * 8 = 128 bytes, and
        // 17x9 would give 2 * 9 * 5.
        var chroma = 2 * ((width + 1) / 2) * ((height + 1) / 2);
        var bytes = new byte[width * height + chroma];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bytes[y * width + x] = (byte)(n * 8 + x + y);
        bytes.AsSpan(width * height).Fill(128);
        return bytes;
    }
}
