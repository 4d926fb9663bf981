/*
 * Holds the state for one completion step: the kind, the text range to replace, the typed prefix,
 * and the option or parameter it targets.
 */
namespace HWEncVppPreview.Core;

public sealed record CompletionContext(
    CompletionKind Kind,
    int ReplaceStart,
    int ReplaceLength,
    string Prefix,
    HelpOptionSchema? Option,
    HelpValueSchema? Parameter)
{
    internal HelpSchema? Schema { get; init; }

    internal string? Source { get; init; }

    /// <summary>
    /// Empty unless an initializer sets it.
    /// </summary>
    internal IReadOnlySet<string> UsedParameters { get; init; } = new HashSet<string>();
}
