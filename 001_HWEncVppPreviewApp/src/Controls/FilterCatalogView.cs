using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using HWEncVppPreview.App.Localization;
using HWEncVppPreview.App.ViewModels;
using HWEncVppPreview.App.Views;

namespace HWEncVppPreview.App.Controls;

/// <summary>
/// 用途別に並べたフィルタの一覧と検索欄。クリックか Enter で選んだフィルタの OptionName を FilterChosen で知らせる。
/// </summary>
public sealed class FilterCatalogView : UserControl
{
    public static readonly DirectProperty<FilterCatalogView, IEnumerable<FilterCatalogItem>?> ItemsProperty =
        AvaloniaProperty.RegisterDirect<FilterCatalogView, IEnumerable<FilterCatalogItem>?>(
            nameof(Items), catalog => catalog.Items, (catalog, value) => catalog.Items = value);

    private readonly TextBox _search = new();
    private readonly ListBox _list = new();
    private IEnumerable<FilterCatalogItem>? _items;

    public FilterCatalogView()
    {
        _search.Bind(TextBox.PlaceholderTextProperty, new Binding("Text.SearchFiltersHint") { Source = Localizer.Instance });
        _search.Margin = new Thickness(0, 0, 0, 4);
        _search.TextChanged += (_, _) => Rebuild();
        DockPanel.SetDock(_search, Dock.Top);
        _list.ItemTemplate = new FuncDataTemplate<CatalogEntry>((_, _) => BuildEntryView());
        _list.Tapped += (_, e) =>
        {
            if ((e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(true)?.DataContext is CatalogEntry { Item: { } item })
                FilterChosen?.Invoke(this, item.OptionName);
        };
        // Tunnel, so the arrows and Enter reach the list before the search box takes them.
        AddHandler(KeyDownEvent, Catalog_KeyDown, RoutingStrategies.Tunnel);
        Content = new DockPanel { Children = { _search, _list } };
    }

    /// <summary>
    /// Raised with the chosen filter's option name, e.g. "--vpp-resize".
    /// </summary>
    public event EventHandler<string>? FilterChosen;

    /// <summary>
    /// Setting Items, even to the same collection again, clears the search and rebuilds the list.
    /// </summary>
    public IEnumerable<FilterCatalogItem>? Items
    {
        get => _items;
        set
        {
            var old = _items;
            if (old is INotifyCollectionChanged oldNotify)
                oldNotify.CollectionChanged -= Items_CollectionChanged;
            _items = value;
            if (value is INotifyCollectionChanged notify)
                notify.CollectionChanged += Items_CollectionChanged;
            _search.Text = "";
            Rebuild();
            RaisePropertyChanged(ItemsProperty, old, value);
        }
    }

    /// <summary>
    /// Clears the search, selects the first filter and puts the focus in the search box.
    /// </summary>
    public void Reset()
    {
        _search.Text = "";
        Rebuild();
        _search.Focus();
    }

    private void Items_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        var query = _search.Text?.Trim() ?? "";
        var entries = new List<CatalogEntry>();
        string? category = null;
        foreach (var item in _items ?? [])
        {
            if (query.Length > 0 && !new[] { item.OptionName, item.DisplayName, item.CategoryName, item.Description }
                    .Any(text => text.Contains(query, StringComparison.OrdinalIgnoreCase)))
                continue;
            // The items come grouped by category; a header starts each group.
            if (entries.Count == 0 || item.CategoryName != category)
            {
                category = item.CategoryName;
                entries.Add(new CatalogEntry
                {
                    IsHeader = true,
                    Header = category.Length > 0 ? category : Localizer.Instance.Text.Uncategorized,
                });
            }
            entries.Add(new CatalogEntry { Item = item });
        }
        _list.ItemsSource = entries;
        _list.SelectedIndex = entries.FindIndex(entry => !entry.IsHeader);
    }

    private void Catalog_KeyDown(object? sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                MoveSelection(1);
                break;
            case Key.Up:
                MoveSelection(-1);
                break;
            case Key.Enter:
                if (_list.SelectedItem is CatalogEntry { Item: { } item })
                    FilterChosen?.Invoke(this, item.OptionName);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Moves to the next filter in the direction, skipping headers and stopping at the ends.
    /// </summary>
    private void MoveSelection(int direction)
    {
        if (_list.ItemsSource is not List<CatalogEntry> entries)
            return;
        for (var index = _list.SelectedIndex + direction; index >= 0 && index < entries.Count; index += direction)
        {
            if (entries[index].IsHeader)
                continue;
            _list.SelectedIndex = index;
            _list.ScrollIntoView(index);
            return;
        }
    }

    private static Control BuildEntryView()
    {
        var header = new TextBlock { FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 4, 0, 0) };
        header.Bind(TextBlock.TextProperty, new Binding(nameof(CatalogEntry.Header)));
        header.Bind(Visual.IsVisibleProperty, new Binding(nameof(CatalogEntry.IsHeader)));

        var name = new TextBlock { FontWeight = FontWeight.Bold };
        name.Bind(TextBlock.TextProperty, new Binding("Item.DisplayName"));
        var inUse = new TextBlock { FontSize = 11, Opacity = 0.7, VerticalAlignment = VerticalAlignment.Center };
        inUse.Bind(TextBlock.TextProperty, new Binding("Text.InUse") { Source = Localizer.Instance });
        // Follows the item, so the mark comes and goes as filter lines are added and removed.
        inUse.Bind(Visual.IsVisibleProperty, new Binding("Item.IsInUse"));
        var description = new TextBlock { FontSize = 11, Opacity = 0.7, TextTrimming = TextTrimming.CharacterEllipsis };
        description.Bind(TextBlock.TextProperty, new Binding("Item.Description"));
        var row = new StackPanel
        {
            Margin = new Thickness(8, 0, 0, 0),
            Children =
            {
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { name, inUse } },
                description,
            },
        };
        row.Bind(Visual.IsVisibleProperty, new Binding("!" + nameof(CatalogEntry.IsHeader)));
        return new Panel { Children = { header, row } };
    }
}
