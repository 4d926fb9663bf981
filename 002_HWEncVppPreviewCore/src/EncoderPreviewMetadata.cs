/*
 * Holds the records that carry encoder preview state, frame timing and frames, and a disposable
 * view that pairs one state snapshot with optional after and before frames while holding a lease.
 * A delivery tracker keeps weak references to the most recently delivered after and before frame
 * objects. It can then report whether a new frame is that same instance without keeping old frames
 * alive. Exception helpers flatten an exception chain into single-line text for diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace HWEncVppPreview.Core;

internal sealed record EncoderPreviewMetadata(string Version, string Help, HelpIndex HelpIndex, PreviewCapabilities Capabilities);

public readonly record struct EncoderPreviewFrameTiming(double InputSeconds, double? Xts, double? Xdur, double DurationSeconds);

public sealed record EncoderPreviewState(long Generation, long ViewRevision, double CurrentSeconds, double? DurationSeconds, InputInfo? Input, EncoderPreviewDisplayMode DisplayMode, PreviewProgress? Progress, bool IsBusy, bool IsBeforeBusy, string? Error, string? Diagnostics, bool BeforeUnavailable);

public sealed record EncoderPreviewFrame(Y4mFrame Frame, EncoderPreviewFrameTiming Timing, long Generation, bool IsProvisional = false);

public sealed class EncoderPreviewView : IDisposable
{
    private IDisposable? _lease;

    internal EncoderPreviewView(EncoderPreviewState state, EncoderPreviewFrame? after, EncoderPreviewFrame? before, IDisposable lease)
    {
        State = state;
        After = after;
        Before = before;
        _lease = lease;
    }

    public EncoderPreviewState State { get; }

    public EncoderPreviewFrame? After { get; }

    public EncoderPreviewFrame? Before { get; }

    /// <summary>
    /// Interlocked.Exchange clears the field before disposing, so repeated or concurrent Dispose
    /// calls release the lease at most once.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _lease, null)?.Dispose();
}

internal sealed class EncoderPreviewViewDelivery
{
    private WeakReference<Y4mFrame>? _after;
    private WeakReference<Y4mFrame>? _before;

    internal bool ReuseAfter(EncoderPreviewFrame frame) => IsSame(_after, frame);

    internal bool ReuseBefore(EncoderPreviewFrame frame) => IsSame(_before, frame);

    internal void Remember(EncoderPreviewFrame? after, EncoderPreviewFrame? before)
    {
        Remember(ref _after, after);
        Remember(ref _before, before);
    }

    /// <summary>
    /// The match is by object identity, not pixel content. A null reference or a target that has
    /// already been collected counts as not the same.
    /// </summary>
    private static bool IsSame(WeakReference<Y4mFrame>? previous, EncoderPreviewFrame frame) => previous is not null && previous.TryGetTarget(out var value) && ReferenceEquals(value, frame.Frame);

    /// <summary>
    /// A null frame clears the slot. Otherwise an existing WeakReference is retargeted instead of a
    /// new one being allocated.
    /// </summary>
    private static void Remember(ref WeakReference<Y4mFrame>? previous, EncoderPreviewFrame? frame)
    {
        if (frame is null)
        {
            previous = null;
        }
        else if (previous is null)
        {
            previous = new WeakReference<Y4mFrame>(frame.Frame);
        }
        else
        {
            previous.SetTarget(frame.Frame);
        }
    }
}

public static class ExceptionDiagnostics
{
    public static string[] Lines(Exception exception)
    {
        var values = new List<string>();
        // Follows only the InnerException chain, outermost first, producing one line per
        // exception.
        for (Exception? current = exception; current is not null; current = current.InnerException)
            values.Add(current.GetType().Name + ": " + current.Message.Replace("\r\n", " ", StringComparison.Ordinal).Replace('\r', ' ').Replace('\n', ' '));
        return [.. values];
    }

    public static string Format(Exception exception)
    {
        var lines = Lines(exception);
        // Lines is empty only when exception is null, because the loop adds one entry for each
        // non-null exception.
        return lines.Length == 0 ? "" : CoreText.ExceptionDetails + Environment.NewLine + string.Join(Environment.NewLine, lines);
    }
}
