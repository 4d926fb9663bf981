/*
 * Reads yuv4mpeg2 video. Y4mReader consumes the stream header line through Y4mHeader.Parse. For
 * each FRAME line it parses optional Xts/Xdur values, then reads exactly Header.FrameBytes of
 * pixel payload. A frame either wraps a freshly allocated array or, when a RawOwnershipScope is
 * supplied, a buffer from a RawFrameLease, and that lease is disposed if the read fails. Lines are
 * read byte by byte up to LF, so the stream is left positioned exactly at the payload. Malformed
 * text raises Y4mFormatException, and a payload cut short raises Y4mTruncatedException.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace HWEncVppPreview.Core;

/// <summary>yuv4mpeg2 の解釈時の不整合。</summary>
public class Y4mFormatException : Exception
{
    public Y4mFormatException(string message) : base(message) { }
}

/// <summary>ヘッダー宣言サイズ分のバイトが揃わないまま EOF に達した。</summary>
public sealed class Y4mTruncatedException : Y4mFormatException
{
    /// <summary>
    /// Carries the frame's Xts value if its FRAME line had one. It also carries the byte count the
    /// header demanded and how many bytes arrived before end of stream.
    /// </summary>
    public Y4mTruncatedException(double? xts, int expectedBytes, int actualBytes)
        : base(CoreText.Y4mFrameTruncated(expectedBytes, actualBytes))
    {
        Xts = xts;
        ExpectedBytes = expectedBytes;
        ActualBytes = actualBytes;
    }

    public double? Xts { get; }
    public int ExpectedBytes { get; }
    public int ActualBytes { get; }
}

/// <summary>yuv4mpeg2 のストリームヘッダー（1 行 = "YUV4MPEG2 " + スペース区切りタグ列）。</summary>
public sealed class Y4mHeader
{
    public int Width { get; init; }
    public int Height { get; init; }
    public int FpsNum { get; init; }
    public int FpsDen { get; init; }
    public char Interlace { get; init; } = '?';
    public int SarNum { get; init; }
    public int SarDen { get; init; }
    /// <summary>クロマ方式。</summary>
    public Y4mChroma Chroma { get; init; }
    /// <summary>ビット深度（8–16）。</summary>
    public int BitDepth { get; init; } = 8;
    /// <summary>色空間タグの生値（例 "420jpeg"/"420p10"/"444p16"）。</summary>
    public string ColorSpaceTag { get; init; } = "420jpeg";
    /// <summary>X で始まる未知タグ（X プレフィックス付きキー → 値。値なしは空文字）。</summary>
    public IReadOnlyDictionary<string, string> ExtTags { get; init; } = new Dictionary<string, string>();

    /// <summary>
    /// Looked up by the full key including the X prefix. For example, the token XCOLORRANGE=LIMITED
    /// yields "LIMITED".
    /// </summary>
    public string? ColorRange => Extension("XCOLORRANGE");
    public string? ColorMatrix => Extension("XCOLORMATRIX");
    public string? ColorPrimaries => Extension("XCOLORPRIM");
    public string? Transfer => Extension("XTRANSFER");
    public string? ChromaLocation => Extension("XCHROMALOC");
    private string? Extension(string name) => ExtTags.TryGetValue(name, out string? v) ? v : null;

    /// <summary>
    /// A zero denominator (no F tag, or F30:0) gives 0 instead of dividing by zero. Signs are
    /// rejected by ParseInt, so the denominator cannot be negative.
    /// </summary>
    public double Fps => FpsDen > 0 ? (double)FpsNum / FpsDen : 0.0;
    /// <summary>1 サンプルのバイト数（9–16 ビットは 2 バイトのリトルエンディアン格納）。</summary>
    public int BytesPerSample => BitDepth <= 8 ? 1 : 2;

    /// <summary>クロマ 1 平面のサンプル数（420 は縦横、422 は横のみ半分に切り上げ。444 は輝度と同じ。Mono は 0）。</summary>
    public (int Width, int Height) ChromaPlaneSize => Chroma switch
    {
        Y4mChroma.C420 => ((Width + 1) / 2, (Height + 1) / 2),
        Y4mChroma.C422 => ((Width + 1) / 2, Height),
        Y4mChroma.C444 => (Width, Height),
        _ => (0, 0),
    };

    /// <summary>1 フレームのバイト数（Y:W×H + クロマ平面×2 × BPS。long で計算し int 超過は例外）。</summary>
    public int FrameBytes
    {
        get
        {
            (int wc, int hc) = ChromaPlaneSize;
            // Example: 1920×1080, 4:2:0, 10 bits gives 2073600 + 2×960×540 = 3110400 samples, and
            // at 2 bytes each that is 6220800 bytes.
            long samples = (long)Width * Height + (Chroma == Y4mChroma.Mono ? 0L : (long)2 * wc * hc);
            // checked turns an oversized frame into an OverflowException instead of a wrapped,
            // possibly negative size.
            return checked((int)(samples * BytesPerSample));
        }
    }

    /// <summary>ストリームヘッダー行（"YUV4MPEG2" + スペース区切りタグ）を解釈する。</summary>
    public static Y4mHeader Parse(string line)
    {
        // Only the prefix is checked, and tag parsing starts right after it.
        if (!line.StartsWith("YUV4MPEG2", StringComparison.Ordinal))
            throw new Y4mFormatException(CoreText.Y4mMagicInvalid(Truncate(line)));
        int w = 0, h = 0, fpsN = 0, fpsD = 0, sarN = 0, sarD = 0, bitDepth = 8;
        char interlace = '?';
        string colorSpace = "420jpeg";
        var extTags = new Dictionary<string, string>(StringComparer.Ordinal);
        // Tokens with unknown leading letters are ignored. A repeated tag overwrites the earlier
        // value.
        foreach (var tok in line["YUV4MPEG2".Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // RemoveEmptyEntries guarantees tok is non-empty, so tok[0] is valid. v may still be
            // empty, as in a bare "C".
            string v = tok[1..];
            switch (tok[0])
            {
                case 'W': w = ParseInt(v, tok); break;
                case 'H': h = ParseInt(v, tok); break;
                case 'F': (fpsN, fpsD) = ParseRatio(v, tok); break;
                case 'I': interlace = v.Length > 0 ? v[0] : '?'; break;
                case 'A': (sarN, sarD) = ParseRatio(v, tok); break;
                case 'C': colorSpace = v; break;
                case 'X':
                    int eq = tok.IndexOf('=');
                    // The key keeps its X prefix and only the first '=' splits. XFOO=a=b stores
                    // key XFOO with value "a=b", and a bare XFOO stores an empty string.
                    if (eq < 0) extTags[tok] = string.Empty; else extTags[tok[..eq]] = tok[(eq + 1)..];
                    break;
            }
        }
        // ParseInt accepts 0, so a zero or missing W or H is caught here.
        if (w <= 0 || h <= 0) throw new Y4mFormatException(CoreText.Y4mSizeInvalid(Truncate(line)));
        (Y4mChroma chroma, bitDepth) = ParseColorSpace(colorSpace);
        return new Y4mHeader
        {
            Width = w,
            Height = h,
            FpsNum = fpsN,
            FpsDen = fpsD,
            Interlace = interlace,
            SarNum = sarN,
            SarDen = sarD,
            Chroma = chroma,
            BitDepth = bitDepth,
            ColorSpaceTag = colorSpace,
            ExtTags = extTags,
        };
    }

    /// <summary>色空間タグを (クロマ方式, ビット深度) に分解する。</summary>
    internal static (Y4mChroma Chroma, int BitDepth) ParseColorSpace(string tag)
    {
        Y4mChroma chroma;
        string rest;
        // For example, "420p10" gives C420 with rest "p10", and "mono16" gives Mono with rest
        // "16".
        if (tag.StartsWith("mono", StringComparison.Ordinal)) { chroma = Y4mChroma.Mono; rest = tag[4..]; }
        else if (tag.StartsWith("420", StringComparison.Ordinal)) { chroma = Y4mChroma.C420; rest = tag[3..]; }
        else if (tag.StartsWith("422", StringComparison.Ordinal)) { chroma = Y4mChroma.C422; rest = tag[3..]; }
        else if (tag.StartsWith("444", StringComparison.Ordinal)) { chroma = Y4mChroma.C444; rest = tag[3..]; }
        else throw new Y4mFormatException(CoreText.ColorSpaceUnsupported(tag));
        // *jpeg/*mpeg2/*paldv はクロマ位置の違いのみでビット深度 8。Mono は p なし（mono16 など）でも表記できる。
        if (rest.Length == 0 || rest == "jpeg" || rest == "mpeg2" || rest == "paldv") return (chroma, 8);
        // Non-mono tags need a 'p' before the depth, so "42010" leaves depth empty and is
        // rejected. Mono accepts both "mono16" and "monop16".
        string depth = rest.StartsWith('p') ? rest[1..] : chroma == Y4mChroma.Mono ? rest : "";
        // NumberStyles.None allows digits only. Depths outside 8–16, such as "420p7" or "444p32",
        // fall through to the exception.
        if (depth.Length > 0
            && int.TryParse(depth, NumberStyles.None, CultureInfo.InvariantCulture, out int bits)
            && bits is >= 8 and <= 16)
            return (chroma, bits);
        throw new Y4mFormatException(CoreText.ColorSpaceUnsupported(tag));
    }

    private static int ParseInt(string s, string tok) =>
        int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int v) ? v : throw new Y4mFormatException(CoreText.Y4mTagInvalid(tok));

    private static (int, int) ParseRatio(string s, string tok)
    {
        int colon = s.IndexOf(':');
        // Both sides of the colon go through ParseInt, so F30000:1001 parses while "F30", "F:1"
        // and "F30:" throw.
        if (colon < 0) throw new Y4mFormatException(CoreText.Y4mTagInvalid(tok));
        return (ParseInt(s[..colon], tok), ParseInt(s[(colon + 1)..], tok));
    }

    /// <summary>
    /// Caps header text quoted in error messages at 80 characters plus an ellipsis.
    /// </summary>
    private static string Truncate(string s) => s.Length > 80 ? s[..80] + "..." : s;
}

/// <summary>yuv4mpeg2 の 1 フレーム（フレームヘッダー行の Xts/Xdur + ピクセル列）。</summary>
public sealed class Y4mFrame
{
    /// <summary>Y→Cb→Cr の順に平坦化したピクセル列（≤8 ビットは 1 バイト値、9–16 ビットは 2 バイトのリトルエンディアン）。</summary>
    private readonly byte[] _legacyData;

    /// <summary>
    /// Wraps a caller-supplied array with no owner. Data and RawPixels both return this same array
    /// reference.
    /// </summary>
    public Y4mFrame(Y4mHeader header, double? xts, double? xdur, byte[] data)
    {
        Header = header;
        Xts = xts;
        Xdur = xdur;
        _legacyData = data;
    }

    public Y4mHeader Header { get; }
    public double? Xts { get; }
    public double? Xdur { get; }
    /// <summary>
    /// Set only by the internal constructor. When it is null, frame and run ids report 0 and the
    /// byte length comes from the array.
    /// </summary>
    internal RawFrameOwner? RawOwner { get; }
    internal long FrameId => RawOwner?.FrameId ?? 0;
    internal long RawRunId => RawOwner?.RawRunId ?? 0;
    internal long RawByteLength => RawOwner?.Bytes ?? _legacyData.Length;
    internal byte[] RawPixels => RawOwner?.ReadBuffer() ?? _legacyData;

    /// <summary>
    /// Owner-backed frames leave _legacyData unassigned, so their pixels come from the owner and
    /// Data throws.
    /// </summary>
    internal Y4mFrame(Y4mHeader header, double? xts, double? xdur, RawFrameOwner owner, bool owned)
    {
        Header = header;
        Xts = xts;
        Xdur = xdur;
        RawOwner = owner;
    }

    /// <summary>互換用のピクセル列。owned raw のフレームでは例外を投げる。</summary>
    public byte[] Data => RawOwner is null
        ? _legacyData : throw new InvalidOperationException("owned rawは公開Dataへ出せません。");
}

/// <summary>Y4mHeader を保持し、後続フレームを 1 つずつ読み取る。</summary>
public sealed class Y4mReader
{
    private readonly Stream _stream;
    private static long _nextTraceReaderId;
    /// <summary>
    /// Ids are drawn only if tracing is enabled when the reader is created, otherwise the reader
    /// traces as 0. Interlocked keeps ids unique across threads.
    /// </summary>
    private readonly long _traceReaderId = PerfTrace.Enabled
        ? Interlocked.Increment(ref _nextTraceReaderId) : 0;

    public Y4mReader(Stream stream)
    {
        _stream = stream;
        // The header is consumed here, so the stream must start at the header line. A stream that
        // ends before any byte throws the empty-input error.
        string? headerLine = ReadLine(stream) ?? throw new Y4mFormatException(CoreText.Y4mEmpty);
        Header = Y4mHeader.Parse(headerLine);
    }

    /// <summary>
    /// For a stream whose header line was already consumed and parsed. Nothing is read here.
    /// </summary>
    internal Y4mReader(Stream stream, Y4mHeader header)
    {
        _stream = stream;
        Header = header;
    }

    public Y4mHeader Header { get; }

    /// <summary>次のフレームを読む。EOF に達したら null を返す。</summary>
    public Y4mFrame? ReadFrame()
    {
        // null only at a clean end of stream, meaning no bytes arrived before EOF. A partial last
        // line throws inside ReadLine.
        string? frameLine = ReadLine(_stream);
        if (frameLine is null) return null;
        return ReadFrameBody(frameLine);
    }

    internal Y4mFrame? ReadFrameBody(string frameLine) => ReadFrameBodyCore(frameLine, null, 0).Frame;
    /// <summary>
    /// Same as ReadFrame, but the pixel buffer comes from the scope and the caller receives the
    /// lease. It returns null at end of stream.
    /// </summary>
    internal RawFrameLease? ReadOwnedFrame(RawOwnershipScope scope, long runId)
    {
        string? frameLine = ReadLine(_stream);
        return frameLine is null ? null : ReadFrameBodyCore(frameLine, scope, runId).Lease;
    }
    internal RawFrameLease? ReadOwnedFrameBody(string line, RawOwnershipScope scope, long runId)
        => ReadFrameBodyCore(line, scope, runId).Lease;

    private (Y4mFrame Frame, RawFrameLease? Lease) ReadFrameBodyCore(
        string frameLine, RawOwnershipScope? scope, long runId)
    {
        bool traceEnabled = PerfTrace.Enabled;
        long entryTimestamp = traceEnabled ? Stopwatch.GetTimestamp() : 0;
        // Accepts a bare "FRAME" or "FRAME " followed by parameters. "FRAMEX" is rejected.
        if (frameLine != "FRAME" && !frameLine.StartsWith("FRAME ", StringComparison.Ordinal))
            throw new Y4mFormatException(CoreText.Y4mFrameExpected(frameLine));
        double? xts = null, xdur = null;
        // Skip(1) drops the FRAME token. Other parameters are ignored, and a number that fails to
        // parse leaves its value null instead of failing.
        foreach (var tok in frameLine.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1))
        {
            if (tok.StartsWith("Xts=", StringComparison.Ordinal)) xts = ParseDouble(tok[4..]);
            else if (tok.StartsWith("Xdur=", StringComparison.Ordinal)) xdur = ParseDouble(tok[5..]);
        }
        // Every frame uses the size derived from the stream header, because the FRAME line carries
        // no size.
        int size = Header.FrameBytes;
        double lineParseDurationMilliseconds = traceEnabled
            ? Stopwatch.GetElapsedTime(entryTimestamp).TotalMilliseconds : 0;
        long rentTimestamp = traceEnabled ? Stopwatch.GetTimestamp() : 0;
        // With a scope, the leased frame's RawPixels is filled in place. Without one, a new array
        // of exactly size bytes is allocated.
        RawFrameLease? lease = scope?.RentReader(Header, xts, xdur, runId);
        byte[] pix = lease is null ? new byte[size] : lease.Frame.RawPixels;
        try
        {
            double rentDurationMilliseconds = traceEnabled
                ? Stopwatch.GetElapsedTime(rentTimestamp).TotalMilliseconds : 0;
            long payloadTimestamp = traceEnabled ? Stopwatch.GetTimestamp() : 0;
            int total = 0, readCount = 0;
            // Stream.Read may return fewer bytes than requested, so the loop repeats until size
            // bytes have arrived.
            while (total < size)
            {
                int n = _stream.Read(pix, total, size - total);
                if (traceEnabled) readCount++;
                // A return of 0 before the frame is complete means end of stream. For example,
                // 6220800 expected with 4096 received reports both numbers.
                if (n <= 0) throw new Y4mTruncatedException(xts, size, total); // 要求と実受領の両方を診断対象とする
                total += n;
            }
            if (traceEnabled)
                PerfTrace.Write("y4m.frame", $"reader={_traceReaderId},xts={xts?.ToString(CultureInfo.InvariantCulture) ?? "none"},xdur={xdur?.ToString(CultureInfo.InvariantCulture) ?? "none"},bytes={size},line_parse_ms={lineParseDurationMilliseconds.ToString("0.###", CultureInfo.InvariantCulture)},rent_call_ms={rentDurationMilliseconds.ToString("0.###", CultureInfo.InvariantCulture)},payload_read_ms={Stopwatch.GetElapsedTime(payloadTimestamp).TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture)},read_count={readCount}");
            // The owned path returns the lease's frame, whose buffer was just filled. Otherwise a
            // new unowned frame wraps pix.
            return (lease?.Frame ?? new Y4mFrame(Header, xts, xdur, pix), lease);
        }
        catch
        {
            // On any failure, including truncation, the lease is released before rethrowing. On
            // success the caller owns the lease and must dispose it.
            lease?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Lenient by design: invalid text yields null instead of an exception.
    /// </summary>
    private static double? ParseDouble(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? v : null;

    internal static string? ReadLine(Stream stream)
    {
        // Reads one byte at a time so nothing past the LF is consumed, because the pixel payload
        // that follows must stay unread.
        var buffer = new List<byte>(64);
        while (true)
        {
            int b = stream.ReadByte();
            if (b < 0) break;
            // The LF is dropped, but a preceding CR stays in the string. Encoding.ASCII turns
            // non-ASCII bytes into '?'.
            if (b == 0x0A) return Encoding.ASCII.GetString(buffer.ToArray());
            buffer.Add((byte)b);
            // Once more than 4096 bytes arrive without an LF, reading throws, which bounds memory
            // when binary data is read as a line.
            if (buffer.Count > 4096) throw new Y4mFormatException(CoreText.Y4mLineTooLong);
        }
        // EOF with no bytes read is a clean end and returns null. EOF after some bytes means the
        // last line had no newline.
        if (buffer.Count == 0) return null;
        throw new Y4mFormatException(CoreText.Y4mMissingNewline);
    }
}
