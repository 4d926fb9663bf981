/*
 * Reads a preview server's output stream line by line and turns it into typed events. Lines with
 * the "RGYPREVIEW " prefix become ready, probe, begin and end events, while a Y4M header and FRAME
 * lines are accepted only between BEGIN and END. The reader keeps per-request state (_inRequest
 * and the current Y4mReader), which BEGIN and END reset, so each request allows one header. Frames
 * are read either as plain frames or, when an ownership scope is given, as leases the caller owns.
 * When tracing is on, each line read and each event is timed and written with a reader id and
 * request id.
 */
using System.Diagnostics;

namespace HWEncVppPreview.Core;

public sealed record PreviewReady(IReadOnlyDictionary<string, string> Values) : PreviewEvent;

public sealed record PreviewProbe(long Id, bool DependsOnHistory, int Rc) : PreviewEvent;

public sealed record PreviewBegin(long Id) : PreviewEvent;

public sealed record PreviewHeader(Y4mHeader Header) : PreviewEvent;

public sealed record PreviewFrame(Y4mFrame Frame) : PreviewEvent;

public sealed record PreviewEnd(long Id, int Rc) : PreviewEvent;

public sealed class PreviewProtocolReader
{
    private const string Prefix = "RGYPREVIEW ";
    /// <summary>
    /// Shared counter that gives each reader its own trace id; it only advances when tracing is
    /// enabled, otherwise the id stays 0.
    /// </summary>
    private static long _nextTraceReaderId;
    private readonly long _traceReaderId = PerfTrace.Enabled
        ? Interlocked.Increment(ref _nextTraceReaderId)
        : 0;
    /// <summary>
    /// Id of the latest BEGIN or PROBE, set only while tracing, so trace records can be grouped by
    /// request.
    /// </summary>
    private long? _traceRequestId;
    private readonly Stream _stream;
    private bool _inRequest;
    private Y4mReader? _y4m;
    public PreviewProtocolReader(Stream stream)
    {
        // Line reads and frame body reads both go through this one buffered stream, and the
        // Y4mReader is built on it too, which keeps headers, FRAME lines and bodies in step.
        _stream = new BufferedStream(stream, 65536);
    }

    public PreviewEvent? ReadEvent() => ReadEventCore(null, 0, out _);

    /// <summary>
    /// Same as ReadEvent, but a frame comes back as a lease tied to scope and runId; frame is null
    /// for any other event.
    /// </summary>
    internal PreviewEvent? ReadOwnedEvent(RawOwnershipScope scope, long runId, out RawFrameLease? frame)
        => ReadEventCore(scope, runId, out frame);

    private PreviewEvent? ReadEventCore(RawOwnershipScope? scope, long runId, out RawFrameLease? ownedFrame)
    {
        ownedFrame = null;
        var trace = PerfTrace.Enabled;
        var eventStarted = trace ? Stopwatch.GetTimestamp() : 0;
        PreviewEvent? result = null;
        // completed stays false when an exception escapes, so the final trace record reports
        // "Error".
        var completed = false;
        try
        {
        string? line = null;
        var lineReadCompleted = false;
        var lineReadStarted = trace ? Stopwatch.GetTimestamp() : 0;
        try
        {
            line = Y4mReader.ReadLine(_stream);
            lineReadCompleted = true;
        }
        finally
        {
            if (trace)
                PerfTrace.Write(
                    "protocol.line",
                    new
                    {
                        ReaderId = _traceReaderId,
                        RequestId = _traceRequestId,
                        ElapsedMs = Stopwatch.GetElapsedTime(lineReadStarted).TotalMilliseconds,
                        LineLength = line?.Length,
                        Completed = lineReadCompleted
                    });
        }
        // A null line means the stream ended; this returns a null event rather than throwing, even
        // inside an open request.
        if (line is null)
        {
            completed = true;
            return null;
        }
        // Control lines are checked before the request check, so they can arrive outside a
        // request; ParseControlLine enforces their own ordering.
        if (line.StartsWith(Prefix, StringComparison.Ordinal))
        {
            result = ParseControlLine(line);
            if (trace && result is PreviewBegin begin) _traceRequestId = begin.Id;
            if (trace && result is PreviewProbe probe) _traceRequestId = probe.Id;
            completed = true;
            return result;
        }
        // Any other line outside BEGIN/END is a protocol error; the message carries at most the
        // first 80 characters.
        if (!_inRequest)
            throw new PreviewProtocolException(CoreText.ProtocolLineOutsideBegin(Short(line)));
        if (line.StartsWith("YUV4MPEG2", StringComparison.Ordinal))
        {
            // BEGIN clears _y4m, so a second header within the same request is rejected.
            if (_y4m is not null) throw new PreviewProtocolException(CoreText.DuplicateY4mHeader);
            var headerParseStarted = trace ? Stopwatch.GetTimestamp() : 0;
            var header = Y4mHeader.Parse(line);
            if (trace)
                PerfTrace.Write(
                    "protocol.header",
                    new
                    {
                        ReaderId = _traceReaderId,
                        RequestId = _traceRequestId,
                        ElapsedMs = Stopwatch.GetElapsedTime(headerParseStarted).TotalMilliseconds,
                        header.Width,
                        header.Height
                    });
            _y4m = new Y4mReader(_stream, header);
            result = new PreviewHeader(header);
            completed = true;
            return result;
        }
        // Matches a bare "FRAME" or "FRAME " followed by parameters, but not for example "FRAMES".
        if (line == "FRAME" || line.StartsWith("FRAME ", StringComparison.Ordinal))
        {
            if (_y4m is null) throw new PreviewProtocolException(CoreText.FrameBeforeY4mHeader);
            // Without a scope the body becomes an unowned frame; with one, the lease goes back
            // through ownedFrame and the event wraps the same frame.
            if (scope is null)
            {
                result = new PreviewFrame(_y4m.ReadFrameBody(line));
            }
            else
            {
                ownedFrame = _y4m.ReadOwnedFrameBody(line, scope, runId);
                result = new PreviewFrame(ownedFrame.Frame);
            }
            completed = true;
            return result;
        }
        throw new PreviewProtocolException(CoreText.ProtocolLineUnexpected(Short(line)));
        }
        finally
        {
            // Written on every exit: Event is the result type name, "EOF" for a clean end of
            // stream, or "Error" when an exception escaped.
            if (trace)
                PerfTrace.Write(
                    "protocol.event",
                    new
                    {
                        ReaderId = _traceReaderId,
                        RequestId = _traceRequestId,
                        Event = completed ? result?.GetType().Name ?? "EOF" : "Error",
                        Completed = completed,
                        ElapsedMs = Stopwatch.GetElapsedTime(eventStarted).TotalMilliseconds,
                        Xts = (result as PreviewFrame)?.Frame.Xts
                    });
        }
    }

