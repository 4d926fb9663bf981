/*
 * Public enum of nine progress states, explicitly numbered zero through eight.
 */
using System.Text.Json;

namespace HWEncVppPreview.Core;

public enum PreviewProgress
{
    Processing = 0,
    ProbingInput = 1,
    SelectEncoderAndInput = 2,
    Done = 3,
    DoneCache = 4,
    DoneTargetNotReached = 5,
    Start = 6,
    End = 7,
    Error = 8
}
