/*
 * Defines four named constants, from Single as zero to SideBySide as three.
 */
using System;
using Avalonia.Threading;

namespace HWEncVppPreview.App.ViewModels;

public enum PreviewCompareMode
{
    Single,
    Toggle,
    Split,
    SideBySide,
}
