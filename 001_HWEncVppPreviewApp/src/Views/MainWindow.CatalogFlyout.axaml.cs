/*
 * Window event handlers that add filters chosen from the add-filter flyout or the catalog, keep
 * the completion popup and the flyout's catalog list in step, move keyboard focus to the text box
 * of the selected filter line, and track which parameter slider a pointer press started on until
 * it is released.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using HWEncVppPreview.App.ViewModels;
using System.Linq;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    private void CloseCompletionIfFocusLost()
    {
        // With no completion box nothing closes, and a pointer over the popup's border keeps it
        // open.
        if (_completionBox is { IsFocused: false } && !CompletionBorder.IsPointerOver)
            CloseCompletion();
    }

    private void FocusSelectedFilterLine()
    {
        if (ViewModel?.SelectedFilterLine is not { } line)
            return;

        // A line added just now has no row until the next layout pass.
        UpdateLayout();
        // The list mode's page, hidden in text mode, holds a box for the same line.
        var box = this.GetVisualDescendants().OfType<TextBox>()
            .FirstOrDefault(x => IsFilterLine(x) && x.IsEffectivelyVisible && x.DataContext == line);
        // If no visible box matches, focus stays where it is.
        box?.Focus(NavigationMethod.Unspecified);
    }

    private void OnFlyoutFilterChosen(object? sender, string optionName)
    {
        // Only the flyout path hides its popup, while the catalog path leaves its list open.
        AddFilterButton.Flyout?.Hide();
        AddFilter(optionName);
    }

    private void OnCatalogFilterChosen(object? sender, string optionName)
    {
        AddFilter(optionName);
    }

    private void OnFlyoutOpened(object? sender, EventArgs e)
    {
        // Background priority runs the reset after higher-priority work already queued, such as
        // laying out the newly opened flyout.
        Avalonia.Threading.Dispatcher.UIThread.Post(FlyoutCatalog.Reset,
            Avalonia.Threading.DispatcherPriority.Background);
    }

    private void OnFlyoutClosed(object? sender, EventArgs e)
    {
        // With no view model, the list is set to null.
        FlyoutCatalog.Items = ViewModel?.FilterCatalog;
    }

    private void OnGlobalPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        _activeSlider = ParameterSliderOf(e.Source);
    }

    private void OnGlobalPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Clearing is queued rather than done at once, so code still handling this release can
        // read the slider.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _activeSlider = null);
    }
}
