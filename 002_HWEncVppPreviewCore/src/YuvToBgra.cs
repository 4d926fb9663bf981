/*
 * Converts a frame's planar Y, U and V samples (8 to 16 bits, 4:2:0, 4:2:2, full-resolution chroma
 * or mono) into a packed width×height×4 array in B, G, R, A byte order. The public entry points
 * check ownership. ConvertCore then validates sizes and reads matrix, range, siting and transfer
 * from GetColorInfo, and either runs the SDR row helpers under Parallel.For or hands the frame to
 * ConvertHdr. For 4:2:0, both paths first widen each chroma row to full width in a pooled float
 * buffer, then blend two widened rows while converting each output row. Axis supplies the
 * neighbour indices and blend weight for every subsampled position.
 */
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;

namespace HWEncVppPreview.Core;

public static class YuvToBgra
{
    /// <summary>
    /// Maps a full-resolution coordinate onto two neighbouring chroma samples plus a blend weight,
    /// with both indices clamped into 0..length-1 so the edges repeat the border sample. Left
    /// siting traced: coordinate 4 gives first 2, second 3, weight 0; coordinate 5 gives 2, 3, 0.5.
    /// Centered siting: coordinate 4 gives 1, 2, 0.75; coordinate 5 gives 2, 3, 0.25.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Axis(int coordinate, bool centered, int length, out int first, out int second, out double fraction)
    {
        first = coordinate >> 1;
        if (centered)
        {
            // In centered siting an even coordinate lies a quarter sample before chroma sample
            // coordinate/2, so it blends from the previous sample at weight 0.75. At coordinate 0
            // this yields -1, which the clamp below turns into 0.
            bool even = (coordinate & 1) == 0;
            if (even) first--;
            fraction = even ? 0.75 : 0.25;
        }
        else
            fraction = (coordinate & 1) == 0 ? 0 : 0.5;
        // The second index is clamped before the first is, because it is derived from the
        // unclamped first. For width 5 (length 3) at coordinate 4, first is 2 and second clamps
        // from 3 back to 2.
        second = Math.Clamp(first + 1, 0, length - 1);
        first = Math.Clamp(first, 0, length - 1);
    }

    /// <summary>
    /// Derives the display-relevant colour metadata from free-form header tags. The tags are
    /// trimmed and lower-cased, and any unrecognised or absent tag falls back to a default.
    /// </summary>
    public static YuvColorInfo GetColorInfo(Y4mHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        // With no known matrix tag, the choice depends on frame size: 1280×720 exceeds 1024 wide
        // and selects BT.709, while 720×576 stays within both limits and selects BT.601.
        string matrix = Normalize(header.ColorMatrix) switch
        {
            "bt709" or "709" => "BT.709",
            "bt601" or "601" or "smpte170m" or "bt470bg" => "BT.601",
            "bt2020ncl" or "bt2020nc" or "bt2020-ncl" => "BT.2020 ncl",
            "smpte240m" or "smpte240" => "SMPTE 240M",
            _ => header.Width > 1024 || header.Height > 576 ? "BT.709" : "BT.601"
        };
        // Only the full, pc and jpeg tags select full range; anything else, including a missing
        // tag, is treated as limited (studio) range.
        string range = Normalize(header.ColorRange) is "full" or "pc" or "jpeg" ? "full" : "limited";
        // The default siting is center only for 4:2:0 frames whose ColorSpaceTag is exactly
        // "420jpeg". That comparison is case-sensitive and untrimmed, unlike the normalized tags.
        string location = Normalize(header.ChromaLocation) switch
        {
            "left" => "left",
            "center" => "center",
            "topleft" or "top-left" => "topleft",
            _ => header.Chroma == Y4mChroma.C420 && header.ColorSpaceTag == "420jpeg" ? "center" : "left"
        };
        string transfer = Normalize(header.Transfer);
        // Only PQ and HLG transfer tags mark the frame as HDR, and that flag routes ConvertCore to
        // ConvertHdr.
        bool hdr = transfer is "smpte2084" or "pq" or "arib-std-b67" or "hlg";
        return new(matrix, range, location, hdr);
    }

