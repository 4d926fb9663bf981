/*
 * Launches external processes with redirected standard streams and bounds their cleanup by a
 * timeout. ReapBoundedAsync spends one CleanupDeadline across a kill step and a wait-for-exit
 * step. Each step goes through JoinAsync, which turns a timeout into a warning and a false result
 * instead of an exception. Tasks that are abandoned this way are passed to Observe, so a later
 * fault is still read. ShutdownDeadline gives callers one shared expiry task to race other work
 * against.
 */
using System.Diagnostics;
using System.Text;

namespace HWEncVppPreview.Core;

internal static class ProcessSupport
{
    public static Process Start(string path, IEnumerable<string> arguments, Action<ProcessStartInfo>? configure)
    {
        var info = new ProcessStartInfo(path)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardErrorEncoding = Encoding.UTF8,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
            info.ArgumentList.Add(argument);
        // The callback runs after the default settings and arguments are in place, so it can
        // override any of them.
        configure?.Invoke(info);
        // A null result from Process.Start is turned into an IOException.
        return Process.Start(info) ?? throw new IOException(CoreText.EncoderStartFailed);
    }

    public static void Kill(Process process)
    {
        try
        {
            if (!process.HasExited)
                process.Kill(entireProcessTree: true);
        }
        catch (InvalidOperationException)
        {
        }
        catch (System.ComponentModel.Win32Exception) when (process.HasExited)
        {
        }
    }

    public static Task ReapAsync(Process process)
        => ReapBoundedAsync(process, TimeProvider.System, TimeSpan.FromSeconds(5));

    public static async Task<bool> ReapBoundedAsync(
        Process process, TimeProvider clock, TimeSpan timeout)
    {
        PreviewTimeouts.Validate(timeout, nameof(timeout), allowInfinite: true);
        int? pid = null;
        try
        {
            // The pid is read once, up front, so both traced stages can report it. A process whose
            // Id cannot be read is traced with a null pid instead of failing.
            pid = process.Id;
        }
        catch (InvalidOperationException)
        {
        }
        var deadline = new CleanupDeadline(clock, timeout);
        Stage("kill_begin");
        // Kill runs on the thread pool so that a blocking kill can still be cut off by the
        // deadline. If the kill times out, the exit wait is skipped and the method returns false.
        if (!await JoinAsync(
                Task.Run(() => Kill(process)), clock,
                deadline.Remaining, "process.kill", pid).ConfigureAwait(false))
        {
            return false;
        }

        Stage("kill_end");
        // The exit wait gets only what the kill left of the shared budget. For example, with 5 s
        // in all and a kill taking 2 s, about 3 s remain here.
        bool exited = await JoinAsync(
            process.WaitForExitAsync(), clock,
            deadline.Remaining, "process.exit", pid).ConfigureAwait(false);
        if (exited)
            Stage("wait_exit_end");
        return exited;

        void Stage(string stage)
        {
            if (!PerfTrace.Enabled)
                return;
            PerfTrace.Write("process.reap.stage", new
            {
                stage,
                pid
            });
            PerfTrace.Flush();
        }
    }

    public static async Task<bool> JoinAsync(
        Task task, TimeProvider clock, TimeSpan timeout, string stage,
        int? pid = null)
    {
        try
        {
            // With a zero timeout, a task that has not finished times out at once. Faults from the
            // task itself are not caught and reach the caller.
            await task.WaitAsync(timeout, clock).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            WarnTimeout(stage, pid);
            Observe(task);
            return false;
        }
    }

    public static void WarnTimeout(string stage, int? pid = null)
    {
        Trace.TraceWarning($"Process cleanup timed out: stage={stage}, pid={pid}");
        if (!PerfTrace.Enabled)
            return;
        PerfTrace.Write("process.cleanup_timeout", new
        {
            stage,
            pid,
            timedOut = true
        });
        PerfTrace.Flush();
    }

    public static void Observe(Task task)
        => task.ContinueWith(
            static completed => completed.Exception,
            CancellationToken.None,
            TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);

    public static void DisposeAfter(IDisposable process, params Task[] tasks)
        => DisposeAfterAsync(process, tasks);

    public static Task DisposeAfterAsync(IDisposable process, params Task[] tasks)
    {
        // With TaskContinuationOptions.None, disposal runs once every task has finished, whether
        // it succeeded, faulted or was cancelled.
        var disposal = Task.WhenAll(tasks).ContinueWith(
            _ => process.Dispose(),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
        Observe(Task.WhenAll(tasks));
        Observe(disposal);
        return disposal;
    }
}

internal sealed class CleanupDeadline
{
    private readonly TimeProvider _clock;
    private readonly TimeSpan _timeout;
    private readonly long _started;

    public CleanupDeadline(TimeProvider clock, TimeSpan timeout)
    {
        _clock = clock;
        _timeout = timeout;
        _started = clock.GetTimestamp();
    }

    public TimeSpan Remaining => RemainingSince(_clock, _started, _timeout);

    internal static TimeSpan RemainingSince(
        TimeProvider clock, long started, TimeSpan timeout)
    {
        if (timeout == Timeout.InfiniteTimeSpan)
            return timeout;
        // The result is clamped at zero. With 5 s of timeout and 2 s elapsed, it is 3 s; with 7 s
        // elapsed, it is zero. An infinite timeout passes through unchanged.
        var remaining = timeout - clock.GetElapsedTime(started);
        return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }

    internal static TimeSpan Half(TimeSpan timeout)
        => timeout == Timeout.InfiniteTimeSpan
            ? timeout
            : TimeSpan.FromTicks(timeout.Ticks / 2);

    internal static TimeSpan Shorter(TimeSpan left, TimeSpan right)
    {
        // Infinite is treated as longer than any finite span, because as -1 ms it would otherwise
        // compare as the smallest.
        if (left == Timeout.InfiniteTimeSpan)
            return right;
        if (right == Timeout.InfiniteTimeSpan)
            return left;
        return left < right ? left : right;
    }
}

internal sealed class ShutdownDeadline : IDisposable
{
    internal Task Expiration { get; }
    private readonly CancellationTokenSource _timer = new();

    internal ShutdownDeadline(TimeProvider clock, TimeSpan timeout)
        => Expiration = Task.Delay(timeout, clock, _timer.Token);

    internal async Task WaitAsync(Task task)
    {
        // IsCompleted is checked again after WhenAny picks the expiry, so a task that finished at
        // the same moment is not reported as a timeout.
        if (!task.IsCompleted &&
            await Task.WhenAny(task, Expiration).ConfigureAwait(false) != task &&
            !task.IsCompleted)
        {
            throw new TimeoutException();
        }
        // Awaiting the task passes on its own exception or cancellation.
        await task.ConfigureAwait(false);
    }

    public void Dispose()
    {
        _timer.Cancel();
        _timer.Dispose();
    }
}