    private PreviewEvent ParseControlLine(string line)
    {
        // Removing empty entries tolerates repeated spaces; the first token is the command, the
        // rest are key=value arguments.
        var tokens = line[Prefix.Length..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length == 0) throw new PreviewProtocolException(CoreText.ProtocolControlUnknown(Short(line)));
        // Tokens with no '=' or a leading '=' are silently dropped here; only PROBE rejects them.
        var kv = ParseKeyValues(tokens.Skip(1));
        switch (tokens[0])
        {
            case "READY":
                return new PreviewReady(kv);
            case "PROBE":
                // PROBE fails inside a request, when any argument lacks a key before '=', or when
                // a key repeats; "PROBE id=1 id=2 history=0 rc=0" has 3 distinct keys for 4
                // arguments and fails.
                if (_inRequest || tokens.Skip(1).Any(token => token.IndexOf('=') <= 0) ||
                    tokens.Skip(1).Select(token => token.Split('=')[0]).Distinct(StringComparer.Ordinal).Count() != tokens.Length - 1)
                    throw new PreviewProtocolException(CoreText.ServerEventMismatch);
                var history = RequireInt(kv, "history", line);
                // RequireInt would also accept "+1" or "01", so the raw text must be exactly "0"
                // or "1".
                if (kv.GetValueOrDefault("history") is not ("0" or "1"))
                    throw new PreviewProtocolException(CoreText.ProtocolNumberInvalid("history", Short(line)));
                return new PreviewProbe(RequireLong(kv, "id", line), history == 1, RequireInt(kv, "rc", line));
            case "BEGIN":
                if (_inRequest) throw new PreviewProtocolException(CoreText.BeginBeforeEnd);
                // Clearing the Y4M reader forces each request to send its own header before any
                // FRAME.
                _inRequest = true;
                _y4m = null;
                return new PreviewBegin(RequireLong(kv, "id", line));
            case "END":
                if (!_inRequest) throw new PreviewProtocolException(CoreText.EndBeforeBegin);
                _inRequest = false;
                _y4m = null;
                return new PreviewEnd(RequireLong(kv, "id", line), RequireInt(kv, "rc", line));
            default:
                throw new PreviewProtocolException(CoreText.ProtocolControlUnknown(Short(line)));
        }
    }

    /// <summary>
    /// A later duplicate key overwrites an earlier one, which READY, BEGIN and END accept.
    /// </summary>
    private static Dictionary<string, string> ParseKeyValues(IEnumerable<string> tokens)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var token in tokens)
        {
            var separatorIndex = token.IndexOf('=');
            if (separatorIndex > 0)
                result[token[..separatorIndex]] = token[(separatorIndex + 1)..];
        }
        return result;
    }

    private static int RequireInt(IReadOnlyDictionary<string, string> kv, string key, string line)
    {
        // Only a leading sign is allowed, so whitespace, group separators or values outside int
        // range all raise the error naming the key.
        if (!kv.TryGetValue(key, out var value) ||
            !int.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var result))
            throw new PreviewProtocolException(CoreText.ProtocolNumberInvalid(key, Short(line)));
        return result;
    }

    private static long RequireLong(IReadOnlyDictionary<string, string> kv, string key, string line)
    {
        if (!kv.TryGetValue(key, out var value) ||
            !long.TryParse(value, System.Globalization.NumberStyles.AllowLeadingSign, System.Globalization.CultureInfo.InvariantCulture, out var result))
            throw new PreviewProtocolException(CoreText.ProtocolNumberInvalid(key, Short(line)));
        return result;
    }

    /// <summary>
    /// A 100-character line, for example, becomes its first 80 characters followed by "...".
    /// </summary>
    private static string Short(string s) => s.Length <= 80 ? s : s[..80] + "...";
}
