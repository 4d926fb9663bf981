/*
 * Builds, in code, the view for one CompletionEntry: a header line and a two-column row stacked in
 * one Panel, both bound to the entry's properties.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    private Control BuildCompletionEntryView()
    {
        var panel = new Panel();

        var header = new TextBlock();
        header.Classes.Add("completionHeader");
        header.Bind(TextBlock.TextProperty, new Binding(nameof(CompletionEntry.Text)));
        // The header and the row bind IsVisible to IsHeader and to its negation, so each entry
        // shows exactly one of them.
        header.Bind(Visual.IsVisibleProperty, new Binding(nameof(CompletionEntry.IsHeader)));
        panel.Children.Add(header);

        var row = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
        };
        row.Bind(Visual.IsVisibleProperty, new Binding(nameof(CompletionEntry.IsHeader)) { Converter = BoolConverters.Not });
        panel.Children.Add(row);

        var code = new TextBlock();
        row.Children.Add(code);
        Grid.SetColumn(code, 0);
        // If the MonoFont resource is missing or is not a FontFamily, the code text keeps the
        // default font.
        if (this.FindResource("MonoFont") is FontFamily monoFont)
            code.FontFamily = monoFont;
        code.FontSize = 12;
        code.VerticalAlignment = VerticalAlignment.Center;
        code.Bind(TextBlock.TextProperty, new Binding(nameof(CompletionEntry.Text)));

        var detail = new TextBlock();
        row.Children.Add(detail);
        Grid.SetColumn(detail, 1);
        detail.Classes.Add("subtle");
        detail.Margin = new Thickness(14, 0, 0, 0);
        detail.FontSize = 11;
        detail.Bind(TextBlock.TextProperty, new Binding(nameof(CompletionEntry.Detail)));
        // Detail sits in the star column, so long text is cut with an ellipsis instead of widening
        // the row.
        detail.TextTrimming = TextTrimming.CharacterEllipsis;

        return panel;
    }
}
