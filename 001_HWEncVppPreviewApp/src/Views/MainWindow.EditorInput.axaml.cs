/*
 * Handles input for the main window's filter editor and the surrounding controls. Filter-line text
 * boxes drive a completion popup: text edits, caret keys and Ctrl+Space refresh it, and arrow,
 * Tab, Enter and Escape navigate or apply it. A press on a numeric value can become a vertical
 * drag that scrubs the number, tracked in _press from PointerPressed through PointerMoved to
 * PointerReleased. Programmatic text writes go through SetBoxText, whose _suppressCompletion flag
 * keeps FilterLine_TextChanged from reopening the popup. Parameter sliders, number boxes, file
 * browsing, zoom, seeking and language updates are wired here as well.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HWEncVppPreview.Core;
using HWEncVppPreview.App.Controls;
using HWEncVppPreview.App.Localization;
using HWEncVppPreview.App.ViewModels;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Raises _suppressCompletion while writing so the resulting TextChanged is ignored; the
    /// finally block resets it even if a setter throws. The caret is clamped to the new text, so
    /// caret 12 on a 10-character text lands at 10.
    /// </summary>
    private void SetBoxText(TextBox box, string text, int caret)
    {
        _suppressCompletion = true;
        try
        {
            box.Text = text;
            box.CaretIndex = Math.Clamp(caret, 0, text.Length);
            box.ClearSelection();
        }
        finally
        {
            _suppressCompletion = false;
        }
    }

    /// <summary>
    /// Steps with wraparound and skips header rows, trying at most Count positions so a list of
    /// only headers still ends. Adding Count keeps the value non-negative before the modulo: with 5
    /// items, index 0 and direction -1 gives (0-1+5)%5 = 4; from no selection (-1) with +1 it gives
    /// 0.
    /// </summary>
    private void MoveCompletionSelection(int direction)
    {
        var items = CompletionList.ItemsSource as List<CompletionEntry>;
        if (items is null || items.Count == 0) return;
        var idx = CompletionList.SelectedIndex;
        for (var i = 0; i < items.Count; i++)
        {
            idx = (idx + direction + items.Count) % items.Count;
            if (!items[idx].IsHeader) break;
        }
        CompletionList.SelectedIndex = idx;
        CompletionList.ScrollIntoView(idx);
    }

    private void FilterLine_LostFocus(object? sender, RoutedEventArgs e)
    {
        // Deferred to Background priority so focus has settled; the popup stays open while its box
        // has focus again or the pointer is over the popup, letting a click on an entry be handled
        // first.
        Dispatcher.UIThread.Post(
            () =>
            {
                var box = _completionBox;
                if (box is not null && !box.IsFocused && !CompletionBorder.IsPointerOver)
                    CloseCompletion();
            },
            DispatcherPriority.Background);
    }

    private void FilterLine_TextChanged(object? sender, TextChangedEventArgs e)
    {
        // Ignores programmatic writes from SetBoxText and each text change produced by scrubbing.
        if (_suppressCompletion || _press?.IsScrubbing == true) return;
        var box = FilterLineOf(e.Source);
        if (box is null || !box.IsFocused) return;
        // Posted so the refresh reads the finished text and caret, and focus is re-checked when it
        // runs.
        Dispatcher.UIThread.Post(() =>
        {
            if (box.IsFocused) RefreshCompletion(box);
        });
    }

    private void Completion_KeyDown(object? sender, KeyEventArgs e)
    {
        var box = FilterLineOf(e.Source);
        if (box is null) return;
        // Ctrl+Space works even when the popup is closed or belongs to another box.
        if (e.Key == Key.Space && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            RefreshCompletion(box);
            e.Handled = true;
            return;
        }
        if (!IsCompletionOpen || !ReferenceEquals(box, _completionBox)) return;
        switch (e.Key)
        {
            case Key.Down:
                MoveCompletionSelection(1);
                break;
            case Key.Up:
                MoveCompletionSelection(-1);
                break;
            case Key.Tab:
            case Key.Enter:
                // Entries without an Item cannot be applied, so Tab or Enter on them only closes
                // the popup.
                if (CompletionList.SelectedItem is CompletionEntry { Item: { } item })
                    ApplyCompletion(item);
                else
                    CloseCompletion();
                break;
            case Key.Escape:
                CloseCompletion();
                break;
            case Key.Left:
            case Key.Right:
            case Key.Home:
            case Key.End:
                // These keys stay unhandled so the caret moves normally; the refresh runs
                // afterwards against the new caret position.
                Dispatcher.UIThread.Post(() =>
                {
                    if (box.IsFocused) RefreshCompletion(box);
                });
                return;
            default:
                return;
        }
        e.Handled = true;
    }

    private void CompletionList_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // The press is consumed here; the ListBoxItem is found by walking up from the hit visual,
        // including the visual itself.
        e.Handled = true;
        var item = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true);
        if (item?.DataContext is CompletionEntry { Item: { } completion })
            ApplyCompletion(completion);
    }

    private void AddLine_Click(object? sender, RoutedEventArgs e)
    {
        // Posted at Background priority so the command's changes are in place before focus is
        // moved.
        Dispatcher.UIThread.Post(FocusSelectedFilterLine, DispatcherPriority.Background);
    }

    private void OpenCompletionIfEmpty(TextBox box)
    {
        // Completion opens on focus only for an empty line; typed text is left alone.
        if (string.IsNullOrEmpty(box.Text))
        {
            Dispatcher.UIThread.Post(
                () =>
                {
                    if (box.IsFocused) RefreshCompletion(box);
                },
                DispatcherPriority.Background);
        }
    }

    private void Value_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Cleared first so a rejected press (right button, double click, no schema) leaves no
        // stale drag state.
        _press = null;
        if (FilterLineOf(e.Source) is not { } box || Schema is not { } schema) return;
        if (!e.GetCurrentPoint(box).Properties.IsLeftButtonPressed || e.ClickCount != 1) return;
        var text = box.Text ?? "";
        // Span is the parameter value under the pointer, or null when no character index is hit or
        // no value sits there.
        var span = CharIndexAt(box, e) is { } index ? FilterCompletion.ValueAt(text, index, schema) : null;
        _press = new PressState(box, e.GetPosition(this), text, span);
    }

    private void Value_PointerMoved(object? sender, PointerEventArgs e)
    {
        var press = _press;
        if (press is null) return;
        var delta = e.GetPosition(this) - press.Start;

        // The first movement past DragDecisionPixels decides the gesture: mostly horizontal
        // abandons it, vertical on a numeric span starts scrubbing. IsNumeric is false for a null
        // span, so Span is non-null beyond this point.
        if (!press.IsScrubbing)
        {
            if (Math.Abs(delta.X) >= DragDecisionPixels && Math.Abs(delta.X) >= Math.Abs(delta.Y))
            {
                _press = null;      // a horizontal drag stays a normal text selection
                return;
            }
            if (Math.Abs(delta.Y) < DragDecisionPixels || !IsNumeric(press.Span)) return;
            press.IsScrubbing = true;
            press.Box.Cursor = new Cursor(StandardCursorType.SizeNorthSouth);
            CloseCompletion();
        }

        e.Handled = true;
        // Screen Y grows downward, so dragging up gives positive steps; Truncate rounds toward
        // zero, so a drag of -2.7 step heights yields 2 steps.
        var steps = (int)Math.Truncate(-delta.Y / ScrubStepPixels);
        if (steps == press.AppliedSteps) return;
        press.AppliedSteps = steps;

        var fine = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        // Each move replays all steps from the text captured at press time, so dragging back
        // toward the start undoes nudges instead of accumulating them.
        var text = press.OriginalText;
        var caret = press.Span.Start;
        for (var i = 0; i < Math.Abs(steps); i++)
        {
            var nudge = NumberNudge.TryNudge(text, caret, Math.Sign(steps), fine, press.Span.Parameter.Range);
            // A null nudge ends the loop early, keeping the last value that could be produced.
            if (nudge is null) break;
            text = nudge.Text;
            caret = nudge.Caret;
        }
        SetBoxText(press.Box, text, caret);
    }

    private void Value_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Clearing _press first ends the gesture even when the branches below do nothing.
        if (_press is not { } press) return;
        _press = null;

        if (press.IsScrubbing)
        {
            press.Box.Cursor = null;
            e.Handled = true;
            return;
        }
        // A plain click on a value that has listed values, or is a bool, opens value completion;
        // it is posted so the caret and text have settled before the context is computed.
        if (press.Span is { } span && HasChoices(span.Parameter) && Schema is { } schema)
        {
            var box = press.Box;
            Dispatcher.UIThread.Post(
                () =>
                {
                    var context = FilterCompletion.GetContext(box.Text ?? "", span.Start, schema);
                    if (context?.Kind == CompletionKind.ParameterValue) ShowCompletion(box, context);
                });
        }
    }

    private static bool IsNumeric(ValueSpan? span)
    {
        var type = span?.Parameter.Type;
        // Substring match on the type name, so any type text containing "int" or "float" counts as
        // numeric.
        return type is not null && (type.Contains("int") || type.Contains("float"));
    }

    private static bool HasChoices(HelpValueSchema parameter)
    {
        return parameter.Values.Count > 0 || parameter.Type == "bool";
    }

    /// <summary>
    /// Returns null until the box's template has produced a TextPresenter.
    /// </summary>
    private static TextPresenter? PresenterOf(TextBox box)
        => box.GetVisualDescendants().OfType<TextPresenter>().FirstOrDefault();

    private static int? CharIndexAt(TextBox box, PointerEventArgs e)
    {
        if (PresenterOf(box) is not { } presenter) return null;
        var position = e.GetPosition(presenter);
        var hit = presenter.TextLayout.HitTestPoint(position);
        // The hit position is clamped to the box text so it can index into that string.
        return Math.Clamp(hit.TextPosition, 0, (box.Text ?? "").Length);
    }

    private static double CaretX(TextBox box, int index)
    {
        if (PresenterOf(box) is not { } presenter) return 0;
        // The index is clamped first; 0 is returned when there is no presenter or the point cannot
        // be translated into box coordinates.
        var rect = presenter.TextLayout.HitTestTextPosition(Math.Clamp(index, 0, (box.Text ?? "").Length));
        return presenter.TranslatePoint(new Point(rect.X, 0), box)?.X ?? 0;
    }

    private void InitializeForm()
    {
        // A pick from the flyout catalog also closes the flyout; a pick from the inline catalog
        // keeps that catalog in place.
        FlyoutCatalog.FilterChosen += (_, optionName) =>
        {
            AddFilterButton.Flyout?.Hide();
            AddFilter(optionName);
        };
        InlineCatalog.FilterChosen += (_, optionName) => AddFilter(optionName);
        AddFilterButton.Flyout!.Opened += (_, _) => Dispatcher.UIThread.Post(FlyoutCatalog.Reset, DispatcherPriority.Background);
        DataContextChanged += (_, _) => FlyoutCatalog.Items = ViewModel?.FilterCatalog;
        AddHandler(RangeBase.ValueChangedEvent, ParameterSlider_ValueChanged, RoutingStrategies.Bubble);
        // Tunnel routing with handledEventsToo records the slider before it handles the press,
        // even if a handler marks the event handled.
        AddHandler(
            InputElement.PointerPressedEvent,
            (_, e) => _activeSlider = ParameterSliderOf(e.Source),
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // Cleared in a post so a ValueChanged raised during the release still sees the slider as
        // active.
        AddHandler(
            InputElement.PointerReleasedEvent,
            (_, _) => Dispatcher.UIThread.Post(() => _activeSlider = null),
            RoutingStrategies.Tunnel,
            handledEventsToo: true);
        // Wheel and key events tunnel so a number box's nudge runs before the box itself handles
        // the wheel or arrow key.
        AddHandler(
            InputElement.PointerWheelChangedEvent,
            ParameterValue_PointerWheelChanged,
            RoutingStrategies.Tunnel);
        AddHandler(
            InputElement.KeyDownEvent,
            ParameterValue_KeyDown,
            RoutingStrategies.Tunnel);
    }

    private void AddFilter(string optionName)
    {
        if (ViewModel is not { } viewModel) return;
        viewModel.AddFilterCommand.Execute(optionName);
        // Scrolling is posted so the new line has been laid out before it is brought into view.
        if (viewModel.SelectedFilterLine is { } line)
            Dispatcher.UIThread.Post(() => FilterList.ScrollIntoView(line), DispatcherPriority.Background);
    }

    /// <summary>
    /// Only sliders carrying the "param" class are treated as parameter sliders.
    /// </summary>
    private static Slider? ParameterSliderOf(object? source)
        => source is not Visual visual
           || visual.FindAncestorOfType<Slider>(true) is not { } slider
           || !slider.Classes.Contains("param")
            ? null
            : slider;

    private static FilterParameterViewModel? NumberParameterOf(object? source)
        => source is Visual visual
           && visual.FindAncestorOfType<TextBox>(true) is { } box
           && box.Classes.Contains("number")
           && box.DataContext is FilterParameterViewModel parameter
            ? parameter
            : null;

    /// <summary>
    /// Values are written back only while the slider is pressed or has keyboard focus; changes made
    /// otherwise are not copied into the parameter.
    /// </summary>
    private void ParameterSlider_ValueChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        if (ParameterSliderOf(e.Source) is not { } slider
            || slider.DataContext is not FilterParameterViewModel parameter
            || (!ReferenceEquals(_activeSlider, slider) && !slider.IsKeyboardFocusWithin))
            return;
        parameter.NumberValue = e.NewValue;
    }

    private void ParameterValue_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        // Wheel up nudges +1, wheel down -1; Shift selects the fine step.
        if (e.Delta.Y == 0 || NumberParameterOf(e.Source) is not { } parameter) return;
        parameter.Nudge(e.Delta.Y > 0 ? 1 : -1, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    private void ParameterValue_KeyDown(object? sender, KeyEventArgs e)
    {
        // Up is +1 and Down is -1; every other key passes through untouched.
        var direction = e.Key switch { Key.Up => 1, Key.Down => -1, _ => 0 };
        if (direction == 0 || NumberParameterOf(e.Source) is not { } parameter) return;
        parameter.Nudge(direction, e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        e.Handled = true;
    }

    private void NumberChoice_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control button) return;
        // The text box is reached by layout: the button's StackPanel, its enclosing Border, that
        // Border's parent StackPanel, then the first TextBox among its children.
        var stack = button.FindAncestorOfType<StackPanel>();
        var box = (stack?.FindAncestorOfType<Border>()?.Parent as StackPanel)?.Children
            .OfType<TextBox>().FirstOrDefault();
        if (box is not null)
            Dispatcher.UIThread.Post(() => box.Focus(), DispatcherPriority.Background);
    }

    private void NumberChoice_LostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is Control { DataContext: FilterParameterViewModel parameter })
            parameter.EndNumberEntry();
    }

    private async void ParameterBrowse_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is not Control { DataContext: FilterParameterViewModel parameter }) return;
        // A cancelled picker returns no files, and only a file with a local path is written to
        // ValueText.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = parameter.Name,
            AllowMultiple = false
        });
        if (files.FirstOrDefault()?.TryGetLocalPath() is { } path)
            parameter.ValueText = path;
    }

    private void Window_LoadedSubscribeLanguage(object? sender, EventArgs e)
    {
        // Paired with the Unloaded handler so the shared Localizer does not keep raising events
        // into an unloaded window.
        Localizer.Instance.PropertyChanged += LanguageTextChanged;
    }

    private void Window_UnloadedUnsubscribeLanguage(object? sender, EventArgs e)
    {
        Localizer.Instance.PropertyChanged -= LanguageTextChanged;
    }

    private void ZoomFitButton_Click(object? sender, RoutedEventArgs e)
    {
        ActiveViewer.ZoomToFit();
    }

    private void ZoomActualButton_Click(object? sender, RoutedEventArgs e)
    {
        ZoomToActualPixels();
    }

    private void Viewer_ContentWidthChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        // The zoom is recomputed from the old and new content width each time the width changes.
        if (e.Property == ZoomPanViewer.ContentWidthProperty)
            MainViewer.Zoom = ZoomMath.ResizeContentWidth(MainViewer.Zoom, (double)e.OldValue!, (double)e.NewValue!);
    }

    private void Viewer_ZoomTextChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ZoomPanViewer.ZoomTextProperty)
            UpdateZoomText();
    }

    private void Window_LoadedWatchCompareMode(object? sender, EventArgs e)
    {
        if (ViewModel is not null)
        {
            // Compare mode changes the zoom text shown, so it is refreshed whenever CompareMode
            // changes.
            ViewModel.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(MainWindowViewModel.CompareMode)) UpdateZoomText();
            };
        }
    }

    private void SeekBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        ViewModel?.BeginSeekDrag();
    }

    private void SeekBar_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The drag ends with the bar's current value on release, and on capture loss too, so a
        // drag that loses capture still ends.
        ViewModel?.EndSeekDrag(SeekBar.Value);
    }

    private void SeekBar_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
    {
        ViewModel?.EndSeekDrag(SeekBar.Value);
    }

    private void MainViewer_PointerStepRequested(object? sender, int frames)
    {
        StepFrames(frames);
    }

    private void OrderAlphabeticalButton_Click(object? sender, RoutedEventArgs e)
    {
        SetCompletionOrder(CompletionOrder.Alphabetical);
    }

    private void OrderCategoryButton_Click(object? sender, RoutedEventArgs e)
    {
        SetCompletionOrder(CompletionOrder.Category);
    }
}
