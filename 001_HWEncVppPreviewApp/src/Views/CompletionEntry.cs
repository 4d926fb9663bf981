/*
 * One completion list row: a header when IsHeader is set, otherwise Text with Detail.
 */
using HWEncVppPreview.Core;

namespace HWEncVppPreview.App.Views;

public sealed class CompletionEntry
{
    public required string Text { get; init; }

    public bool IsHeader { get; init; }

    public string Detail { get; init; } = "";

    public CompletionItem? Item { get; init; }
}
