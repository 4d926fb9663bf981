/*
 * Internal disposable process wrapper exposing its id, exit state and standard streams.
 */
using System.Collections.Concurrent;

namespace HWEncVppPreview.Core;

internal interface IServerProcess : IDisposable
{
    int Id { get; }
    int ExitCode { get; }
    bool HasExited { get; }
    TextWriter StandardInput { get; }
    /// <summary>
    /// Output is a raw Stream, while input and error are text.
    /// </summary>
    Stream StandardOutput { get; }
    TextReader StandardError { get; }
    Task WaitForExitAsync();
    /// <summary>
    /// Takes a TimeProvider to measure the timeout.
    /// </summary>
    Task<bool> ReapAsync(TimeProvider clock, TimeSpan timeout);
}
