/*
 * Declares, inside MainWindow, a private holder for one pointer press on a text box: the values
 * captured when the press begins, plus two settable members.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using HWEncVppPreview.App.ViewModels;
using HWEncVppPreview.Core;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    // Drag-to-scrub state for a press on a text box.
    private sealed class PressState
    {
        public PressState(TextBox box, Point start, string text, ValueSpan span)
        {
            Box = box;
            Start = start;
            OriginalText = text;
            Span = span;
        }
        public TextBox Box { get; }
        public Point Start { get; }
        public string OriginalText { get; }
        public ValueSpan Span { get; }
        /// <summary>
        /// These two are the only settable members; everything else keeps the value the constructor
        /// captured.
        /// </summary>
        public bool IsScrubbing { get; set; }
        public int AppliedSteps { get; set; }
    }
}
