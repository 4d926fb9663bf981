/*
 * Code-behind for the main window that connects the preview viewers, seek bar, keyboard shortcuts,
 * file drops and the filter-line editor to the MainWindowViewModel. The constructor does all the
 * wiring. Every handler reads the view model from DataContext when it runs and does nothing if
 * there is none. Shortcuts listen on the bubble route, so controls that handle a key first keep
 * it. Completion keys and value pointer presses tunnel to the window first. The completion popup
 * is open only while _completionBox and _completionContext are both set: ShowCompletion sets them
 * together and CloseCompletion clears them together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using HWEncVppPreview.App.Controls;
using HWEncVppPreview.App.ViewModels;

using HWEncVppPreview.Core;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Pointer travel per scrub step when a filter value is dragged up or down.
    /// </summary>
    private const double ScrubStepPixels = 8;
    private const double DragDecisionPixels = 4;

    /// <summary>
    /// Box and context of the open completion popup; IsCompletionOpen and ApplyCompletion need both
    /// to be non-null.
    /// </summary>
    private TextBox? _completionBox;
    private CompletionContext? _completionContext;
    /// <summary>
    /// Order chosen with the order buttons; it applies only to option lists, while other kinds are
    /// always fetched alphabetically.
    /// </summary>
    private CompletionOrder _completionOrder;
    private bool _suppressCompletion;
    private PressState _press;
    private Slider? _activeSlider;

    public MainWindow()
    {
        // Must run first: every named control used below is only reachable after the markup is
        // loaded.
        InitializeComponent();

        // The code-built templates. The parameter template finds the window through its provider,
        // and must be a resource before the filter page is built.
        Resources["ParameterTemplate"] = new FuncDataTemplate<FilterParameterViewModel>(
            (_, _) => (Control)ParameterTemplateBuilder.Build(new RootObjectProvider(this)));
        FilterList.ItemTemplate = FilterRowTemplate;
        FilterLineList.ItemTemplate = new FuncDataTemplate<FilterLineViewModel>((_, _) => BuildFilterLineRow());
        FilterPage.ContentTemplate = new FuncDataTemplate<FilterLineViewModel>((_, _) => BuildFilterPage());
        CompletionList.ItemTemplate = new FuncDataTemplate<CompletionEntry>((_, _) => BuildCompletionEntryView());

        // Subscribed on open and removed on close so the shared Localizer keeps no handler for a
        // closed window.
        Opened += (_, _) => Localization.Localizer.Instance.PropertyChanged += LanguageTextChanged;
        Closed += (_, _) => Localization.Localizer.Instance.PropertyChanged -= LanguageTextChanged;

        // Bubble: keys that a focused control handles never reach the shortcuts.
        AddHandler(KeyDownEvent, Window_KeyDown, RoutingStrategies.Bubble);
        // Enter in the time box commits the typed time.
        TimeBox.KeyDown += TimeBox_KeyDown;

        // Key-up is watched only to end the Space hold that shows the before image.
        AddHandler(KeyUpEvent, Window_KeyUp, RoutingStrategies.Bubble);
        ZoomFitButton.Click += (_, _) => ActiveViewer.ZoomToFit();
        ZoomActualButton.Click += (_, _) => ZoomToActualPixels();
        // When the main viewer's content width changes, ZoomMath.ResizeContentWidth rescales the
        // zoom using the old and new widths. The casts assume the property always carries doubles.
        MainViewer.PropertyChanged += (_, e) =>
        {
            if (e.Property == ZoomPanViewer.ContentWidthProperty)
            {
                MainViewer.Zoom = ZoomMath.ResizeContentWidth(
                    MainViewer.Zoom, (double)e.OldValue!, (double)e.NewValue!);
            }
        };
        // BeforeViewer is not watched; UpdateZoomText reads only the active viewer, which is never
        // BeforeViewer.
        foreach (var viewer in new[] { MainViewer, AfterViewer })
        {
            viewer.PropertyChanged += (_, e) =>
            {
                if (e.Property == ZoomPanViewer.ZoomTextProperty)
                    UpdateZoomText();
            };
        }
        // A compare mode change can swap the active viewer, so the zoom text is refreshed from the
        // new one.
        DataContextChanged += (_, _) =>
        {
            if (ViewModel is { } model)
                model.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainWindowViewModel.CompareMode)) UpdateZoomText(); };
        };

        // Tunnel with handledEventsToo so the slider's own pointer handling cannot hide the press
        // or release from the view model.
        SeekBar.AddHandler(InputElement.PointerPressedEvent, (_, _) => ViewModel?.BeginSeekDrag(), RoutingStrategies.Tunnel, handledEventsToo: true);
        SeekBar.AddHandler(InputElement.PointerReleasedEvent, (_, _) => ViewModel?.EndSeekDrag(SeekBar.Value), RoutingStrategies.Tunnel, handledEventsToo: true);
        // Losing capture also ends the drag, so a release the bar never sees does not leave the
        // view model stuck in a seek drag.
        SeekBar.AddHandler(InputElement.PointerCaptureLostEvent, (_, _) => ViewModel?.EndSeekDrag(SeekBar.Value), RoutingStrategies.Direct, handledEventsToo: true);

        // Viewers report a signed frame count, which StepFrames replays one frame at a time.
        foreach (var viewer in new[] { MainViewer, BeforeViewer, AfterViewer })
            viewer.FrameStepRequested += (_, frames) => StepFrames(frames);

        foreach (var target in new Control[] { EncoderBox, InputBox, PreviewArea })
        {
            // handledEventsToo lets the drop reach these targets even when an inner control such
            // as a TextBox has already handled it.
            target.AddHandler(DragDrop.DragOverEvent, File_DragOver, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
            target.AddHandler(DragDrop.DropEvent, File_Drop, RoutingStrategies.Direct | RoutingStrategies.Bubble, handledEventsToo: true);
        }

        InitializeCompletion();
        InitializeForm();
    }

    /// <summary>
    /// Answers the builders' question for the root object with this window.
    /// </summary>
    private sealed class RootObjectProvider(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => window;
        public object IntermediateRootObject => window;
        /// <summary>
        /// Returns itself only when asked for IRootObjectProvider and null for any other service.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }

    private void LanguageTextChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A language change rebuilds an open list, so headers and default labels appear in the new
        // language.
        if (e.PropertyName == "Text" && IsCompletionOpen && _completionBox is { } box)
            RefreshCompletion(box);
    }

    private void ZoomToActualPixels()
    {
        // UseSar is switched off before the zoom, so the actual-size zoom is done with it off.
        if (ViewModel is { } viewModel)
            viewModel.UseSar = false;
        ActiveViewer.ZoomToActualSize();
    }

    /// <summary>
    /// Example: frames = -3 runs StepFrameCommand three times with -1. A count of zero runs
    /// nothing.
    /// </summary>
    private void StepFrames(int frames)
    {
        if (ViewModel is not { } viewModel)
            return;

        var direction = Math.Sign(frames);
        for (var step = 0; step < Math.Abs(frames); step++)
            viewModel.StepFrameCommand.Execute(direction);
    }

    /// <summary>
    /// Looks only at the first dropped item, and only if it is a storage file with a local path;
    /// folders and other items give null.
    /// </summary>
    private static string? DroppedFile(DragEventArgs e) =>
        e.DataTransfer.TryGetFiles()?.FirstOrDefault() is IStorageFile file
            ? file.TryGetLocalPath()
            : null;

    private static void File_DragOver(object? sender, DragEventArgs e)
    {
        // Offers Copy only when a local file is being dragged, so other drags show no drop effect.
        e.DragEffects = DroppedFile(e) is null ? DragDropEffects.None : DragDropEffects.Copy;
        e.Handled = true;
    }

    private void File_Drop(object? sender, DragEventArgs e)
    {
        // Marked handled before the checks, so a drop that is ignored still goes no further.
        e.Handled = true;
        if (ViewModel is not { } viewModel || DroppedFile(e) is not { } path)
            return;

        // The encoder box always takes an encoder; the preview area takes
        // an .exe as the encoder and anything else as the input.
        var isExe = string.Equals(Path.GetExtension(path), ".exe", StringComparison.OrdinalIgnoreCase);
        // Example: "tool.EXE" dropped on PreviewArea opens as the encoder, because the extension
        // check ignores case. "clip.mp4" dropped there, or anything dropped on InputBox, opens as
        // the input.
        if (sender == EncoderBox || (sender == PreviewArea && isExe))
            viewModel.OpenEncoder(path);
        else
            viewModel.OpenInput(path);
    }

    private MainWindowViewModel? ViewModel => DataContext as MainWindowViewModel;
    /// <summary>
    /// Side-by-side mode shows the filtered result in AfterViewer; every other mode uses
    /// MainViewer.
    /// </summary>
    private ZoomPanViewer ActiveViewer =>
        ViewModel?.CompareMode == PreviewCompareMode.SideBySide ? AfterViewer : MainViewer;

    private void UpdateZoomText() => ZoomFitButton.Content = ActiveViewer.ZoomText;

    /// <summary>
    /// Focusing a line makes it the selected filter line, and for a TextBox it may open completion.
    /// </summary>
    private void FilterLine_GotFocus(object? sender, FocusChangedEventArgs e)
    {
        if (ViewModel is not null && sender is Control control && control.DataContext is FilterLineViewModel line)
            ViewModel.SelectedFilterLine = line;
        if (sender is TextBox box)
            OpenCompletionIfEmpty(box);
    }

    private void FilterLine_PointerWheelChanged(object? sender, PointerWheelEventArgs e)
    {
        if (e.Delta.Y == 0)
            return;
        // Wheel up nudges by +1 and wheel down by -1, with Shift for a coarse step. The event is
        // handled only if a nudge happened, so otherwise the list still scrolls.
        var direction = e.Delta.Y > 0 ? 1 : -1;
        var coarse = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (Nudge(sender, direction, coarse))
            e.Handled = true;
    }

    private void FilterLine_KeyDown(object? sender, KeyEventArgs e)
    {
        // Only Ctrl+Up and Ctrl+Down nudge; adding Shift makes the step coarse.
        if (!e.KeyModifiers.HasFlag(KeyModifiers.Control))
            return;

        var direction = e.Key switch
        {
            Key.Up => 1,
            Key.Down => -1,
            _ => 0,
        };
        if (direction == 0)
            return;

        if (Nudge(sender, direction, e.KeyModifiers.HasFlag(KeyModifiers.Shift)))
            e.Handled = true;
    }

    /// <summary>
    /// The line's Nudge returns the new caret position, or null when there is no nudge. Null leaves
    /// the event unhandled so the default key or wheel behaviour goes on.
    /// </summary>
    private static bool Nudge(object? sender, int direction, bool coarse)
    {
        if (sender is not TextBox box || box.DataContext is not FilterLineViewModel line)
            return false;
        var caret = line.Nudge(box.CaretIndex, direction, coarse);
        if (caret is null)
            return false;
        box.CaretIndex = caret.Value;
        return true;
    }

    private void TimeBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || ViewModel is null)
            return;
        ViewModel.CommitTimeTextCommand.Execute(null);
        e.Handled = true;
    }

    private void Window_KeyUp(object? sender, KeyEventArgs e)
    {
        // Releasing Space ends a hold started in Window_KeyDown.
        if (e.Key == Key.Space && ViewModel is { IsShowingBefore: true } vm)
            vm.IsShowingBefore = false;
    }

    private void Window_KeyDown(object? sender, KeyEventArgs e)
    {
        // Keys typed into any TextBox are left alone, so arrows, digits and Space still edit text.
        if (ViewModel is not { } vm || e.Handled)
            return;
        if (e.Source is TextBox)
            return;

        var shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);

        switch (e.Key)
        {
            case Key.Left:
                // Shift turns a one-frame step into a one-second step; PageUp and PageDown jump
                // ten seconds.
                if (shift) vm.StepSecondsCommand.Execute(-1.0);
                else vm.StepFrameCommand.Execute(-1);
                break;
            case Key.Right:
                if (shift) vm.StepSecondsCommand.Execute(1.0);
                else vm.StepFrameCommand.Execute(1);
                break;
            case Key.PageUp: vm.StepSecondsCommand.Execute(-10.0); break;
            case Key.PageDown: vm.StepSecondsCommand.Execute(10.0); break;
            case Key.Home: vm.GoToStartCommand.Execute(null); break;
            case Key.End: vm.GoToEndCommand.Execute(null); break;
            case Key.D1:
            case Key.NumPad1: vm.SetCompareModeCommand.Execute(PreviewCompareMode.Single); break;
            case Key.D2:
            case Key.NumPad2: vm.SetCompareModeCommand.Execute(PreviewCompareMode.Split); break;
            case Key.D3:
            case Key.NumPad3: vm.SetCompareModeCommand.Execute(PreviewCompareMode.SideBySide); break;
            case Key.D0:
            case Key.NumPad0:
                // Ctrl+0 means actual pixels; plain 0 fits the shown viewer.
                if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
                {
                    ZoomToActualPixels();
                }
                else
                {
                    ActiveViewer.ZoomToFit();
                }

                break;
            case Key.Space:
                // Space holds the before image only in Single or Toggle mode. In other modes it
                // returns without handling, so the key is not consumed.
                if (vm.CompareMode is not (PreviewCompareMode.Single or PreviewCompareMode.Toggle))
                {
                    return;
                }

                vm.IsShowingBefore = true;
                break;
            default: return;
        }

        // Only keys mapped above reach this line; the default case returns first and leaves the
        // key unhandled.
        e.Handled = true;
    }

    // Completion lives here rather than in ViewModels.FilterLineViewModel: the
    // popup position needs the caret x, which only the TextBox can measure.

    private void InitializeCompletion()
    {
        // Tunnel before the TextBox consumes the key.
        AddHandler(KeyDownEvent, Completion_KeyDown, RoutingStrategies.Tunnel);
        AddHandler(TextBox.TextChangedEvent, FilterLine_TextChanged, RoutingStrategies.Bubble);
        // Pointer gestures on values tunnel with handledEventsToo, so the window sees them before
        // the TextBox takes the press.
        AddHandler(InputElement.PointerPressedEvent, Value_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerMovedEvent, Value_PointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        AddHandler(InputElement.PointerReleasedEvent, Value_PointerReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        CompletionList.AddHandler(InputElement.PointerPressedEvent, CompletionList_PointerPressed, RoutingStrategies.Tunnel, handledEventsToo: true);
        OrderAlphabeticalButton.Click += (_, _) => SetCompletionOrder(CompletionOrder.Alphabetical);
        OrderCategoryButton.Click += (_, _) => SetCompletionOrder(CompletionOrder.Category);
        UpdateOrderButtons();
    }

    /// <summary>
    /// Null when there is no view model or no schema loaded; RefreshCompletion then closes the
    /// popup.
    /// </summary>
    private HelpSchema? Schema => ViewModel?.HelpSchema;

    // Only the filter list asks for completion; other TextBoxes keep the
    // default keys.
    private static bool IsFilterLine(TextBox box) => box.Classes.Contains("filterLine");

    /// <summary>
    /// Accepts the event source itself or its nearest TextBox ancestor, but only if that box
    /// carries the filterLine class.
    /// </summary>
    private static TextBox? FilterLineOf(object? source) =>
        source is Visual visual
            && (visual as TextBox ?? visual.FindAncestorOfType<TextBox>()) is { } box
            && IsFilterLine(box)
                ? box
                : null;

    private void RefreshCompletion(TextBox box)
    {
        var schema = Schema;
        if (schema is null)
        {
            CloseCompletion();
            return;
        }

        // FilterCompletion works out from the text and caret what is being typed; a null context
        // means nothing there can be completed.
        var context = FilterCompletion.GetContext(box.Text ?? "", box.CaretIndex, schema);
        if (context is null)
        {
            CloseCompletion();
            return;
        }

        // Already typed exactly an item with nothing left to show: step aside.
        var items = FilterCompletion.GetItems(context, CompletionOrder.Alphabetical);
        // The order is irrelevant to this check, which only needs the count and the first item's
        // text.
        if (items.Count == 1 && items[0].Text == context.Prefix)
        {
            CloseCompletion();
            return;
        }

        ShowCompletion(box, context);
    }

    private void ShowCompletion(TextBox box, CompletionContext context)
    {
        // Category headers are used only for option lists in Category order.
        var byCategory = context.Kind == CompletionKind.Option
            && _completionOrder == CompletionOrder.Category;
        var items = FilterCompletion.GetItems(context,
            context.Kind == CompletionKind.Option ? _completionOrder : CompletionOrder.Alphabetical);
        if (items.Count == 0)
        {
            CloseCompletion();
            return;
        }

        var entries = new List<CompletionEntry>();
        string? currentCategory = null;
        foreach (var item in items)
        {
            // A header is added at each change of category, so each run of items sharing a
            // category gets one header; items with no category get the Uncategorized label.
            if (byCategory && item.Category != currentCategory)
            {
                currentCategory = item.Category;
                entries.Add(new CompletionEntry
                {
                    Text = currentCategory is null
                        ? Localization.Localizer.Instance.Text.Uncategorized
                        : HelpCategories.DisplayName(currentCategory),
                    IsHeader = true,
                });
            }

            // Parameter values show no description, only the default marker.
            var description = context.Kind == CompletionKind.ParameterValue ? "" : item.Description;
            entries.Add(new CompletionEntry
            {
                Text = item.Text,
                Detail = item.IsDefault
                    ? description.Length > 0
                        ? description + Localization.Localizer.Instance.Text.DefaultSuffix
                        : Localization.Localizer.Instance.Text.DefaultValue
                    : description,
                Item = item,
            });
        }

        _completionBox = box;
        _completionContext = context;
        // Categories order the option list only; values keep their fixed order.
        CompletionOrderBar.IsVisible = context.Kind == CompletionKind.Option;
        CompletionList.ItemsSource = entries;
        // Picks the first non-header entry, which is index 1 when a header leads. items is
        // non-empty here, so a selectable entry always exists.
        CompletionList.SelectedIndex = entries.FindIndex(entry => !entry.IsHeader);
        CompletionList.ScrollIntoView(CompletionList.SelectedIndex);
        CompletionPopup.PlacementTarget = box;

        // Align under the preceding text and stay inside the editor.
        var width = CompletionBorder.Width;
        // An unset Width is NaN, which would break the clamp, so it counts as zero.
        var popupWidth = double.IsFinite(width) ? width : 0;
        // Example: caret x 300, box width 400, popup 250 gives min(300, 150) = 150. The outer Max
        // keeps the offset from going negative.
        CompletionPopup.HorizontalOffset = Math.Max(0, Math.Min(
            CaretX(box, context.ReplaceStart),
            box.Bounds.Width - popupWidth));
        CompletionPopup.IsOpen = true;
    }

    private void CloseCompletion()
    {
        // Both fields are cleared with the popup, so a later ApplyCompletion or SetCompletionOrder
        // finds nothing and does nothing.
        CompletionPopup.IsOpen = false;
        _completionContext = null;
        _completionBox = null;
    }

    private bool IsCompletionOpen =>
        CompletionPopup.IsOpen && _completionBox is not null && _completionContext is not null;

    private void SetCompletionOrder(CompletionOrder order)
    {
        _completionOrder = order;
        UpdateOrderButtons();
        // An open list is rebuilt in the new order, and focus goes back to the box that the button
        // click took it from.
        if (_completionBox is { } box && _completionContext is { } context)
        {
            ShowCompletion(box, context);
            box.Focus();
        }
    }

    private void UpdateOrderButtons()
    {
        // The "active" class marks whichever order is in use.
        OrderAlphabeticalButton.Classes.Set("active", _completionOrder == CompletionOrder.Alphabetical);
        OrderCategoryButton.Classes.Set("active", _completionOrder == CompletionOrder.Category);
    }

    private void ApplyCompletion(CompletionItem item)
    {
        if (_completionBox is not { } box || _completionContext is not { } context)
            return;

        // Apply returns the new text and caret, plus an optional next context. With a next context
        // the popup reopens on it at once; without one it closes.
        var result = FilterCompletion.Apply(box.Text ?? "", context, item);
        SetBoxText(box, result.Text, result.Caret);

        if (result.Next is { } next)
            ShowCompletion(box, next);
        else
            CloseCompletion();
        box.Focus();
    }
}
