/*
 * Builds retry requests after a preview window came back empty or short. The logical request is
 * left as it was, and the widened physical window is attached as RecoveryPhysicalWindow with its
 * own RecoveryPhysicalWindow cleared, so retries do not nest. Both methods read the current seek
 * from CommandBuilder.Plan and move it earlier or extend the post margin by an amount that doubles
 * with each attempt. They return false when the attempt is out of range or nothing can change.
 */
namespace HWEncVppPreview.Core;

public static class PreviewWindowRecovery
{
    public const int MaximumRetries = 2;
    // Before側は一度だけ再試行するので、許される最も広い段を使う。
    public const int StagedBefore = MaximumRetries - 1;
    // 空windowに対する後方seek再試行の上限回数。
    public const int MaximumEmptyRetries = 5;
    private const double GuardSeconds = 0.5;
    private const double ExtraMarginSeconds = 0.5;

    public static bool TryBacktrackEmpty(
        PreviewRequest logical, PreviewRequest physical, int attempt, out PreviewRequest expanded)
    {
        expanded = logical;
        var seek = CommandBuilder.Plan(physical).SeekSeconds ?? 0;
        if (attempt is < 0 or >= MaximumEmptyRetries || seek <= 0)
            return false;
        // Steps are 1, 2, 4, 8 and 16 seconds for attempts 0 to 4. For example, seek 10.0 on
        // attempt 2 gives 6.0, floored to milliseconds and clamped at 0.
        var step = Math.Pow(2, attempt);
        var earlier = Math.Max(0, Math.Floor((seek - step) * 1000) / 1000);
        expanded = logical with
        {
            RecoveryPhysicalWindow = physical with
            {
                TargetSeconds = logical.TargetSeconds,
                SeekSecondsOverride = earlier,
                PreMarginSeconds = Math.Max(0, logical.TargetSeconds - earlier),
                Continuous = true,
                DisableOutputStart = true,
                RecoveryPhysicalWindow = null
            }
        };
        return true;
    }

    public static bool TryExpand(
        PreviewRequest logical,
        PreviewWindowShortfall shortage,
        int attempt,
        out PreviewRequest expanded)
    {
        expanded = logical;
        if (attempt is < 0 or >= MaximumRetries || shortage.ReachedInputEnd && shortage.MissingTail)
            return false;

        var window = shortage.RequestedWindow;
        var currentPre = CommandBuilder.Plan(window).SeekSeconds ?? 0;
        var pre = currentPre;
        var post = window.PostMarginSeconds;
        var widen = Math.Pow(2, attempt);

        // 先頭不足だけ前方へ広げ、末尾不足だけ後方へ広げる。
        if (shortage.MissingHead)
        {
            if (currentPre <= 0)
                return false;
            var outputShortfall = Math.Max(
                shortage.FirstSeconds - currentPre,
                shortage.SafeStartSeconds - logical.TargetSeconds);
            // Example: seek 20, first frame at 21 and a smaller safe-start term give shortfall 1,
            // so attempt 1 yields 20 - (1 + 0.5 + 0.5) * 2 = 16.
            pre = Math.Max(
                0,
                currentPre - (Math.Max(0, outputShortfall) + GuardSeconds + ExtraMarginSeconds) * widen);
            pre = Math.Floor(pre * 1000) / 1000;
        }
        if (shortage.MissingTail)
        {
            var outputShortfall = Math.Max(
                0, logical.TargetSeconds - shortage.SafeEndSeconds);
            post += (outputShortfall + GuardSeconds + ExtraMarginSeconds) * widen;
        }

        // With neither MissingHead nor MissingTail set, both values stay unchanged and no retry is
        // offered.
        if (pre == currentPre && post == window.PostMarginSeconds)
            return false;
        var physical = window with
        {
            TargetSeconds = logical.TargetSeconds,
            SeekSecondsOverride = pre,
            PreMarginSeconds = Math.Max(0, logical.TargetSeconds - pre),
            PostMarginSeconds = post,
            Continuous = false,
            RecoveryPhysicalWindow = null
        };
        expanded = logical with { RecoveryPhysicalWindow = physical };
        return true;
    }
}
