using System;
using Avalonia.Threading;
using HWEncVppPreview.Core.Commands;
using HWEncVppPreview.Core.Model;

namespace HWEncVppPreview.App.ViewModels;

/// <summary>
/// Ways to compare the original and filtered frames in the preview.
/// </summary>
public enum PreviewCompareMode
{
    Single,
    Toggle,
    Split,
    SideBySide,
}
