/*
 * Internal enum of two preview failure kinds, numbered zero and one.
 */
namespace HWEncVppPreview.Core;

internal enum PreviewFailureKind
{
    NoDisplayableFrames = 0,
    ImageDisplayFailed = 1
}
