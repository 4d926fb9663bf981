/*
 * Holds the wait limits used across the preview core as one immutable record, with a default
 * instance built from the property initializers and an instance where every limit is infinite.
 * Callers override single limits with init or with syntax. The two static helpers check a value
 * before use: Finite substitutes a fallback for null, and Validate checks a value that is already
 * present.
 */
namespace HWEncVppPreview.Core;

// 各待機処理の既定timeout。
internal sealed record PreviewTimeouts
{
    /// <summary>
    /// Uses only the property initializers below, so changing an initializer changes every caller
    /// that relies on Default.
    /// </summary>
    internal static PreviewTimeouts Default { get; } = new();

    // 全項目を無限待ちにしたsentinel。
    internal static PreviewTimeouts Infinite { get; } = new()
    {
        Ready = Timeout.InfiniteTimeSpan,
        Initialization = Timeout.InfiniteTimeSpan,
        Probe = Timeout.InfiniteTimeSpan,
        Cancel = Timeout.InfiniteTimeSpan,
        Stop = Timeout.InfiniteTimeSpan,
        Input = Timeout.InfiniteTimeSpan,
        InputCleanup = Timeout.InfiniteTimeSpan,
        Watchdog = Timeout.InfiniteTimeSpan,
        DisposeGrace = Timeout.InfiniteTimeSpan,
        ControllerDispose = Timeout.InfiniteTimeSpan,
        Metadata = Timeout.InfiniteTimeSpan,
        ViewModelDispose = Timeout.InfiniteTimeSpan,
        CliHelp = Timeout.InfiniteTimeSpan,
        HelpCleanup = Timeout.InfiniteTimeSpan
    };
    // Initialization=既定30秒、Ready/Probe=既定3秒。
    internal TimeSpan Initialization { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan Ready { get; init; } = TimeSpan.FromSeconds(3);
    internal TimeSpan Probe { get; init; } = TimeSpan.FromSeconds(3);
    internal TimeSpan Cancel { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan Stop { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan Input { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan InputCleanup { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan Watchdog { get; init; } = TimeSpan.FromSeconds(30);
    internal TimeSpan DisposeGrace { get; init; } = TimeSpan.FromSeconds(2);
    internal TimeSpan ControllerDispose { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan Metadata { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan ViewModelDispose { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan CliHelp { get; init; } = TimeSpan.FromSeconds(5);
    internal TimeSpan HelpCleanup { get; init; } = TimeSpan.FromSeconds(5);

    // nullはその項目の既定値へ。明示時は有限で正(allowZero時は0も可)のTimeSpanだけを要求する。
    internal static TimeSpan Finite(TimeSpan? value, TimeSpan fallback, string parameterName, bool allowZero = false,
        bool allowInfinite = false)
    {
        // A null value takes the fallback before any check, so a bad fallback throws just as a bad
        // explicit value would; for example null with fallback 3 seconds returns 3 seconds.
        var resolved = value ?? fallback;
        // The sentinel is accepted here only when the caller opts in, and testing it first keeps
        // the negative-value check below from rejecting it.
        if (allowInfinite && resolved == Timeout.InfiniteTimeSpan)
            return resolved;
        // Negative always throws; zero throws unless allowZero is set. Because InfiniteTimeSpan is
        // negative, Finite rejects it unless allowInfinite is set; Validate always lets it through.
        if (resolved < TimeSpan.Zero || !allowZero && resolved == TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(parameterName);
        return resolved;
    }

    // Infinite sentinelはそのまま通し、それ以外は有限値として検証する。
    internal static TimeSpan Validate(TimeSpan value, string parameterName, bool allowZero = false,
        bool allowInfinite = false)
        => value == Timeout.InfiniteTimeSpan ? value : Finite(value, value, parameterName, allowZero, allowInfinite);

}
