/*
 * Defines the contract between a backend that runs the encoder and a sink that receives the parsed
 * header, frames and output notices. It also defines the run result and the backend's exceptions.
 * Default members let implementations skip the optional hooks. PreviewReadGate lets a sink
 * throttle reading before each stream read.
 */
namespace HWEncVppPreview.Core;

public interface IPreviewSink
{
    void OnHeader(Y4mHeader header);
    void OnFrame(Y4mFrame frame);
    void OnOutput();
    /// <summary>
    /// The default completes at once, so a sink that does not override it never pauses reading.
    /// </summary>
    ValueTask BeforeReadAsync(CancellationToken cancellationToken) =>
        ValueTask.CompletedTask;
    void OnReadStateChanged(bool reading)
    {
    }
}

public sealed record PreviewRunResult(
    int ExitCode,
    string StandardError,
    bool IsCancelled = false)
{
    internal bool OutputStartApplied { get; init; }
}

public interface IPreviewBackend : IAsyncDisposable
{
    Task<PreviewRunResult> RunAsync(
        PreviewRequest request,
        IPreviewSink sink,
        CancellationToken cancellationToken = default);
    ValueTask AbortAsync();
    Task InitializeEncoderAsync(
        string encoderPath,
        CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
    /// <summary>
    /// Null means the backend gives no answer, which is what the default always returns.
    /// </summary>
    Task<bool?> GetHistoryRequirementAsync(
        PreviewRequest request,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<bool?>(null);
}

public sealed class PreviewBackendException : Exception
{
    public PreviewBackendException(string message, string standardError, Exception? innerException = null)
        : base(message, innerException) => StandardError = standardError;

    public string StandardError { get; }
}

/// <summary>
/// Thrown when the encoder lacks the preview features this build requires. Distinct from
/// <see cref="PreviewBackendException"/> so callers can tell it apart from a generic failure.
/// </summary>
public sealed class PreviewServerNotSupportedException : Exception
{
    public PreviewServerNotSupportedException(string message, Exception? innerException = null)
        : this(message, "", innerException) { }

    /// <summary>
    /// Carries the encoder's standard error, while the public overload passes an empty string.
    /// </summary>
    internal PreviewServerNotSupportedException(string message, string standardError, Exception? innerException)
        : base(message, innerException) => StandardError = standardError;

    public string StandardError { get; }
}

/// <summary>Waits for the sink before each stream read and reports the read state to it.</summary>
internal static class PreviewReadGate
{
    public static async ValueTask WaitAsync(
        IPreviewSink sink, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var wait = sink.BeforeReadAsync(cancellationToken);
        // The sink is told that reading stopped only when its wait is still pending.
        if (!wait.IsCompleted)
        {
            sink.OnReadStateChanged(false);
            // Wrapping the wait lets cancellation end it even if the sink's task ignores the
            // token.
            await wait.AsTask().WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            await wait.ConfigureAwait(false);
        }
        // Checked again so the sink is not told that reading resumed after cancellation.
        cancellationToken.ThrowIfCancellationRequested();
        sink.OnReadStateChanged(true);
    }
}
