/*
 * Decides how many seconds of warmup a preview request needs and moves its seek point back far
 * enough to cover them. RequiredWarmupSeconds gives the base answer, and PreparePhysical uses it
 * to build a physical request from a logical one. SafeStartSeconds reads the seek that
 * CommandBuilder plans for such a physical request and returns the first second whose output can
 * be relied on.
 */
namespace HWEncVppPreview.Core;

// 履歴依存の再同期に必要なwarmupを決める。
public static class PreviewWarmupPolicy
{
    public const double GopMarginSeconds = 1.0;
    public const double DefaultWarmupSeconds = 2.0;

    // 履歴に依存しない場合だけwarmupを不要とする。
    public static double RequiredWarmupSeconds(PreviewRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // explicit falseだけが時刻から位置決定できる証明になる。nullは履歴依存として扱う。
        return request.DependsOnHistory != false
            ? DefaultWarmupSeconds
            : 0.0;
    }

    // timestamp passthroughでない場合は既定warmupだけを付与する。
    // 原点が信頼でき履歴に依存しない場合だけwarmupを0にし、seek位置は0未満にしない。
    internal static PreviewRequest PreparePhysical(PreviewRequest request, bool background)
    {
        if (!request.Capabilities.TimestampPassthrough || request.TimestampOriginSeconds is not { })
            return request with { WarmupSeconds = DefaultWarmupSeconds };
        // Warmup can be dropped only when the origin is trusted and the request is independent of
        // history. The request must also be continuous, background, or a foreground request with
        // at most 2 seconds of pre-margin and no seek override.
        var foregroundWarmupMatchesPhysical = (request.Continuous || background ||
            request.PreMarginSeconds <= DefaultWarmupSeconds && request.SeekSecondsOverride is not { }) &&
            request.TimestampOriginTrusted &&
            RequiredWarmupSeconds(request) == 0;
        var warmup = foregroundWarmupMatchesPhysical
            ? 0.0
            : DefaultWarmupSeconds;
        if (background && !foregroundWarmupMatchesPhysical)
            return request with { WarmupSeconds = warmup };
        // Example: PreMargin 5 gives reducedPreMargin 3; PreMargin 1.5 gives 1, because the floor is
        // 1 second.
        var reducedPreMargin = Math.Max(1.0, request.PreMarginSeconds - DefaultWarmupSeconds);
        var seekLeadSeconds = foregroundWarmupMatchesPhysical
            ? reducedPreMargin
            : Math.Max(1.0 + warmup, request.PreMarginSeconds);
        return request with
        {
            WarmupSeconds = warmup,
            PreMarginSeconds = foregroundWarmupMatchesPhysical
                ? reducedPreMargin
                : request.PreMarginSeconds,
            SeekSecondsOverride = Math.Max(0, request.TargetSeconds - seekLeadSeconds)
        };
    }

    internal static double SafeStartSeconds(PreviewRequest physical, bool background)
    {
        var pre = CommandBuilder.Plan(physical).SeekSeconds ?? 0;
        return !background && physical.Capabilities.TimestampPassthrough && physical.TimestampOriginSeconds is not null && pre > 0
            ? pre + physical.WarmupSeconds
            : pre;
    }
}
