/*
 * Public enum of three condition kinds: presence, equality and inequality.
 */
namespace HWEncVppPreview.Core;

public enum HelpConditionKind
{
    Present = 0,
    Equals = 1,
    NotEquals = 2
}
