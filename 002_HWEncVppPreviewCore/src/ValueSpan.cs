/*
 * Marks where one parameter's value sits in the text, by start offset and length.
 */
namespace HWEncVppPreview.Core;

public sealed record ValueSpan(int Start, int Length, HelpValueSchema Parameter);
