/*
 * Implements IViewModelServices on Avalonia's desktop lifetime. File pickers and the clipboard go
 * through the main window's StorageProvider and Clipboard, encoder lookup goes to
 * EncoderDiscoveryEnvironment, and settings use AppSettings.DefaultPath.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using System.Threading.Tasks;
using HWEncVppPreview.Core;

namespace HWEncVppPreview.App.Services;

public sealed class AvaloniaViewModelServices : IViewModelServices
{
    public string SettingsPath => AppSettings.DefaultPath;

    public string? FindEncoder()
        => EncoderDiscoveryEnvironment.Find();

    /// <summary>
    /// Null when the app has no classic desktop lifetime or no main window yet.
    /// </summary>
    private static Window? Window
        => (Application.Current?.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;

    public Task<string?> BrowseEncoderAsync()
        => OpenAsync(AppMessages.SelectEncoder);

    public Task<string?> BrowseInputAsync()
        => OpenAsync(AppMessages.SelectInput);

    public Task<string?> ChooseLoadFiltersAsync()
        => OpenAsync(AppMessages.LoadFilters);

    private static async Task<string?> OpenAsync(string title)
    {
        // Without a window the picker is skipped and the caller gets null instead of an exception.
        if (Window is not { } window)
        {
            return null;
        }
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false
        });
        // Cancelling gives an empty list, hence null; TryGetLocalPath can also give null for items
        // without a local path.
        return files.Count == 0 ? null : files[0].TryGetLocalPath();
    }

    public async Task<string?> ChooseSaveFiltersAsync()
    {
        if (Window is not { } window)
        {
            return null;
        }
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = AppMessages.SaveFilters,
            SuggestedFileName = "filters.txt",
            DefaultExtension = "txt"
        });
        // A cancelled save dialog yields a null file and therefore null.
        return file?.TryGetLocalPath();
    }

    public async Task CopyTextAsync(string text)
    {
        // Without a window the copy silently does nothing.
        var clipboard = Window?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }
}
