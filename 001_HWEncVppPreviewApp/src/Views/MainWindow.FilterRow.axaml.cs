/*
 * Builds, in code, the control tree for one filter line in the main window's filter list.
 * FilterRowTemplate calls BuildFilterRow for each item, and the row's bindings read
 * FilterLineViewModel properties from its DataContext. Localized texts instead come from
 * Localizer.Instance through LocalizedBinding. The remove button is the one part bound outside the
 * row: it takes its command from the enclosing window's DataContext and passes the row's view
 * model as the parameter.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using HWEncVppPreview.App.Localization;
using HWEncVppPreview.App.ViewModels;

namespace HWEncVppPreview.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both template arguments are ignored. Every row is built fresh, and its bindings resolve
    /// against the FilterLineViewModel set as DataContext.
    /// </summary>
    private static readonly FuncDataTemplate<FilterLineViewModel> FilterRowTemplate =
        new((_, _) => BuildFilterRow());

    /// <summary>
    /// Setting Source makes the path resolve on Localizer.Instance's Text instead of the row's
    /// DataContext.
    /// </summary>
    private static Binding LocalizedBinding(string key) =>
        new Binding("Text." + key) { Source = Localizer.Instance };

    /// <summary>
    /// Each call returns a new grid, so no control is shared between rows. Column 0 holds the
    /// checkbox and column 2 the remove button, both spanning the two rows; the star-width column 1
    /// holds the header on row 0 and the summary on row 1.
    /// </summary>
    private static Control BuildFilterRow()
    {
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            RowDefinitions = new RowDefinitions("Auto,Auto"),
        };

        // MinWidth 0 lets the checkbox shrink to its glyph. IsChecked binds two-way by default, so
        // toggling it writes back to IsEnabled.
        var enabledCheck = new CheckBox
        {
            MinWidth = 0,
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            [!ToggleButton.IsCheckedProperty] = new Binding("IsEnabled"),
            [!ToolTip.TipProperty] = LocalizedBinding("EnableDisable"),
        };
        Grid.SetColumn(enabledCheck, 0);
        // Spanning both rows keeps the checkbox centred against the header and summary together.
        Grid.SetRowSpan(enabledCheck, 2);
        grid.Children.Add(enabledCheck);

        var header = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    // The next block is a placeholder that shows only when DisplayName is null or
                    // empty, so a blank line still gets a visible name.
                    Classes = { "filterName" },
                    [!TextBlock.TextProperty] = new Binding("DisplayName"),
                },
                new TextBlock
                {
                    Classes = { "filterName", "subtle" },
                    [!TextBlock.TextProperty] = LocalizedBinding("EmptyLine"),
                    [!Visual.IsVisibleProperty] =
                        new Binding("DisplayName") { Converter = StringConverters.IsNullOrEmpty },
                },
                new TextBlock
                {
                    Classes = { "subtle" },
                    FontSize = 11,
                    [!TextBlock.TextProperty] = new Binding("OptionName"),
                },
            },
        };
        Grid.SetColumn(header, 1);
        Grid.SetRow(header, 0);
        grid.Children.Add(header);

        // The three overlapping texts give one visible result. With IsFormAvailable on, the row shows
        // Summary, or the default-settings text when Summary is empty. With it off, the row shows
        // the full Text. Both modes keep Text as the tooltip.
        var summary = new Panel
        {
            Children =
            {
                new TextBlock
                {
                    // Shown only in form mode, with the full Text as its tooltip.
                    Classes = { "filterSummary" },
                    [!TextBlock.TextProperty] = new Binding("Summary"),
                    [!Visual.IsVisibleProperty] = new Binding("IsFormAvailable"),
                    [!ToolTip.TipProperty] = new Binding("Text"),
                },
                new TextBlock
                {
                    Classes = { "filterSummary" },
                    [!TextBlock.TextProperty] = LocalizedBinding("Defaults"),
                    [!Visual.IsVisibleProperty] = new MultiBinding
                    {
                        Converter = BoolConverters.And,
                        Bindings =
                        {
                            new Binding("IsFormAvailable"),
                            new Binding("Summary") { Converter = StringConverters.IsNullOrEmpty },
                        },
                    },
                },
                new TextBlock
                {
                    Classes = { "filterSummary" },
                    [!TextBlock.TextProperty] = new Binding("Text"),
                    [!Visual.IsVisibleProperty] = new Binding("!IsFormAvailable"),
                    [!ToolTip.TipProperty] = new Binding("Text"),
                },
            },
        };
        Grid.SetColumn(summary, 1);
        Grid.SetRow(summary, 1);
        grid.Children.Add(summary);

        // The row's DataContext is the line itself, so the command is read from the ancestor
        // Window's DataContext. The empty Binding() hands that line's FilterLineViewModel to the
        // command as the item to remove.
        var removeButton = new Button
        {
            Classes = { "icon", "flat" },
            Content = "✕",
            Margin = new Thickness(2, 0, 0, 0),
            [!Button.CommandProperty] = new Binding("DataContext.RemoveFilterLineCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                {
                    AncestorType = typeof(Window),
                },
            },
            [!Button.CommandParameterProperty] = new Binding(),
            [!ToolTip.TipProperty] = LocalizedBinding("DeleteFilter"),
        };
        Grid.SetColumn(removeButton, 2);
        Grid.SetRowSpan(removeButton, 2);
        grid.Children.Add(removeButton);

        return grid;
    }
}
