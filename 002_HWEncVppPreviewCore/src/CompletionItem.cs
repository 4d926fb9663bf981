/*
 * One offered suggestion, with its category, description and default flag.
 */
namespace HWEncVppPreview.Core;

public sealed record CompletionItem(string Text, string Category, string Description, bool IsDefault = false);
