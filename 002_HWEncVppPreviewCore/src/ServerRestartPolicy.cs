/*
 * Decides whether the server should be restarted after a request. A request-count limit is
 * combined with the exit code and with flags for protocol failure, process exit and the watchdog.
 */
namespace HWEncVppPreview.Core;

/// <summary>
/// リクエスト完了後にサーバーを再起動すべきかの判定。
/// </summary>
public sealed class ServerRestartPolicy
{
    public ServerRestartPolicy(int maxRequests = 200)
    {
        // A limit of 0 would make the count check true at zero completed requests, so zero and
        // negative limits are rejected.
        if (maxRequests <= 0) throw new ArgumentOutOfRangeException(nameof(maxRequests));
        MaxRequests = maxRequests;
    }

    public int MaxRequests { get; }

    /// <summary>
    /// リクエスト完了後にサーバーを再起動すべきか。
    /// completedRequests >= MaxRequests / exitCode が 0・-12・-24 以外 /
    /// プロトコル失敗 / プロセス終了 / ウォッチドッグ のいずれかで true。
    /// </summary>
    public bool ShouldRestart(
        int completedRequests, int exitCode, bool protocolFailure = false, bool processExited = false, bool watchdog = false)
    {
        // Exit codes 0, -12 and -24 are non-fatal. Any other code, such as 1 or -1, forces a
        // restart even below the request limit.
        bool exitFatal = exitCode is not (0 or -12 or -24);
        return completedRequests >= MaxRequests || exitFatal || protocolFailure || processExited || watchdog;
    }
}
