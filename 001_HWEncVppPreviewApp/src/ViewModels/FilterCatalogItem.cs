/*
 * Holds one filter's fixed names and description for display; only IsInUse changes after
 * construction, and only code in this assembly can set it through SetProperty.
 */
namespace HWEncVppPreview.App.ViewModels;

/// <summary>利用者操作を受けて変わらない表示語彙。IsInUseだけが実行結果に追随する。</summary>
public sealed class FilterCatalogItem : ViewModelBase
{
    private bool _isInUse;

    public FilterCatalogItem(string optionName, string displayName, string categoryName, string description)
    {
        OptionName = optionName;
        DisplayName = displayName;
        CategoryName = categoryName;
        Description = description;
    }

    public string OptionName { get; }
    public string DisplayName { get; }
    public string CategoryName { get; }
    public string Description { get; }

    public bool IsInUse
    {
        get => _isInUse;
        internal set => SetProperty(ref _isInUse, value);
    }
}
