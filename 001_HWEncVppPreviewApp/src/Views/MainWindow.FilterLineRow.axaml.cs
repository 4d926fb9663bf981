/*
 * Builds one filter-line row as a three-column grid: a check box bound to IsEnabled, a text box
 * bound to Text, and a remove button. The check box and text box bind to the row's own data item.
 * The remove button instead looks up to the enclosing window's DataContext to invoke
 * RemoveFilterLineCommand. Tooltips bind to Localizer.Instance rather than to the row item.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using HWEncVppPreview.App.Localization;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// フィルタ行 1 行分 (有効チェック・オプション入力・削除ボタン) を組み立てる。
    /// </summary>
    private Control BuildFilterLineRow()
    {
        // The two Auto columns shrink to fit the check box and the button, so the star column
        // gives the text box all the remaining width.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 2, 0, 2),
        };

        // 有効/無効チェック
        var enabled = new CheckBox
        {
            [!ToggleButton.IsCheckedProperty] = new Binding("IsEnabled"),
            MinWidth = 0,
            Margin = new Thickness(0, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!ToolTip.TipProperty] = new Binding("Text.EnableDisable") { Source = Localizer.Instance },
        };
        grid.Children.Add(enabled);
        Grid.SetColumn(enabled, 0);

        // オプション入力
        var filterLine = new TextBox
        {
            [!TextBox.TextProperty] = new Binding("Text"),
            PlaceholderText = "--vpp-",
        };
        grid.Children.Add(filterLine);
        Grid.SetColumn(filterLine, 1);
        // These style classes let window-level styles target filter text boxes.
        filterLine.Classes.Add("mono");
        filterLine.Classes.Add("filterLine");
        // Each handler is registered for both direct and bubbling routes, so events raised inside
        // the text box's template also reach it.
        filterLine.AddHandler(InputElement.GotFocusEvent, FilterLine_GotFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        filterLine.AddHandler(InputElement.LostFocusEvent, FilterLine_LostFocus, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        filterLine.AddHandler(InputElement.PointerWheelChangedEvent, FilterLine_PointerWheelChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        filterLine.AddHandler(InputElement.KeyDownEvent, FilterLine_KeyDown, RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // 行削除
        var remove = new Button
        {
            Content = "✕",
            Margin = new Thickness(2, 0, 0, 0),
            [!Button.CommandProperty] = new Binding("DataContext.RemoveFilterLineCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
            },
            [!Button.CommandParameterProperty] = new Binding(),
            [!ToolTip.TipProperty] = new Binding("Text.DeleteLine") { Source = Localizer.Instance },
        };
        // The empty Binding on CommandParameter passes the row's data item itself, which tells the
        // command which line to remove.
        grid.Children.Add(remove);
        Grid.SetColumn(remove, 2);
        remove.Classes.Add("icon");
        remove.Classes.Add("flat");

        // The grid sets no DataContext, so the IsEnabled and Text bindings resolve against whatever
        // item the host assigns.
        return grid;
    }
}