    /// <summary>
    /// Allocates and returns a new BGRA array. Frames that carry a RawOwner are rejected here, so
    /// they have to go through the RawFrameLease overload.
    /// </summary>
    public static byte[] Convert(Y4mFrame frame, HdrDisplaySettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.RawOwner is not null)
            throw new InvalidOperationException("owned変換にはleaseが必要です。");
        return ConvertCore(frame, settings, output: null);
    }

    /// <summary>
    /// Writes into a caller-supplied array that ConvertCore requires to be exactly width×height×4
    /// bytes and distinct from the input pixel array.
    /// </summary>
    public static void ConvertInto(Y4mFrame frame, byte[] output, HdrDisplaySettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.RawOwner is not null)
            throw new InvalidOperationException("owned変換にはleaseが必要です。");
        _ = ConvertCore(frame, settings, output);
    }

    /// <summary>
    /// Takes its own retained lease for the duration of the conversion; the using declaration
    /// disposes it when the method returns, including on exceptions.
    /// </summary>
    internal static void ConvertInto(RawFrameLease frame, byte[] output, HdrDisplaySettings? settings = null)
    {
        using RawFrameLease retained = frame.Retain("Conversion");
        ArgumentNullException.ThrowIfNull(output);
        _ = ConvertCore(retained.Frame, settings, output);
    }

    /// <summary>
    /// Shared by every entry point. When output is null it allocates the result array, otherwise it
    /// fills output and returns that same array.
    /// </summary>
    private static byte[] ConvertCore(
        Y4mFrame frame, HdrDisplaySettings? settings, byte[]? output)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(frame.Header);
        ArgumentNullException.ThrowIfNull(frame.RawPixels);

        var header = frame.Header;
        int width = header.Width;
        int height = header.Height;
        if (width <= 0 || height <= 0)
            throw new ArgumentException(CoreText.ImageSizePositive, nameof(frame));

        int bits = header.BitDepth;
        if (bits < 8 || bits > 16)
            throw new ArgumentException(CoreText.BitDepthUnsupported, nameof(frame));
        if (!Enum.IsDefined(header.Chroma))
            throw new ArgumentException(CoreText.ChromaUnsupported, nameof(frame));
        long pixels = (long)width * height;
        // The limit keeps the BGRA length within int: 0x1fff_ffff pixels × 4 is 0x7fff_fffc bytes,
        // just under int.MaxValue, so the later int casts and index products stay in range.
        if (pixels > 0x1fff_ffff)
            throw new ArgumentException(CoreText.ImageTooLarge, nameof(frame));
        // The comparison is against pixels × 4 in long arithmetic. Reusing the input array as
        // output is refused, because rows are written while other rows are still being read in
        // parallel.
        if (output is not null && (output.Length != pixels * 4 || output == frame.RawPixels))
            throw new ArgumentException(
                "出力は入力とは別の幅×高さ×4byteの配列にしてください。", nameof(output));

        int lumaSamples = (int)pixels;
        // Odd dimensions round up, so a 5×3 4:2:0 frame has 3×2 chroma samples per plane.
        int chromaWidth = header.Chroma is Y4mChroma.C420 or Y4mChroma.C422 ? (width + 1) / 2 : width;
        int chromaHeight = header.Chroma == Y4mChroma.C420 ? (height + 1) / 2 : height;
        int chromaSamples = header.Chroma == Y4mChroma.Mono ? 0 : checked(chromaWidth * chromaHeight);
        int sampleBytes = header.BytesPerSample;
        // Counts luma plus two chroma planes in samples, then in bytes. For 1920×1080 4:2:0 8-bit:
        // (2,073,600 + 2 × 518,400) × 1 = 3,110,400 bytes. Mono counts luma only.
        long expectedBytes = ((long)lumaSamples + 2L * chromaSamples) * sampleBytes;
        if (frame.RawByteLength != expectedBytes)
            throw new ArgumentException(CoreText.PlaneDataLengthInvalid(expectedBytes, frame.RawByteLength), nameof(frame));
        byte[] data = frame.RawPixels;

        var color = GetColorInfo(header);
        // HDR frames skip the SDR coefficients entirely and use default display settings when none
        // are given.
        if (color.IsHdr)
            return ConvertHdr(frame, settings ?? new HdrDisplaySettings(), output);
        (double redLuma, double blueLuma) = color.Matrix switch
        {
            "BT.709" => (0.2126, 0.0722),
            "BT.2020 ncl" => (0.2627, 0.0593),
            "SMPTE 240M" => (0.212, 0.087),
            _ => (0.299, 0.114)
        };
        // Kr and Kb come from the chosen matrix, Kg is whatever remains of 1, and BT.601 is the
        // fallback for any other matrix name.
        double greenLuma = 1 - redLuma - blueLuma;
        // The 8-bit reference levels scale by 2^(bits-8): in 10-bit limited range, black is 64,
        // neutral chroma 512, and the luma span 219 × 4 = 876.
        int sampleScale = 1 << (header.BitDepth - 8);
        bool full = color.Range == "full";
        int black = full ? 0 : 16 * sampleScale;
        int neutral = 128 * sampleScale;
        // Maps the luma excursion onto 0..255: limited 8-bit gives 255/219 ≈ 1.164, full-range
        // 10-bit gives 255/1023.
        double yFactor = 255.0 / (full ? (1 << header.BitDepth) - 1 : 219 * sampleScale);
        double chromaFactor = 255.0 / (full ? (1 << header.BitDepth) - 1 : 224 * sampleScale);
        // The standard inverse of the Y'CbCr equations with the range scale folded in. For BT.709
        // limited 8-bit, redCr = 2 × 0.7874 × 255/224 ≈ 1.793.
        double redCr = 2 * (1 - redLuma) * chromaFactor;
        double blueCb = 2 * (1 - blueLuma) * chromaFactor;
        // Green is reconstructed from luma minus the blue and red contributions, each weighted by
        // Kb(1−Kb)/Kg or Kr(1−Kr)/Kg.
        double greenCb = 2 * blueLuma * (1 - blueLuma) / greenLuma * chromaFactor;
        double greenCr = 2 * redLuma * (1 - redLuma) / greenLuma * chromaFactor;
        var result = output ?? new byte[lumaSamples * 4];

        if (header.Chroma == Y4mChroma.C420)
        {
            int expandedSamples = checked(width * chromaHeight);
            // The pool may return a larger array, so offsets use expandedSamples as the start of
            // the V half rather than the array length. The first half holds U and the second half
            // V, both already centred on zero.
            float[] expanded = ArrayPool<float>.Shared.Rent(checked(expandedSamples * 2));
            try
            {
                // The horizontal pass must complete for every chroma row before any output row
                // runs, because each output row reads two widened rows chosen by vertical
                // interpolation.
                Parallel.For(0, chromaHeight, y =>
                    ExpandChromaRow(y, color.ChromaLocation == "center", width, chromaWidth,
                        lumaSamples, chromaSamples, expandedSamples, sampleBytes, neutral,
                        data, expanded));
                // Vertical siting is centered for both left and center, and cosited only for
                // topleft.
                Parallel.For(0, height, y =>
                    ConvertSubsampledRow(y, header.Chroma, color.ChromaLocation != "topleft",
                        width, chromaHeight, expandedSamples, sampleBytes, black, yFactor,
                        redCr, blueCb, greenCb, greenCr, data, expanded, result));
            }
            finally { ArrayPool<float>.Shared.Return(expanded); }
        }
        else if (header.Chroma == Y4mChroma.C422)
        {
            // 4:2:2 keeps full vertical resolution, so each row interpolates horizontally inline
            // without a staging buffer.
            Parallel.For(0, height, y =>
                Convert422Row(y, color.ChromaLocation == "center", width, chromaWidth,
                    lumaSamples, chromaSamples, sampleBytes, black, neutral, yFactor, redCr,
                    blueCb, greenCb, greenCr, data, result));
        }
        else
        {
            // Full-resolution chroma and mono share this path. Mono frames never read the U or V
            // planes, which do not exist in their data.
            Parallel.For(0, height, y =>
                ConvertFullRow(y, header.Chroma == Y4mChroma.Mono, width, lumaSamples,
                    sampleBytes, black, neutral, yFactor, redCr, blueCb, greenCb, greenCr,
                    data, result));
        }
        return result;
    }

    /// <summary>
    /// Converts one row where luma and chroma indices coincide. U sits at lumaSamples and V at 2 ×
    /// lumaSamples, which is valid because the chroma planes here are luma-sized.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void ConvertFullRow(
        int y, bool mono, int width, int lumaSamples, int sampleBytes, int black, int neutral,
        double yFactor, double redCr, double blueCb, double greenCb, double greenCr,
        byte[] data, byte[]? result)
    {
        int row = y * width;
        int bgraRow = row * 4;
        for (int x = 0; x < width; x++)
        {
            // Luma offset and scale are applied before chroma is added, so limited-range black (16
            // in 8-bit) maps to 0 and white (235) maps to 255.
            double luma = (Sample(data, row + x, sampleBytes) - black) * yFactor;
            int u = 0, v = 0;
            if (!mono)
            {
                // Chroma is re-centred on neutral so that grey input contributes nothing; mono
                // keeps u and v at 0.
                u = Sample(data, lumaSamples + row + x, sampleBytes) - neutral;
                v = Sample(data, lumaSamples * 2 + row + x, sampleBytes) - neutral;
            }
            int offset = bgraRow + x * 4;
            // Bytes go out in blue, green, red, alpha order, with alpha always fully opaque.
            result![offset] = Clip(luma + blueCb * u);
            result[offset + 1] = Clip(luma - greenCb * u - greenCr * v);
            result[offset + 2] = Clip(luma + redCr * v);
            result[offset + 3] = 255;
        }
    }

    /// <summary>
    /// Converts one 4:2:2 row: each output x blends two horizontally adjacent chroma samples from
    /// the same row, with the weight chosen by Axis according to the siting.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void Convert422Row(
        int y, bool centered, int width, int chromaWidth, int lumaSamples, int chromaSamples,
        int sampleBytes, int black, int neutral, double yFactor, double redCr, double blueCb,
        double greenCb, double greenCr, byte[] data, byte[]? result)
    {
        int row = y * width;
        int chromaRow = y * chromaWidth;
        int bgraRow = row * 4;
        for (int x = 0; x < width; x++)
        {
            Axis(x, centered, chromaWidth, out int left, out int right, out double fraction);
            int firstU = Sample(data, lumaSamples + chromaRow + left, sampleBytes);
            int firstV = Sample(data, lumaSamples + chromaSamples + chromaRow + left, sampleBytes);
            // Linear interpolation is done on raw sample values before subtracting neutral, which
            // gives the same result as interpolating the centred values.
            double u = firstU + (Sample(data, lumaSamples + chromaRow + right, sampleBytes) - firstU) * fraction - neutral;
            double v = firstV + (Sample(data, lumaSamples + chromaSamples + chromaRow + right, sampleBytes) - firstV) * fraction - neutral;
            double luma = (Sample(data, row + x, sampleBytes) - black) * yFactor;
            int offset = bgraRow + x * 4;
            result![offset] = Clip(luma + blueCb * u);
            result[offset + 1] = Clip(luma - greenCb * u - greenCr * v);
            result[offset + 2] = Clip(luma + redCr * v);
            result[offset + 3] = 255;
        }
    }

    /// <summary>
    /// Widens one 4:2:0 chroma row to full width into the float staging buffer, using the same
    /// horizontal interpolation as the 4:2:2 path.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void ExpandChromaRow(
        int y, bool centered, int width, int chromaWidth, int lumaSamples, int chromaSamples,
        int expandedSamples, int sampleBytes, int neutral, byte[] data, float[] expanded)
    {
        int chromaRow = y * chromaWidth;
        int targetRow = y * width;
        for (int x = 0; x < width; x++)
        {
            Axis(x, centered, chromaWidth, out int left, out int right, out double fraction);
            int firstU = Sample(data, lumaSamples + chromaRow + left, sampleBytes);
            int firstV = Sample(data, lumaSamples + chromaSamples + chromaRow + left, sampleBytes);
            int secondU = Sample(data, lumaSamples + chromaRow + right, sampleBytes);
            int secondV = Sample(data, lumaSamples + chromaSamples + chromaRow + right, sampleBytes);
            // Neutral is removed here, so the consuming row passes use the widened values directly
            // as signed chroma.
            expanded[targetRow + x] = (float)(firstU + (secondU - firstU) * fraction - neutral);
            expanded[expandedSamples + targetRow + x] = (float)(firstV + (secondV - firstV) * fraction - neutral);
        }
    }

    /// <summary>
    /// Produces one output row from the widened buffer. Its vertical blend is between the two
    /// widened rows Axis picks; when chroma is not 4:2:0 it reads row y with weight 0.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void ConvertSubsampledRow(
        int y, Y4mChroma chroma, bool centeredY, int width, int chromaHeight,
        int expandedSamples, int sampleBytes, int black, double yFactor,
        double redCr, double blueCb, double greenCb, double greenCr,
        byte[] data, float[] expanded, byte[]? result)
    {
        int chromaRowIndex0 = y, chromaRowIndex1 = y;
        double vertical = 0;
        if (chroma == Y4mChroma.C420) Axis(y, centeredY, chromaHeight, out chromaRowIndex0, out chromaRowIndex1, out vertical);
        int chromaRow0 = chromaRowIndex0 * width;
        int chromaRow1 = chromaRowIndex1 * width;
        int row = y * width;
        int bgraRow = row * 4;
        for (int x = 0; x < width; x++)
        {
            double u = expanded[chromaRow0 + x];
            double v = expanded[expandedSamples + chromaRow0 + x];
            // Blends toward the second chroma row by the vertical weight; with weight 0 the first
            // row is used unchanged.
            u += (expanded[chromaRow1 + x] - u) * vertical;
            v += (expanded[expandedSamples + chromaRow1 + x] - v) * vertical;
            double luma = (Sample(data, row + x, sampleBytes) - black) * yFactor;
            int offset = bgraRow + x * 4;
            result![offset] = Clip(luma + blueCb * u);
            result[offset + 1] = Clip(luma - greenCb * u - greenCr * v);
            result[offset + 2] = Clip(luma + redCr * v);
            result[offset + 3] = 255;
        }
    }

    /// <summary>
    /// Reads sample number index rather than a byte offset. Two-byte samples are little-endian
    /// pairs, so index 3 reads bytes 6 and 7.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int Sample(byte[] data, int index, int bytes)
    {
        if (bytes == 1) return data[index];
        int offset = index * 2;
        return data[offset] | (data[offset + 1] << 8);
    }

    /// <summary>
    /// Rounds half away from zero and then saturates, so 254.5 becomes 255, -3.2 becomes 0 and 300
    /// becomes 255.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte Clip(double value)
        => (byte)Math.Clamp((int)Math.Round(value, MidpointRounding.AwayFromZero), 0, 255);

    /// <summary>
    /// Null becomes an empty string, which always falls to the default arm of the tag switches.
    /// </summary>
    private static string Normalize(string? value)
        => value?.Trim().ToLowerInvariant() ?? "";
    /// <summary>
    /// HDR conversion runs on floats, with luma and chroma normalised to 0..1 rather than 0..255.
    /// It linearises each channel, applies the reference-white gain (and the HLG system gain),
    /// soft-compresses highlights above the knee, optionally applies a primaries matrix, then
    /// encodes to bytes.
    /// </summary>
    private static byte[] ConvertHdr(Y4mFrame frame, HdrDisplaySettings settings, byte[]? destination)
    {
        // Settings are validated before the ratio below divides by ReferenceWhiteNits and by peak
        // minus the knee.
        settings.Validate();
        var header = frame.Header;
        var color = GetColorInfo(header);
        int width = header.Width;
        int height = header.Height;
        int luma = width * height;
        int bytes = header.BytesPerSample;
        int chromaWidth = header.Chroma is Y4mChroma.C420 or Y4mChroma.C422 ? (width + 1) / 2 : width;
        int chromaHeight = header.Chroma == Y4mChroma.C420 ? (height + 1) / 2 : height;
        int chroma = chromaWidth * chromaHeight;
        int scale = 1 << (header.BitDepth - 8);
        int neutral = 128 * scale;
        bool full = color.Range == "full";
        int black = full ? 0 : 16 * scale;
        float yf = 1f / (full ? (1 << header.BitDepth) - 1 : 219 * scale);
        float cf = 1f / (full ? (1 << header.BitDepth) - 1 : 224 * scale);
        (float redLuma, float blueLuma) = color.Matrix switch
        {
            "BT.709" => (0.2126f, 0.0722f),
            "BT.2020 ncl" => (0.2627f, 0.0593f),
            "SMPTE 240M" => (0.212f, 0.087f),
            _ => (0.299f, 0.114f)
        };
        float greenLuma = 1 - redLuma - blueLuma;
        // HLG is chosen by the transfer tag; any other HDR transfer takes the non-HLG branch of
        // the tone-mapping helpers.
        bool hlg = Normalize(header.Transfer) is "arib-std-b67" or "hlg";
        bool bt2020 = Normalize(header.ColorPrimaries) is "bt2020" or "2020";
        float referenceWhite = (float)settings.ReferenceWhiteNits;
        // Peak is expressed in units of reference white: PeakNits 1000 with ReferenceWhiteNits 200
        // gives 5.
        double peak = settings.PeakNits / settings.ReferenceWhiteNits;
        // Packs per-frame constants for HdrRow and HdrVectorRow. The shoulder term sets the
        // compression curve's steepness from the gap between peak and knee, and the chroma
        // coefficients follow the SDR formulas with the 1/range scale instead of 255/range.
        var parameters = new HdrParameters(
            hlg, bt2020, 1 / referenceWhite, (float)peak,
            (float)(4 - 1 / (peak - HdrToneMapping.Knee)),
            2 * (1 - redLuma) * cf, 2 * (1 - blueLuma) * cf,
            2 * blueLuma * (1 - blueLuma) / greenLuma * cf,
            2 * redLuma * (1 - redLuma) / greenLuma * cf);
        // Output has already been checked by ConvertCore to be null or exactly width×height×4
        // bytes.
        var output = destination ?? new byte[luma * 4];

        if (header.Chroma == Y4mChroma.C420)
        {
            // Mirrors the SDR 4:2:0 staging: widen all chroma rows first, then convert rows that
            // read two of them.
            int expandedSize = width * chromaHeight;
            float[] expanded = ArrayPool<float>.Shared.Rent(expandedSize * 2);
            try
            {
                Parallel.For(0, chromaHeight, y =>
                    ExpandChromaRow(y, color.ChromaLocation == "center", width,
                        chromaWidth, luma, chroma, expandedSize, bytes, neutral,
                        frame.RawPixels, expanded));
                Parallel.For(0, height, y =>
                {
                    double phase;
                    // Axis returns row indices, which are turned into buffer offsets by
                    // multiplying by width before they are passed to HdrRow.
                    Axis(y, color.ChromaLocation != "topleft", chromaHeight, out int row0, out int row1, out phase);
                    HdrRow(y, width, luma, bytes, black, yf, parameters, frame.RawPixels,
                        output, expanded, expandedSize, row0 * width, row1 * width, (float)phase,
                        chromaWidth, chroma, neutral, sub422: false, centered: false);
                });
            }
            finally { ArrayPool<float>.Shared.Return(expanded); }
        }
        else
        {
            // Non-4:2:0 layouts pass no staging buffer, which also disables the vector path; 4:2:2
            // interpolates inline and other layouts read chroma at the pixel index.
            Parallel.For(0, height, y =>
                HdrRow(
                    y, width, luma, bytes, black, yf, parameters, frame.RawPixels,
                    output, null, 0, 0, 0, 0, chromaWidth, chroma, neutral,
                    header.Chroma == Y4mChroma.C422, color.ChromaLocation == "center",
                    header.Chroma == Y4mChroma.Mono));
        }
        return output;
    }

    /// <summary>
    /// Converts one HDR row. When a staging buffer is present and AVX2 is available, a vector
    /// prefix of multiples of 8 pixels is done first, and the scalar loop finishes the remaining
    /// pixels from the returned x.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static void HdrRow(
        int y, int width, int luma, int bytes, float black, float yf,
        HdrParameters p, byte[] input, byte[] output, float[]? expanded,
        int expandedSize, int row0, int row1, float phase, int chromaWidth,
        int chroma, int neutral, bool sub422, bool centered, bool mono = false)
    {
        int row = y * width;
        int x = 0;
        if (expanded is not null && Avx2.IsSupported)
            x = HdrVectorRow(
                y, width, bytes, black, yf, p, input, output, expanded, expandedSize,
                row0, row1, phase);
        // The byte offset is recomputed from x so that the scalar tail continues exactly where the
        // vector part stopped.
        int offset = (row + x) * 4;
        for (; x < width; x++)
        {
            float u, v;
            if (expanded is not null)
            {
                // Row0 and row1 are already offsets into the U half, and expandedSize moves the
                // same offsets into the V half.
                u = expanded[row0 + x] + (expanded[row1 + x] - expanded[row0 + x]) * phase;
                v = expanded[expandedSize + row0 + x] + (expanded[expandedSize + row1 + x] - expanded[expandedSize + row0 + x]) * phase;
            }
            else if (sub422)
            {
                Axis(x, centered, chromaWidth, out int left, out int right, out double fraction);
                int chromaRow = y * chromaWidth;
                float firstU = Sample(input, luma + chromaRow + left, bytes);
                float firstV = Sample(input, luma + chroma + chromaRow + left, bytes);
                u = firstU + (Sample(input, luma + chromaRow + right, bytes) - firstU) * (float)fraction - neutral;
                v = firstV + (Sample(input, luma + chroma + chromaRow + right, bytes) - firstV) * (float)fraction - neutral;
            }
            else
            {
                // Full-resolution chroma planes are luma-sized, so V begins at 2 × luma.
                u = mono ? 0 : Sample(input, luma + row + x, bytes) - neutral;
                v = mono ? 0 : Sample(input, luma * 2 + row + x, bytes) - neutral;
            }
            // Normalised luma: limited 10-bit code 940 gives (940 − 64) / 876 = 1.
            float signal = (Sample(input, row + x, bytes) - black) * yf;
            float red = HdrToneMapping.Linearize(signal + p.RedCr * v, p.Hlg);
            float green = HdrToneMapping.Linearize(signal - p.GreenCb * u - p.GreenCr * v, p.Hlg);
            float blue = HdrToneMapping.Linearize(signal + p.BlueCb * u, p.Hlg);
            float inverseWhite = p.InverseWhite;
            // For HLG the gain is further multiplied by a factor computed from the linear
            // luminance using 0.2627, 0.678 and 0.0593 weights.
            if (p.Hlg) inverseWhite *= HdrToneMapping.HlgOotf(0.2627f * red + 0.678f * green + 0.0593f * blue);
            red *= inverseWhite;
            green *= inverseWhite;
            blue *= inverseWhite;
            float maximum = MathF.Max(red, MathF.Max(green, blue));
            // Channels at or below the knee pass unchanged. Above it, all three share one scale
            // factor so the ratios between them, and thus the hue, are kept.
            if (maximum > (float)HdrToneMapping.Knee)
            {
                float distance = maximum - (float)HdrToneMapping.Knee;
                // Excess d above the knee is compressed to knee + d/(1 + shoulder·d). Once the
                // maximum reaches peak, the scale becomes 1/maximum so the largest channel lands
                // exactly at 1.
                float scale = (maximum >= p.Peak ? 1 : (float)HdrToneMapping.Knee + distance / (1 + p.Shoulder * distance)) / maximum;
                red *= scale;
                green *= scale;
                blue *= scale;
            }
            // A fixed 3×3 matrix is applied only when the primaries tag is bt2020, after tone
            // mapping and before encoding.
            if (p.Bt2020)
            {
                float nextRed = 1.660491f * red - 0.5876411f * green - 0.07284986f * blue;
                float nextGreen = -0.12455048f * red + 1.1328999f * green - 0.008349422f * blue;
                float nextBlue = -0.018150764f * red - 0.1005789f * green + 1.1187297f * blue;
                red = nextRed;
                green = nextGreen;
                blue = nextBlue;
            }
            // Same B, G, R, A order as the SDR path.
            output[offset++] = HdrToneMapping.Encode(blue);
            output[offset++] = HdrToneMapping.Encode(green);
            output[offset++] = HdrToneMapping.Encode(red);
            output[offset++] = 255;
        }
    }

    /// <summary>
    /// Immutable per-frame constants shared by every row and copied into each row call.
    /// </summary>
    private readonly record struct HdrParameters(
        bool Hlg, bool Bt2020, float InverseWhite, float Peak, float Shoulder,
        float RedCr, float BlueCb, float GreenCb, float GreenCr);

    /// <summary>
    /// AVX2 version of HdrRow's 4:2:0 branch for 8 pixels at a time, using interpolated table
    /// lookups for the transfer, HLG gain and output encoding. It returns the first x it did not
    /// process.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveOptimization)]
    private static unsafe int HdrVectorRow(
        int y, int width, int bytes, float black, float yf, HdrParameters p,
        byte[] input, byte[] output, float[] expanded, int expandedSize,
        int row0, int row1, float phase)
    {
        var zero = Vector256<float>.Zero;
        var one = Vector256.Create(1f);
        var half = Vector256.Create(0.5f);
        var threshold = Vector256.Create((float)HdrToneMapping.Knee);
        var luminanceScale = Vector256.Create(yf);
        var blackLevel = Vector256.Create(black);
        var verticalPhase = Vector256.Create(phase);
        var inverseWhite = Vector256.Create(p.InverseWhite);
        var peak = Vector256.Create(p.Peak);
        var shoulder = Vector256.Create(p.Shoulder);
        var redCr = Vector256.Create(p.RedCr);
        var blueCb = Vector256.Create(p.BlueCb);
        var greenCb = Vector256.Create(p.GreenCb);
        var greenCr = Vector256.Create(p.GreenCr);
        // The arrays are pinned for the raw pointer loads, gathers and stores and are released
        // when the block ends.
        fixed (byte* inputPointer = input, outputPointer = output)
        fixed (float* chromaPointer = expanded)
        fixed (float* transferPointer = HdrToneMapping.TransferLookup(p.Hlg))
        fixed (float* gammaPointer = HdrToneMapping.GammaLookup)
        fixed (float* ootfPointer = HdrToneMapping.OotfLookup)
        {
            int x = 0;
            // Stops while at least 8 pixels remain, so the loads never run past the row; a width
            // of 7 returns 0 and leaves the whole row to the scalar loop.
            for (; x <= width - 8; x += 8)
            {
                int index = y * width + x;
                // 16-bit input loads 8 ushorts (16 bytes) and 8-bit input loads 8 bytes, both
                // zero-extended to 32-bit lanes.
                var lumaSamples = bytes == 2
                    ? Avx2.ConvertToVector256Int32(
                        Sse2.LoadVector128((ushort*)(inputPointer + index * 2)))
                    : Avx2.ConvertToVector256Int32(
                        Sse2.LoadScalarVector128((long*)(inputPointer + index)).AsByte());
                var signal = Avx.Multiply(Avx.Subtract(
                    Avx.ConvertToVector256Single(lumaSamples), blackLevel), luminanceScale);
                // Reads 8 consecutive widened U and V values from both chroma rows and blends them
                // vertically by the shared phase.
                var firstU = Avx.LoadVector256(chromaPointer + row0 + x);
                var firstV = Avx.LoadVector256(chromaPointer + expandedSize + row0 + x);
                var u = Avx.Add(firstU, Avx.Multiply(Avx.Subtract(
                    Avx.LoadVector256(chromaPointer + row1 + x), firstU), verticalPhase));
                var v = Avx.Add(firstV, Avx.Multiply(Avx.Subtract(
                    Avx.LoadVector256(chromaPointer + expandedSize + row1 + x), firstV),
                    verticalPhase));
                // The transfer table is indexed by the signal clamped to 0..1, so out-of-range
                // code values saturate before linearisation.
                var red = LookupVector(transferPointer, HdrToneMapping.TransferLookupSize,
                    Avx.Add(signal, Avx.Multiply(redCr, v)));
                var green = LookupVector(transferPointer, HdrToneMapping.TransferLookupSize,
                    Avx.Subtract(Avx.Subtract(signal, Avx.Multiply(greenCb, u)),
                        Avx.Multiply(greenCr, v)));
                var blue = LookupVector(transferPointer, HdrToneMapping.TransferLookupSize,
                    Avx.Add(signal, Avx.Multiply(blueCb, u)));
                var gain = inverseWhite;
                if (p.Hlg)
                {
                    var luminance = Avx.Add(Avx.Add(
                        Avx.Multiply(red, Vector256.Create(0.2627f)),
                        Avx.Multiply(green, Vector256.Create(0.678f))),
                        Avx.Multiply(blue, Vector256.Create(0.0593f)));
                    // The HLG gain table is indexed by the square root of luminance clamped to
                    // 0..1, instead of calling HlgOotf.
                    gain = Avx.Multiply(gain, LookupVector(ootfPointer, HdrToneMapping.TransferLookupSize,
                        Avx.Sqrt(Avx.Min(one, Avx.Max(zero, luminance)))));
                }
                red = Avx.Multiply(red, gain);
                green = Avx.Multiply(green, gain);
                blue = Avx.Multiply(blue, gain);
                var maximum = Avx.Max(red, Avx.Max(green, blue));
                // Excess is floored at 0 so lanes below the knee cannot divide by a negative
                // denominator, although the blend below discards their result anyway.
                var excess = Avx.Max(zero, Avx.Subtract(maximum, threshold));
                var compressed = Avx.Add(threshold, Avx.Divide(excess, Avx.Add(one,
                    Avx.Multiply(shoulder, excess))));
                // Lanes at or above peak take 1 as the compressed maximum, matching the scalar
                // rule.
                compressed = Avx.BlendVariable(compressed, one,
                    Avx.Compare(maximum, peak, FloatComparisonMode.OrderedGreaterThanOrEqualNonSignaling));
                // Lanes at or below the knee keep scale 1, so their division by a possibly zero
                // maximum is never used.
                var scale = Avx.BlendVariable(one, Avx.Divide(compressed, maximum),
                    Avx.Compare(maximum, threshold, FloatComparisonMode.OrderedGreaterThanNonSignaling));
                red = Avx.Multiply(red, scale);
                green = Avx.Multiply(green, scale);
                blue = Avx.Multiply(blue, scale);
                // Same coefficients as the scalar matrix, with the signs written as separate
                // subtractions.
                if (p.Bt2020)
                {
                    var nextRed = Avx.Subtract(Avx.Subtract(Avx.Multiply(red,
                        Vector256.Create(1.660491f)), Avx.Multiply(green,
                        Vector256.Create(0.5876411f))), Avx.Multiply(blue,
                        Vector256.Create(0.07284986f)));
                    var nextGreen = Avx.Subtract(Avx.Add(Avx.Multiply(red,
                        Vector256.Create(-0.12455048f)), Avx.Multiply(green,
                        Vector256.Create(1.1328999f))), Avx.Multiply(blue,
                        Vector256.Create(0.008349422f)));
                    var nextBlue = Avx.Add(Avx.Subtract(Avx.Multiply(red,
                        Vector256.Create(-0.018150764f)), Avx.Multiply(green,
                        Vector256.Create(0.1005789f))), Avx.Multiply(blue,
                        Vector256.Create(1.1187297f)));
                    red = nextRed;
                    green = nextGreen;
                    blue = nextBlue;
                }
                // The output gamma table is indexed by the square root of the clamped linear
                // value.
                red = LookupVector(gammaPointer, HdrToneMapping.GammaLookupSize,
                    Avx.Sqrt(Avx.Min(one, Avx.Max(zero, red))));
                green = LookupVector(gammaPointer, HdrToneMapping.GammaLookupSize,
                    Avx.Sqrt(Avx.Min(one, Avx.Max(zero, green))));
                blue = LookupVector(gammaPointer, HdrToneMapping.GammaLookupSize,
                    Avx.Sqrt(Avx.Min(one, Avx.Max(zero, blue))));
                // Adding 0.5 and truncating rounds the non-negative table results to the nearest
                // integer.
                var r = Avx.ConvertToVector256Int32WithTruncation(Avx.Add(red, half));
                var g = Avx.ConvertToVector256Int32WithTruncation(Avx.Add(green, half));
                var b = Avx.ConvertToVector256Int32WithTruncation(Avx.Add(blue, half));
                // Each lane packs 0xff in the top byte with red, green and blue below it. This
                // requires the channel values to lie within 0..255 so the shifts do not overlap.
                var pixels = Avx2.Or(Vector256.Create(unchecked((int)0xff00_0000)),
                    Avx2.Or(Avx2.ShiftLeftLogical(r, 16),
                    Avx2.Or(Avx2.ShiftLeftLogical(g, 8), b)));
                // On little-endian x86, each 32-bit lane is stored as bytes B, G, R, A, the same
                // layout the scalar loop writes.
                Avx.Store((int*)(outputPointer + index * 4), pixels);
            }
            return x;
        }
    }

    /// <summary>
    /// Interpolated table lookup for 8 lanes. The input is clamped to 0..1 and scaled by size, and
    /// the result is a linear blend between entries index and index+1.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static unsafe Vector256<float> LookupVector(
        float* table, int size, Vector256<float> input)
    {
        var position = Avx.Multiply(Avx.Min(Vector256.Create(1f), Avx.Max(
            Vector256<float>.Zero, input)), Vector256.Create((float)size));
        // When the input is exactly 1, position equals size, the index is capped at size−1 and the
        // fraction becomes 1. The table therefore has to hold size+1 entries for the second
        // gather.
        var index = Avx2.Min(Avx.ConvertToVector256Int32WithTruncation(position),
            Vector256.Create(size - 1));
        // The scale of 4 is the byte stride for float entries, so index counts elements rather
        // than bytes.
        var first = Avx2.GatherVector256(table, index, 4);
        var second = Avx2.GatherVector256(table, Avx2.Add(index, Vector256.Create(1)), 4);
        return Avx.Add(first, Avx.Multiply(Avx.Subtract(second, first),
            Avx.Subtract(position, Avx.ConvertToVector256Single(index))));
    }
}
