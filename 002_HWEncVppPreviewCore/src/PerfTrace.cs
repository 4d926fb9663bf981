/*
 * Appends one JSON line per event to the file named by HWENC_VIEWER_BENCH_TRACE, or does nothing
 * when that variable is unset or blank. The writer is opened once during static initialization.
 * Each record holds the milliseconds since then, the managed thread id and the caller's data.
 * Writes and flushes share one lock, so lines from different threads never interleave.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace HWEncVppPreview.Core;

/// <summary>Timestamped event sink for developer-only validation.</summary>
public static class PerfTrace
{
    private static readonly object Sync = new();
    private static readonly long Origin = Stopwatch.GetTimestamp();
    private static readonly StreamWriter? Writer = OpenWriter();
    /// <summary>
    /// Lets NaN or infinity values in data serialize instead of throwing.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals
    };

    public static bool Enabled => Writer != null;

    public static void Write(string eventName, object? data = null)
    {
        if (Writer == null)
            return;

        // The time is taken before the lock, so lines can appear slightly out of timestamp order.
        var elapsed = Stopwatch.GetElapsedTime(Origin).TotalMilliseconds;
        var thread = Environment.CurrentManagedThreadId;
        lock (Sync)
        {
            Writer.WriteLine(JsonSerializer.Serialize(new
            {
                t_ms = elapsed,
                @event = eventName,
                thread,
                data
            }, JsonOptions));
        }
    }

    // 位置引数だけのevent。値は配列のまま書く。
    public static void Write(string eventName, params object?[] data) => Write(eventName, (object?)data);

    public static void Flush()
    {
        lock (Sync)
            Writer?.Flush();
    }

    private static StreamWriter? OpenWriter()
    {
        var path = Environment.GetEnvironmentVariable("HWENC_VIEWER_BENCH_TRACE");
        if (string.IsNullOrWhiteSpace(path))
            return null;

        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (directory != null)
            Directory.CreateDirectory(directory);

        var stream = new FileStream(
            fullPath, FileMode.Append, FileAccess.Write, FileShare.Read);
        var writer = new StreamWriter(stream, new UTF8Encoding(false), 1 << 16);
        // Writes go through a 64 KiB buffer, so flushing at exit keeps the last records from being
        // lost.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Flush();
        return writer;
    }
}
