/*
 * Declares two enums, each member pinned to an explicit integer value.
 */
namespace HWEncVppPreview.Core;

public enum CompletionKind
{
    Option = 0,
    ParameterName = 1,
    ParameterValue = 2
}

public enum CompletionOrder
{
    Alphabetical = 0,
    Category = 1
}
