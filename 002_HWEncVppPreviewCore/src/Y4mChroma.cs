/*
 * Public enum of four chroma layouts, numbered zero through three.
 */
namespace HWEncVppPreview.Core;

public enum Y4mChroma
{
    C420 = 0,
    C422 = 1,
    C444 = 2,
    Mono = 3
}
