/*
 * Puts a BCL Process behind IServerProcess, passing through its id, exit state and standard
 * streams. Standard output is handed out as the raw byte stream, so binary output is read without
 * text decoding. Reaping with a clock and a timeout is delegated to
 * ProcessSupport.ReapBoundedAsync.
 */
using System.Diagnostics;

namespace HWEncVppPreview.Core;

/// <summary>BCL の <see cref="Process"/> による本番実装。</summary>
internal sealed class ServerProcess : IServerProcess
{
    private readonly Process _process;

    public ServerProcess(Process process) => _process = process;

    public int Id => _process.Id;
    public int ExitCode => _process.ExitCode;
    public bool HasExited => _process.HasExited;
    public TextWriter StandardInput => _process.StandardInput;
    public Stream StandardOutput => _process.StandardOutput.BaseStream;
    public TextReader StandardError => _process.StandardError;

    public Task WaitForExitAsync() => _process.WaitForExitAsync(CancellationToken.None);
    public Task<bool> ReapAsync(TimeProvider clock, TimeSpan timeout) =>
        ProcessSupport.ReapBoundedAsync(_process, clock, timeout);
    public void Dispose() => _process.Dispose();
}
