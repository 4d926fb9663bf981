/*
 * Platform features a view model needs; FindEncoder defaults to null, so implementations may omit
 * encoder discovery.
 */
using System.Threading.Tasks;

namespace HWEncVppPreview.App.Services;

/// <summary>
/// ViewModel が必要とするプラットフォーム依存の機能。
/// </summary>
public interface IViewModelServices
{
    string SettingsPath { get; }
    string? FindEncoder() => null;
    Task<string?> BrowseEncoderAsync();
    Task<string?> BrowseInputAsync();
    Task<string?> ChooseSaveFiltersAsync();
    Task<string?> ChooseLoadFiltersAsync();
    Task CopyTextAsync(string text);
}
