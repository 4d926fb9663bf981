/*
 * Public enum of four filter line forms, numbered zero through three.
 */
namespace HWEncVppPreview.Core;

public enum FilterLineForm
{
    Parameters = 0,
    ShortValue = 1,
    None = 2,
    Unavailable = 3
}
