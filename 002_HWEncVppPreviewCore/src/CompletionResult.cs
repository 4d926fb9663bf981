/*
 * The edited text, the new caret position, and the context for continuing.
 */
namespace HWEncVppPreview.Core;

public sealed record CompletionResult(string Text, int Caret, CompletionContext Next);
