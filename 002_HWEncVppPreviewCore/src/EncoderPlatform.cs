/*
 * Declares a three-member enum of platforms, numbered zero to two.
 */
using System.Text.Json;

namespace HWEncVppPreview.Core;

public enum EncoderPlatform
{
    Windows = 0,
    Linux = 1,
    Other = 2
}
