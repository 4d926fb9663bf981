/*
 * Row model for a list that mixes headings and items; Header defaults to empty and Item to null,
 * so a heading row sets only IsHeader and Header.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using HWEncVppPreview.App.ViewModels;

namespace HWEncVppPreview.App.Views;

/// <summary>検索ダイアログの一覧に表示するカテゴリ見出し、またはフィルタ項目。</summary>
public sealed class CatalogEntry
{
    public bool IsHeader { get; init; }
    public FilterCatalogItem? Item { get; init; }
    public string Header { get; init; } = "";
}
