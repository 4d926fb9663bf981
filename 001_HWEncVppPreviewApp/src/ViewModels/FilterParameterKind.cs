/*
 * Defines eight named constants, valued zero through seven in declaration order.
 */
namespace HWEncVppPreview.App.ViewModels;

public enum FilterParameterKind
{
    Slider,
    Number,
    NumberOrChoice,
    Choice,
    Bool,
    Path,
    Text,
    FromTo,
}
